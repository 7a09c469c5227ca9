using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace EkRtf.Tests
{
	public class CoreTests
	{
		[Fact]
		public void FillsVariablesAndDataField()
		{
			var r = Rtf.Report(Rtf.Doc("Hello \\\\Who\\\\, \\\\N\\\\ \\\\B\\\\ \\\\A.Name\\\\\\par\r\n"));
			r.CreateVar("Who", "World");
			r.CreateVar("N", 3.5);
			r.CreateVar("B", true);
			r.ReportData.Add("A", Rtf.People());
			string s = Rtf.Run(r);
			Assert.Contains("World", s);
			Assert.Contains("3.5", s);
			Assert.Contains("True", s);
			Assert.Contains("Ann", s);
			Assert.Contains("{\\fonttbl{\\f0\\froman\\fcharset0 Times New Roman;}", s);
			Rtf.Balanced(s);
		}
	}
}
