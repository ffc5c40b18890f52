/*
 * Runs special-offer template generation or reading on a separate thread while the caller blocks
 * on Join, storing any string passed back through the ThreadCallback in ReturnValue.
 */
using System;
using System.Threading;

namespace ElnoZa.SpecialOffer.ExcelEngine
{
	public delegate void ThreadCallback(string returnValue);	

	public class ExcelWrapper
	{
		/// <summary>
		/// Stays empty unless the callback fires; each callback overwrites it, so read it straight
		/// after a call.
		/// </summary>
		public string ReturnValue = "";
		public ExcelWrapper()
		{

		}
		

		private void XlsCallback(string returnValue)
		{
			this.ReturnValue = returnValue;
		}

		public void CallGenerateTemplate(string templateType, string branchID, string filePath, DateTime date)
		{
			
			SpecialOfferTemplate sto = new SpecialOfferTemplate(templateType.ToUpper(), branchID, filePath,date, new ThreadCallback(XlsCallback));
			Thread threadRun = new Thread(new ThreadStart(sto.GenerateTemplate));
			threadRun.Start();
			// Join waits for the worker thread, so any callback has run before this method
			// returns.
			threadRun.Join();
			threadRun = null;
			sto = null;
			GC.Collect();
		}
		
		public void CallImportTemplate(string templateType, string branchID, string fileName, DateTime date)
		{	
			
			SpecialOfferTemplate sto = new SpecialOfferTemplate(templateType.ToUpper(), branchID, fileName,date, new ThreadCallback(XlsCallback));
			Thread threadRun = new Thread(new ThreadStart(sto.ReadTemplate));
			threadRun.Start();
			threadRun.Join();
			threadRun = null;
			sto = null;
			GC.Collect();
		}
	}

}
