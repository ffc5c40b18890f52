using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using Common;
using ElnoZa.SpecialOffer.ExcelEngine;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace SpecialOfferTests
{
	/// <summary>
	/// The jobs as Program joins them, against the database that stubs/start-database.sh makes,
	/// each test starting from sample-data.sql. Workbooks are read back with NPOI.
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// SqlHelper turns (local) into the PostgreSQL local socket and logs in as the OS user, so
		/// no password is needed here.
		/// </summary>
		const string Db = "Integrated Security=SSPI;Initial Catalog=ElnoZa2000;Data Source=(local)";
		/// <summary>
		/// The random GUID gives each test instance its own folder, and xUnit makes a new instance
		/// per test. The trailing slash lets file names be appended with plain concatenation.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "SpecialOffer Tests", Guid.NewGuid().ToString("N")) + "/";

		public JobTests()
		{
			// xUnit runs the constructor before every test, so each test starts from the same
			// rows.
			SqlHelper.ExecuteNonQuery(Db, CommandType.Text, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.sql")));
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		[Fact]
		public void GenerateWritesTheBranchWorkbookFromTheDatabase()
		{
			// The fixed job date 2026-12-13 falls in period 202612, which appears in the file
			// name. No _Temp copy may be left behind.
			Assert.Equal("OK", Generate("PLAN", "North"));
			Assert.False(File.Exists(dir + "Special_Offer_North_202612_Template_Temp.xls"));
			HSSFWorkbook book;
			using(FileStream stream = File.OpenRead(dir + "Special_Offer_North_202612_Template.xls"))
				book = new HSSFWorkbook(stream);
			ISheet data = book.GetSheet("DataSource");
			// A1 holds the verified flag (0 here) that Fill later overwrites, followed by the
			// period's first day, the next month's first day, the period and the template type.
			Assert.Equal(new[] { "0", "", "", "2026-12-01", "2027-01-01", "202612", "PLAN" }, Texts(data, "A1:A7"));
			// Status names in D2:D4 line up with their codes 0, 1 and 2 in AD2:AD4.
			Assert.Equal(new[] { "Not started", "On going", "Expired", "0", "1", "2" }, Texts(data, "D2:D4").Concat(Texts(data, "AD2:AD4")));
			Assert.Equal(new[] { "Seasonal Discount", "Volume Discount" }, Texts(data, "E2:E3").OrderBy(t => t));
			Assert.Equal("", Texts(data, "E4:E4").Single());
			// Texts reads row by row, so each user gives its id followed by its "id-name" label.
			// Row 4 is empty because there are two users.
			Assert.Equal(new[] { "101", "101-Anna Maria Berg", "102", "102-Li Kai Wong", "", "" }, Texts(data, "B2:C4"));
			Assert.Equal(new[] { "1", "Bikes", "2", "Clothing" }, Texts(data, "F2:G3"));
			Assert.Equal(new[] { "DataSource!$D$2:$D$4", "DataSource!$E$2:$E$3", "DataSource!$B$2:$C$3" },
				new[] { "ActionStatus", "PromotionType", "UserList" }.Select(n => book.GetName(n).RefersToFormula));
			Assert.Equal(new[] { "North", "202612" }, Texts(book.GetSheet("Summary"), "B4:D4").Where(t => t != ""));
			ISheet plan = book.GetSheet("Activities");
			Assert.Equal(new[] { "Activity", "Start Date *", "Activity Name *" }, Texts(plan, "A1:A3"));
			Assert.True(plan.Protect);
			Assert.Equal(new[] { "B4 PromotionType", "C10:C13 CostCenter", "D10:D13 AccountCode", "E4 ActionStatus" },
				plan.GetDataValidations().Select(v => v.Regions.CellRangeAddresses[0].FormatAsString() + " " + v.ValidationConstraint.Formula1).OrderBy(t => t));
		}

		[Fact]
		public void GenerateWithoutBranchWritesOneWorkbookPerTerritory()
		{
			Assert.Equal("OK", Generate("PLAN", ""));
			Assert.Equal(new[] { "Special_Offer_North_202612_Template.xls", "Special_Offer_South_202612_Template.xls" },
				Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
		}

		[Fact]
		public void ImportStoresTheFilledActivity()
		{
			string file = Fill("PLAN", 1);
			Assert.Equal("OK", Import(file));
			Assert.False(File.Exists(dir + "Special_Offer_North_202612_Template_Temp.xls"));
			DataRow row = SqlHelper.ExecuteDataset(Db, CommandType.Text, "SELECT * FROM specialOffer WHERE Description = @description",
				new SqlParameter("@description", "Winter bikes")).Tables[0].Rows.Cast<DataRow>().Single();
			// Status 1 is the code in AD3 beside "On going", the status that Fill writes.
			Assert.Equal(new object[] { 0.15m, "Volume Discount", "Bikes", new DateTime(2026, 12, 5), new DateTime(2026, 12, 20), 10, 100, (short)1 },
				new[] { "DiscountPct", "Type", "Category", "StartDate", "EndDate", "MinQty", "MaxQty", "Status" }.Select(c => row[c]));
		}

		[Fact]
		public void ImportRefusesAnUnverifiedWorkbookOrAnotherTemplateType()
		{
			// Import always runs as PLAN, so a workbook with flag 0 is refused, and so is an
			// ACTUAL workbook.
			Assert.Equal("Please verify the data before upload to the server！", Import(Fill("PLAN", 0)));
			Assert.Equal("The version is not corrected, please verify the document and uploaded again", Import(Fill("ACTUAL", 1)));
			// 3 is the row count left by sample-data.sql alone, so neither refused import stored a
			// row.
			Assert.Equal(3L, Convert.ToInt64(SqlHelper.ExecuteScalar(Db, CommandType.Text, "SELECT count(*) FROM specialOffer")));
		}

		[Fact]
		public void ConsoleShowsEachJobsAnswerForPathsAsGiven()
		{
			Assert.Equal(new[] { "Start to generate template", "Generate template successfully", "OK" },
				RunConsole("/METHOD", "TP", "/BRANCH", "north", "/DATE", "2026-12-01", "/FILEPATH", dir));
			// The freshly generated workbook still has flag 0, so the import is refused at the
			// verify check, after the console's two progress lines.
			Assert.Equal(new[] { "Start to import template", "Import template successfully", "Please verify the data before upload to the server！" },
				RunConsole("/METHOD", "TP", "/ACTION", "IMPORT", "/FILEPATH", dir + "Special_Offer_NORTH_202612_Template.xls"));
			// A missing file stops the job before any progress line is printed.
			Assert.Equal(new[] { "The specified file does not exists" },
				RunConsole("/METHOD", "TP", "/ACTION", "IMPORT", "/FILEPATH", dir + "Missing.xls"));
		}

		string Generate(string templateType, string branch)
		{
			ExcelWrapper job = new ExcelWrapper();
			job.CallGenerateTemplate(templateType, branch, dir, new DateTime(2026, 12, 13));
			return job.ReturnValue;
		}

		static string Import(string file)
		{
			ExcelWrapper job = new ExcelWrapper();
			// The template type is always PLAN, the branch is empty and the date is today.
			job.CallImportTemplate("PLAN", "", file, DateTime.Today);
			return job.ReturnValue;
		}

		// Generates North's workbook and fills one activity in it, as a user would in Excel.
		string Fill(string templateType, int verified)
		{
			Assert.Equal("OK", Generate(templateType, "North"));
			string file = dir + "Special_Offer_North_202612_Template.xls";
			// Missing.Value fills every optional interop argument, as COM callers do.
			object m = Missing.Value;
			Excel.Workbook book = new Excel.ApplicationClass().Workbooks.Open(file, m, m, m, m, m, m, m, m, m, m, m, m, m, m);
			((Excel.Worksheet)book.Worksheets["DataSource"]).get_Range("A1", m).Value2 = verified;
			Excel.Worksheet plan = (Excel.Worksheet)book.Worksheets["Activities"];
			// Values pair by index with the cells below. Dates go in as OLE Automation serial
			// numbers, the form Excel stores them in.
			object[] values = { new DateTime(2026, 12, 5).ToOADate(), new DateTime(2026, 12, 20).ToOADate(), "Bikes", "Winter bikes",
				"Volume Discount", "On going", 100, 0.15, 10, "DE" };
			string[] cells = { "B2", "E2", "H2", "B3", "B4", "E4", "B5", "E5", "B6", "B7" };
			for(int i = 0; i < cells.Length; i++)
				plan.get_Range(cells[i], m).Value2 = values[i];
			// Saving over the same path replaces the generated workbook with the filled one.
			book.SaveCopyAs(file);
			return file;
		}

		static string[] Texts(ISheet sheet, string area)
		{
			DataFormatter formatter = new DataFormatter();
			CellRangeAddress range = CellRangeAddress.ValueOf(area);
			// Cells are read row-major. A row that does not exist gives a null cell, which
			// DataFormatter renders as "".
			return Enumerable.Range(range.FirstRow, range.LastRow - range.FirstRow + 1)
				.SelectMany(r => Enumerable.Range(range.FirstColumn, range.LastColumn - range.FirstColumn + 1)
					.Select(c => formatter.FormatCellValue(sheet.GetRow(r)?.GetCell(c)))).ToArray();
		}

		static string[] RunConsole(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = System.Console.Out;
			// Console output is captured and restored in finally, even if Main throws.
			System.Console.SetOut(output);
			try
			{
				// Main is a non-public static method, so it is found by reflection. Any exception
				// it throws arrives wrapped in a TargetInvocationException.
				Assembly.Load("ElnoZa.SpecialOffer.Console").GetType("ElnoZa.SpecialOffer.Console.Program")
					.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			}
			finally
			{
				System.Console.SetOut(console);
			}
			// Empty lines are dropped, so only printed messages are compared.
			return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
