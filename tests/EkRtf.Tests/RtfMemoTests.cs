/*
 * Tests that an RTF(...) expression in a template inserts a whole RTF document into the report.
 * They check how the memo's font, colour and style tables are merged and renumbered, which header
 * parts are dropped or kept, and how the memo's last paragraph mark is trimmed. They also cover
 * the memo inside a table cell and in a false if branch. Each test builds a report through the
 * shared Rtf helpers and supplies the memo as a variable, a data-table field or a zero-argument
 * UDF. It then runs the report, checks that braces balance and inspects the output text.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using EkFunc;
using EkRtfBase;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// Format 11 (RTF(...)): an RTF document held by a variable, a data field or a UDF is
	/// inserted with its fonts, colours and styles merged into the report's tables.
	/// </summary>
	public class RtfMemoTests
	{
		// As a RichTextBox writes it, with a stylesheet added.
		const string Memo = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\nouicompat\\deflang1033{\\fonttbl{\\f0\\fnil\\fcharset0 Courier New;}{\\f1\\fswiss\\fcharset0 Arial;}}\r\n"
			+ "{\\colortbl ;\\red0\\green0\\blue255;\\red255\\green0\\blue0;}\r\n"
			+ "{\\stylesheet{\\ql \\f0\\fs20 Normal;}{\\s1\\ql \\b\\f0\\cf1\\fs28 Memo Head;}}\r\n"
			+ "{\\*\\generator Riched20 10.0.19041}\\viewkind4\\uc1 \r\n"
			+ "\\pard\\s1\\cf1\\f0\\fs20 Blue mono\\par\r\n\\pard\\cf2\\f1 Red arial\\par\r\n}\r\n";

		/// <summary>
		/// Builds a UDF list with one function, GetMemo, which takes exactly zero arguments; its
		/// handler writes the Memo text through an EkReportVariable cast of the result.
		/// </summary>
		static EkUDFList MemoUdf()
		{
			EkUDFList l = new EkUDFList();
			EkUDF f = new EkUDF();
			f.FunctionName = "GetMemo";
			f.ArgMinCount = 0;
			f.ArgMaxCount = 0;
			f.OnCalculate += (s, e) => ((EkReportVariable)e.UDFResult).AsString = Memo;
			l.Functions.Add(f);
			return l;
		}

		/// <summary>
		/// Binds the memo to variable M, runs the body and checks brace balance before returning
		/// the output; keepPar is passed to eoKeepFrtfPar, which the last-paragraph cases show
		/// keeps the memo's final \par.
		/// </summary>
		static string RunMemo(string body, string memo, bool keepPar = false)
		{
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc(body));
			r.CreateVar("M", memo);
			r.eoKeepFrtfPar = keepPar;
			string s = Rtf.Run(r);
			Rtf.Balanced(s);
			return s;
		}

		/// <summary>
		/// Counts literal occurrences of part; escaping stops RTF backslashes and braces from being
		/// read as regex syntax.
		/// </summary>
		static int Count(string s, string part)
		{
			return Regex.Matches(s, Regex.Escape(part)).Count;
		}

		[Theory]
		[InlineData("variable")]
		[InlineData("field")]
		[InlineData("udf")]
		public void InsertsMemoWithMergedTables(string source)
		{
			EkRtfReport.EkRtf r;
			// Expected number of inserted memo bodies: one, or two for the field source, where the
			// DBNull row inserts nothing.
			int times = 1;
			if (source == "variable")
			{
				// Each \\\\ in the C# literal yields the two-backslash delimiter that wraps a
				// template expression.
				r = Rtf.Report(Rtf.Doc("Memo: \\\\RTF(Memo)\\\\ end\\par\r\n"));
				r.CreateVar("Memo", Memo);
			}
			else if (source == "field")
			{
				// The same memo twice and a null one: the tables gain each entry once.
				r = Rtf.Report(Rtf.Doc("Memo: \\\\scan(A)\\\\\\\\RTF(A.Notes)\\\\\\\\endscan\\\\ end\\par\r\n"));
				DataTable t = new DataTable();
				t.Columns.Add("Notes", typeof(string));
				t.Rows.Add(Memo);
				t.Rows.Add(DBNull.Value);
				t.Rows.Add(Memo);
				r.ReportData.Add("A", t);
				times = 2;
			}
			else
			{
				r = Rtf.Report(Rtf.Doc("Memo: \\\\RTF(GetMemo())\\\\ end\\par\r\n"));
				r.UDFList = MemoUdf();
			}
			string s = Rtf.Run(r);
			Rtf.Balanced(s);
			// The memo's Courier New and blue join the tables; Arial, red and Normal are shared.
			Assert.Contains("{\\fonttbl{\\f0\\froman\\fcharset0 Times New Roman;}{\\f1\\fswiss\\fcharset0 Arial;}{\\f2\\fnil\\fcharset0 Courier New;}}", s);
			Assert.Contains("{\\colortbl;\\red255\\green0\\blue0;\\red0\\green0\\blue255;}", s);
			// Memo Head is appended as s2 with its font and colour renumbered to f2 and cf2, while
			// Normal already exists in the template and is not duplicated.
			Assert.Contains("{\\stylesheet{\\ql \\f0\\fs24 Normal;}{\\s1\\ql \\b\\f1\\fs32 heading 1;}{\\s2\\ql \\b\\f2\\cf2\\fs28 Memo Head;}}", s);
			// The body is renumbered to match: \s1\cf1\f0 becomes \s2\cf2\f2 and \cf2 becomes
			// \cf1, and the memo's trailing \par is removed before its closing brace.
			Assert.Equal(times, Count(s, "\\pard\\s2\\cf2\\f2\\fs20 Blue mono\\par\r\n\\pard\\cf1\\f1 Red arial\r\n}"));
			// Exactly one document header and one of each table remain, so the memo's own header
			// groups are merged rather than copied.
			Assert.Equal(1, Count(s, "\\rtf1"));
			Assert.Equal(1, Count(s, "\\fonttbl"));
			Assert.Equal(1, Count(s, "\\colortbl"));
			Assert.Equal(1, Count(s, "\\stylesheet"));
			Assert.DoesNotContain("Riched20", s);
			Assert.DoesNotContain("\\viewkind", s);
			// The template's own text and its closing brace still end the output after the
			// inserted memo.
			Assert.EndsWith(" end\\par\r\n\r\n}", s);
		}

		[Fact]
		public void AddsTheTablesATemplateLacks()
		{
			// The template has only a font table, so the memo's colour table and stylesheet are
			// created in the output header, and Courier New becomes f1 after Calibri.
			string memo = "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fnil\\fcharset0 Courier New;}}{\\colortbl ;\\red255\\green0\\blue0;}{\\stylesheet{\\s1 Head;}}\\pard\\s1\\cf1\\f0 Red\\par}";
			EkRtfReport.EkRtf r = Rtf.Report("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fnil\\fcharset0 Calibri;}}\r\n\\pard\\f0 A \\\\RTF(M)\\\\ B\\par\r\n}");
			r.CreateVar("M", memo);
			string s = Rtf.Run(r);
			Assert.StartsWith("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fnil\\fcharset0 Calibri;}{\\f1\\fnil\\fcharset0 Courier New;}}{\\colortbl;\\red255\\green0\\blue0;}{\\stylesheet{\\s1 Head;}}\r\n", s);
			// Inline, the memo sits in its own braces with \f0 renumbered to \f1 and the trailing
			// \par removed.
			Assert.Contains("A {\\pard\\s1\\cf1\\f1 Red} B", s);
			Rtf.Balanced(s);
		}

		[Fact]
		public void KeepsFormattingAndDropsHeaderParts()
		{
			string memo = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1033\\paperw12240\\margl1440{\\fonttbl{\\f0\\froman Times New Roman;}}\r\n"
				+ "{\\*\\listtable{\\list\\listtemplateid1{\\listlevel{\\leveltext\\'01\\'b7;}}\\listid7}}\r\n"
				+ "{\\info{\\title Memo title}{\\author Someone}}{\\*\\rsidtbl \\rsid123}{\\header \\pard Page header C:\\\\}\r\n"
				+ "\\sectd\\linex0\\pgwsxn11906 \\viewkind4\\\r\n"
				+ "\\pard\\ls1\\ilvl0\\qc\\li720\\b\\i\\ul Bold\\b0\\i0\\ulnone\\af0  plain{\\*\\bkmkstart bm}{\\*\\bkmkend bm}\\par\r\n"
				+ "\\trowd\\trgaph108\\cellx3000\\cellx6000\\pard\\intbl A1\\cell A2\\cell\\row\r\n"
				+ "\\pard{\\field{\\*\\fldinst{HYPERLINK \"http://example.org/\"}}{\\fldrslt{\\ul link}}}\\par\r\n"
				+ "{\\*\\shppict{\\pict{\\*\\picprop{\\sp{\\sn shapeType}{\\sv 75}}}\\pngblip\\picw10\\pich10 89504e47}}{\\nonshppict{\\pict\\wmetafile8 0100090000}}\r\n"
				+ "{\\object\\objemb{\\*\\objclass Paint.Picture}{\\*\\objdata 01050000}{\\result{\\pict\\pngblip 89504e48}}}\r\n"
				+ "{\\upr{ansi text}{\\*\\ud{unicode text}}}\\par}";
			string s = RunMemo("\\\\RTF(M)\\\\\\par\r\n", memo);
			foreach (string kept in new string[] { "\\qc\\li720\\b\\i\\ul Bold\\b0\\i0\\ulnone",
				"\\trowd\\trgaph108\\cellx3000\\cellx6000\\pard\\intbl A1\\cell A2\\cell\\row",
				"{\\field{\\*\\fldinst{HYPERLINK \"http://example.org/\"}}{\\fldrslt{\\ul link}}}",
				"{\\*\\shppict{\\pict\\pngblip\\picw10\\pich10 89504e47}}", "{\\pict\\pngblip 89504e48}", "ansi text" })
				Assert.Contains(kept, s);
			foreach (string dropped in new string[] { "listtemplateid", "Memo title", "\\rsid", "Page header",
				"\\paperw", "\\margl", "\\sectd", "\\pgwsxn", "\\viewkind", "\\ls1", "\\ilvl", "\\af", "bkmkstart",
				"shapeType", "\\wmetafile", "Paint.Picture", "01050000", "unicode text" })
				Assert.DoesNotContain(dropped, s);
			// One \info remains although the memo has its own info group, so the memo's group is
			// not copied.
			Assert.Equal(1, Count(s, "\\info"));
			Assert.Equal(1, Count(s, "\\fonttbl"));
		}

		/// <summary>
		/// Only a final \par is removed: keepPar true keeps it, a memo not ending in \par is
		/// unchanged, and a \par closing a nested group is removed, leaving an empty group.
		/// </summary>
		[Theory]
		[InlineData("{\\rtf1\\ansi\\pard One\\par Two\\par\r\n}", false, "X{\\pard One\\par Two\r\n}Y")]
		[InlineData("{\\rtf1\\ansi\\pard One\\par Two\\par\r\n}", true, "X{\\pard One\\par Two\\par\r\n}Y")]
		[InlineData("{\\rtf1\\ansi\\pard One\\par Two}", false, "X{\\pard One\\par Two}Y")]
		[InlineData("{\\rtf1\\ansi\\pard One{\\par}}", false, "X{\\pard One{}}Y")]
		public void DropsOnlyTheLastParagraphMark(string memo, bool keepPar, string expected)
		{
			Assert.Contains(expected, RunMemo("X\\\\RTF(M)\\\\Y\\par\r\n", memo, keepPar));
		}

		[Fact]
		public void KeepsToTheCellInsideATableRow()
		{
			string memo = "{\\rtf1\\ansi{\\colortbl;\\red0\\green0\\blue255;}\\pard One\\par\\trowd\\clcbpat1\\cellx2000\\pard\\intbl In\\cell\\row\\page\\pard Two\\par}";
			string s = RunMemo("\\trowd\\cellx3000\\cellx6000\\pard\\intbl [\\\\RTF(M)\\\\]\\cell B\\cell\\row\r\n\\pard <\\\\RTF(M)\\\\>\\par\r\n", memo);
			// Inside a cell the memo is flattened: each paragraph gains \intbl, the inner cell end
			// becomes \line, and the memo's row and \page codes vanish.
			Assert.Contains("[{\\pard\\intbl One\\par\\pard\\intbl\\intbl In\\line\\pard\\intbl Two}]\\cell B\\cell\\row", s);
			// Outside a table the memo's row and page break are kept, and its colour 1 is
			// renumbered to 2 after the template's colours.
			Assert.Contains("<{\\pard One\\par\\trowd\\clcbpat2\\cellx2000\\pard\\intbl In\\cell\\row\\page\\pard Two}>", s);
		}

		[Fact]
		public void SkipsAnRtfExpressionInAFalseBranch()
		{
			// N is 3, so the branch is false; the memo never appears, while the expression after
			// endif still prints.
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc("\\\\if(N>5)\\\\ [\\\\RTF(GetMemo())\\\\]\\\\endif\\\\ N=\\\\N\\\\ end\\par\r\n"));
			r.CreateVar("N", 3.0);
			r.UDFList = MemoUdf();
			string s = Rtf.Run(r);
			Assert.Contains("N=\\lang1033 3 end\\par", s);
			Assert.DoesNotContain("Blue mono", s);
			Rtf.Balanced(s);
		}
	}
}
