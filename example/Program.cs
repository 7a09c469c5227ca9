using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using EkFunc;
using EkRtfBase;
using EkRtfCons;
using EkRtfReport;

namespace Example
{
	/// <summary>
	/// Fills template.rtf with report variables, a table of orders and a user-defined function
	/// (VAT) and writes the RTF file named on the command line.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Example.exe OUTPUT.rtf");
				return 2;
			}
			DataTable orders = new DataTable("Orders");
			orders.Columns.Add("Item", typeof(string));
			orders.Columns.Add("Price", typeof(double));
			orders.Rows.Add("Paper", 4.5);
			orders.Rows.Add("Ink", 12.25);
			orders.Rows.Add("Stamps", 3);

			EkRtf report = new EkRtf(new Container());
			report.InFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.rtf");
			report.OutFile = args[0];
			report.CreateVar("Customer", "Ann Smith");
			report.CreateVar("Date", new DateTime(2026, 12, 14), true);
			report.ReportData.Add("O", orders);

			// VAT(x): 20 % of a number, called from the template as \VAT(Total)\.
			EkUDF vat = new EkUDF();
			vat.FunctionName = "VAT";
			vat.ArgMaxCount = 1;
			vat.ArgMinCount = 1;
			vat.OnCalculate += (sender, e) =>
				((EkReportVariable)e.UDFResult).AsFloat = ((EkReportVariable)e.Args[0]).AsFloat * 0.2;
			EkUDFList functions = new EkUDFList();
			functions.Functions.Add(vat);
			report.UDFList = functions;
			report.Execute();
			Console.WriteLine("Written " + args[0]);
			return 0;
		}
	}
}
