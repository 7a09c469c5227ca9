/*
 * End-to-end tests of EkRtf's Execute and ExecuteStream. Each builds a template from a temp file
 * or a byte buffer, sets variables or data sources, runs it and checks the RTF text that comes
 * out. Together they pin several behaviours: the \lang1033 code written before each filled field,
 * the header groups passed through, and the buffer template taking precedence over InFile. They
 * also cover the error path that leaves an existing output file untouched, the trace file, and how
 * unknown fields and non-ASCII text are written.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using EkRtfReport;
using Xunit;

namespace EkRtf.Tests
{
	public class CoreTests
	{
		static string TempFile(string content)
		{
			string f = Path.GetTempFileName();
			File.WriteAllText(f, content, Encoding.ASCII);
			return f;
		}

		[Fact]
		public void ExecuteFillsVariablesAndDataFieldsIntoOutFile()
		{
			// In C# source each \\\\ is two backslashes, the field delimiter, so the template
			// reads "Dear \\Who\\, ...".
			string tpl = TempFile(Rtf.Doc("Dear \\\\Who\\\\, \\\\N\\\\ \\\\D\\\\ \\\\B\\\\ \\\\A.Name\\\\\\par\r\n"));
			string outf = Path.GetTempFileName();
			var r = new EkRtfReport.EkRtf(new Container());
			r.InFile = tpl;
			r.OutFile = outf;
			r.CreateVar("Who", "Ann");
			r.CreateVar("N", 3.5);
			r.CreateVar("D", new DateTime(2026, 12, 14), true);
			r.CreateVar("B", false);
			// FalseValue is changed after B was created, yet the expected text still shows False,
			// so the variable keeps the text it got on creation.
			r.FalseValue = "no";
			r.ReportData.Add("A", Rtf.People());
			r.Execute();
			Assert.True(r.ExecuteSuccessful);
			string s = File.ReadAllText(outf);
			Assert.StartsWith("{\\rtf1", s);
			// A.Name reads the first row because no scan or navigation has moved the cursor.
			Assert.Contains("Dear \\lang1033 Ann, \\lang1033 3.5 \\lang1033 " + new DateTime(2026, 12, 14).ToShortDateString()
				+ " \\lang1033 False \\lang1033 Ann\\par", s);
			// The header groups come through unchanged, except that the colour table loses the
			// space after \colortbl.
			Assert.Contains("{\\fonttbl{\\f0\\froman\\fcharset0 Times New Roman;}{\\f1\\fswiss\\fcharset0 Arial;}}", s);
			Assert.Contains("{\\colortbl;\\red255\\green0\\blue0;}", s);
			Assert.Contains("{\\stylesheet{\\ql \\f0\\fs24 Normal;}{\\s1\\ql \\b\\f1\\fs32 heading 1;}}", s);
			Assert.Contains("{\\info{\\title Test}}", s);
			Rtf.Balanced(s);
		}

		[Fact]
		public void ExecuteStreamWritesTheBufferTemplateNotInFile()
		{
			var r = Rtf.Report(Rtf.Doc("from buffer \\\\X\\\\\\par"));
			r.InFile = TempFile(Rtf.Doc("from file\\par"));
			byte[] b = Encoding.ASCII.GetBytes(Rtf.Doc("from buffer \\\\X\\\\\\par"));
			// SetTemplateBuffer comes after InFile was set and clears it to "", so the buffer is
			// what runs.
			r.SetTemplateBuffer(b, b.Length);
			r.CreateVar("X", "x");
			string s = Rtf.Run(r);
			Assert.Contains("from buffer \\lang1033 x\\par", s);
			Assert.DoesNotContain("from file", s);
			Assert.Equal("", r.InFile);
		}

		[Fact]
		public void TemplateThatIsNotRtfFailsAndLeavesTheOutputAlone()
		{
			string outf = TempFile("old report");
			var r = new EkRtfReport.EkRtf(new Container());
			r.InFile = TempFile("plain text \\X\\");
			r.OutFile = outf;
			bool finished = false;
			r.OnFinished += (o, e) => finished = true;
			// The template does not start as RTF, so the run fails. The exception and LastErrMsg
			// carry the same text, the old output file keeps its content, and OnFinished never
			// fires.
			var ex = Assert.Throws<Exception>(() => r.Execute());
			Assert.Equal("Template is not RTF file.", ex.Message);
			Assert.False(r.ExecuteSuccessful);
			Assert.Equal("Template is not RTF file.", r.LastErrMsg);
			Assert.Equal("old report", File.ReadAllText(outf));
			Assert.False(finished);
		}

		[Fact]
		public void OnFinishedFiresAndTheTraceFileIsWritten()
		{
			var r = Rtf.Report(Rtf.Doc("\\\\X\\\\\\par"));
			r.CreateVar("X", "x");
			int finished = 0;
			r.OnFinished += (o, e) => { Assert.Same(r, o); finished++; };
			string trace = Path.GetTempFileName();
			// The trace is started before the run, and "[Stop RTI]" appears without any stop call,
			// so the run itself closes it.
			r.StartRTInfo(trace);
			Rtf.Run(r);
			Assert.Equal(1, finished);
			string t = File.ReadAllText(trace);
			Assert.Contains("Compile template", t);
			Assert.Contains("testf=X", t);
			Assert.Contains("[Stop RTI]", t);
		}

		[Fact]
		public void UnknownFieldIsWrittenBackOrDroppedWithClearMissedFields()
		{
			string body = "a \\\\Nobody\\\\ b \\\\Q.Name\\\\ c {\\b \\\\Nofunc(1)}\\\\ d\\par";
			// Without eoClearMissedFields, an unknown variable, alias or function is copied back
			// verbatim, including the formatting group inside the last field. With it, these
			// fields vanish but the group's braces stay as "{\b }", so the text still balances.
			Assert.Contains("a \\\\Nobody\\\\ b \\\\Q.Name\\\\ c {\\b \\\\Nofunc(1)}\\\\ d\\par", Rtf.Run(body));
			var r = Rtf.Report(Rtf.Doc(body));
			r.eoClearMissedFields = true;
			string s = Rtf.Run(r);
			Assert.Contains("a  b  c {\\b } d\\par", s);
			Rtf.Balanced(s);
		}

		[Fact]
		public void TextIsWrittenAsValidRtf()
		{
			var r = Rtf.Report(Rtf.Doc("\\\\T\\\\\\par"));
			r.CreateVar("T", "Grüße {a}\\b\tЖ\r\nx");
			string s = Rtf.Run(r);
			Assert.Contains("Gr\\u252?\\u223?e \\{a\\}\\\\b\\tab \\u1046?\\line x\\par", s);
			Rtf.Balanced(s);
			foreach (char c in s) Assert.True(c < 128);
		}

		[Fact]
		public void FieldTextIsDecodedFromItsRtf()
		{
			// A field split by formatting keeps the codes after the value; names written as
			// \'hh in the template's code page or as \uN with \ucN fallbacks are read back.
			var r = Rtf.Report(Rtf.Doc("{\\b \\\\Na}{\\i me\\\\ }|\\\\Gr\\'fc\\'dfe\\\\|{\\uc2 \\\\\\u1046\\'3f\\'3fx\\\\}\\par"));
			r.CreateVar("Name", "N");
			r.CreateVar("Grüße", "G");
			r.CreateVar("Жx", "Z");
			string s = Rtf.Run(r);
			Assert.Contains("{\\b \\lang1033 N}{\\i  }|\\lang1033 G|{\\uc2 \\lang1033 Z}\\par", s);
			Rtf.Balanced(s);
		}
	}
}
