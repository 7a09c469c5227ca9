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
			if (args.Length == 1 && args[0] == "--designer")
				return Designer();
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

		/// <summary>
		/// Example.exe --designer: puts an EkUDFList holding one function on the framework's
		/// design surface and runs its designer verb "Functions ...", which opens the Functions
		/// dialog. The dialog closes itself after five seconds.
		/// </summary>
		static int Designer()
		{
			System.ComponentModel.Design.DesignSurface surface = new System.ComponentModel.Design.DesignSurface(typeof(System.Windows.Forms.Form));
			System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)surface.GetService(typeof(System.ComponentModel.Design.IDesignerHost));
			System.ComponentModel.Design.ISelectionService selection = (System.ComponentModel.Design.ISelectionService)surface.GetService(typeof(System.ComponentModel.Design.ISelectionService));
			// Mono's form designer draws a frame around each selected component, taken as a
			// Control, and throws on a function: its listener comes off the selection service.
			object ui = surface.GetService(typeof(System.Windows.Forms.Design.ControlDesigner).Assembly.GetType("System.Windows.Forms.Design.IUISelectionService"));
			selection.SelectionChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), ui, "OnSelectionChanged");
			EkFunc.EkUDFList list = (EkFunc.EkUDFList)host.CreateComponent(typeof(EkFunc.EkUDFList), "ekUDFList1");
			EkFunc.EkUDF udf = (EkFunc.EkUDF)host.CreateComponent(typeof(EkFunc.EkUDF));
			udf.FunctionName = "Total";
			list.Functions.Add(udf);
			host.GetDesigner(list).Verbs[0].Invoke();
			System.Windows.Forms.Form form = list.DesignerForm;
			Console.WriteLine("Opened " + form.Text);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 5000;
			timer.Tick += delegate { form.Close(); };
			timer.Start();
			System.Windows.Forms.Application.Run(form);
			surface.Dispose();
			return 0;
		}
	}
}
