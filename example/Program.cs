using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using EkRtfReport;

namespace Example
{
	/// <summary>
	/// Fills template.rtf with report variables and a table of orders and writes the RTF file
	/// named on the command line.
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
			report.Execute();
			Console.WriteLine("Written " + args[0]);
			return 0;
		}
	}
}
