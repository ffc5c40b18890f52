/*
 * Parses slash-prefixed command-line switches and, for method TP (the default), either generates a
 * PLAN template through ExcelWrapper or imports one from an existing file. Control runs Main, then
 * RunSchedule, then GenerateOrImportTemplate, which supplies a configured path and today's date
 * when none are given. Any exception surfaces in RunSchedule as exit code 1.
 */
using System;
using ElnoZa.SpecialOffer.ExcelEngine;
using System.Configuration;
using System.IO;

namespace ElnoZa.SpecialOffer.Console
{
	class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			RunSchedule(args);
		}

		static void RunSchedule(string[] args)
		{
			try
			{
				string method = "TP";
				string branch = "";
				string date = "";
				string action = "";
				string filePath = "";
				// Each switch takes the following argument as its value, so a switch given last
				// makes args[i+1] throw and the process exits with code 1; unknown switches are
				// ignored.
				for(int i=0;i<args.Length;i++)
				{
					switch(args[i].ToUpper())
					{
						case "/METHOD":
							method = args[i+1].ToUpper();
							break;
						case "/BRANCH":
							branch = args[i+1].ToUpper();
							break;
						case "/DATE":
							date = args[i+1].ToUpper();
							break;
						case "/ACTION":
							action = args[i+1].ToUpper();
							break;
						case "/FILEPATH":
							// The path keeps its case, as file names are case-sensitive here.
							filePath =  args[i+1];
							break;
					}
				}
				// Only TP dispatches; any other method does nothing and leaves the exit code at 0.
				switch(method)
				{
					case "TP"://gen/input template
						GenerateOrImportTemplate("PLAN",branch,date,action,filePath);
						break;
				}
			}
			catch(Exception exp)
			{
				// All failures end here; the message is printed and the process exits with code 1.
				System.Console.Write(exp.Message);
				Environment.ExitCode = 1;
			}
		}

		private static void GenerateOrImportTemplate(string templateType,string branchID,string sDate,string action,string filePath)
		{
			string returnValue = "";
			if(filePath == "")
				filePath = GetTemplatePath();
			DateTime date = DateTime.Today;
			if(sDate != "")
				date = DateTime.Parse(sDate);
			// Any non-empty action means import; its text is never checked, so /ACTION X imports
			// too.
			if(action == "")
			{
				System.Console.WriteLine("Start to generate template");
				ExcelWrapper excelApplication = new ExcelWrapper();
				excelApplication.CallGenerateTemplate(templateType,branchID,filePath,date);
				returnValue = excelApplication.ReturnValue;
				System.Console.WriteLine("Generate template successfully");
				System.Console.WriteLine(returnValue);
			}
			else
			{
				if(File.Exists(filePath))
				{
					System.Console.WriteLine("Start to import template");
					ExcelWrapper excelApplication = new ExcelWrapper();
					excelApplication.CallImportTemplate(templateType,branchID,filePath,date);
					returnValue = excelApplication.ReturnValue;
					System.Console.WriteLine("Import template successfully");
					System.Console.WriteLine(returnValue);
				}
				else
				{
					// A missing file only prints this; the exit code stays 0.
					System.Console.WriteLine("The specified file does not exists");
				}
			}
		}


		private static string GetTemplatePath()
		{
			// A missing key returns null and Trim throws, which ends with exit code 1.
			string templatePath = System.Configuration.ConfigurationSettings.AppSettings["TemplateConfigPath"].Trim();
			if(templatePath == "")
			{
				// This fallback folder is not created or checked.
				templatePath = "C:\\Windows\\Temp\\";
			}
			else
			{
				if(!templatePath.EndsWith("\\"))
				{
					templatePath = templatePath + "\\";
				}
				if(!Directory.Exists(templatePath))Directory.CreateDirectory(templatePath);
			}
			return templatePath;
		}

	}
}
