using System;
using System.Data;
using System.Text;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// Scan blocks, if/elsif/else blocks and running totals, run through EkRtf. Templates are
	/// RTF source: a field or command is \\text\\ there, a command line ends in \par.
	/// </summary>
	public class ScanTests
	{
		/// <summary>
		/// "[cmd]" is a command line written as Word does, in a bold group that its paragraph
		/// mark ends: {\b \\cmd\\}\par.
		/// </summary>
		static string Bold(string t)
		{
			return t.Replace("[", @"{\b \\").Replace("]", @"\\}\par ");
		}

		static EkRtfReport.EkRtf Report(string body, Action<EkRtfReport.EkRtf> setup)
		{
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc(body));
			r.ReportData.Add("A", Rtf.People());
			r.ReportData.Add("E", Rtf.People().Clone());
			if (setup != null) setup(r);
			return r;
		}

		/// <summary>
		/// The body of the report (after the template's first \pard\plain) without line breaks
		/// and the language codes written before values; its braces must balance.
		/// </summary>
		static string Run(string body, Action<EkRtfReport.EkRtf> setup = null)
		{
			string s = Rtf.Run(Report(body, setup));
			Rtf.Balanced(s);
			const string start = @"\pard\plain \f0\fs24 ";
			s = s.Substring(s.IndexOf(start) + start.Length);
			s = s.Replace("\r\n", "").Replace(@"\lang1033 ", "");
			return s.Substring(0, s.Length - 1);
		}

		static DataTable Two()
		{
			DataTable t = Rtf.People();
			t.Rows.RemoveAt(2);
			return t;
		}

		[Fact]
		public void ScanRepeatsItsBodyPerRowAndLeavesNoEmptyParagraph()
		{
			Assert.Equal(@"Head\par Ann x\par Bob x\par Cid x\par Tail\par ",
				Run(@"Head\par \\scan(A)\\\par \\A.Name\\ x\par \\endscan\\\par Tail\par "));
		}

		[Fact]
		public void EntryAndFooterRunOnce()
		{
			Assert.Equal(@"{\b }head\par {\b }Ann\par {\b }Bob\par {\b }Cid\par {\b }foot\par {\b }end\par ",
				Run(Bold(@"[scan(A)]head\par [scanentry]\\A.Name\\\par [scanfooter]foot\par [endscan]end\par ")));
		}

		[Theory]
		// a \page between records, none after the last
		[InlineData(@"\\scan(A), page\\\par \\A.Name\\\par \\endscan\\\par ", @"Ann\par \page Bob\par \page Cid\par ")]
		// an empty source: the body once without noeof, nothing at all with it
		[InlineData(@"X\par \\scan(E)\\\par in\par \\endscan\\\par ", @"X\par in\par ")]
		[InlineData(@"X\par \\scan(E), noeof\\\par in\par \\endscan\\\par ", @"X\par ")]
		// while without a source, its condition changed by := in the body or SET in the command
		[InlineData(@"\\scan(), while(N<3)\\\par \\N\\\\N:=N+1\\\par \\endscan\\\par ", @"0\par 1\par 2\par ")]
		[InlineData(@"\\scan(), while(N<2), SET(N,N+1)\\\par \\N\\\par \\endscan\\\par ", @"1\par 2\par ")]
		// while with a source: it ends at the first row that fails the condition
		[InlineData(@"\\scan(A), while(A.Price<15)\\\par \\A.Name\\\par \\endscan\\\par ", @"Ann\par ")]
		public void ScanOptions(string body, string expected)
		{
			Assert.Equal(expected, Run(body, r => r.CreateVar("N", 0.0)));
		}

		[Fact]
		public void NestedScansRunTheInnerOnePerOuterRow()
		{
			// The inner scans are noeof: each must find its rows on every outer record, also the
			// second one over a source that the first one has just run through.
			string inner = @"{\b }\par -Ann{\b }\par -Bob{\b }\par {\b }|Ann{\b }|Bob{\b }\par ";
			Assert.Equal(@"{\b }Ann:" + inner + @"{\b }Bob:" + inner + @"{\b }Cid:" + inner + @"{\b }end",
				Run(Bold(@"[scan(A)]\\A.Name\\:[scan(B), noeof]-\\B.Name\\[endscan][scan(B), noeof]|\\B.Name\\[endscan][endscan]end"),
					r => r.ReportData.Add("B", Two())));
		}

		[Fact]
		public void RunningTotalsStartFromZeroOnEachScanRun()
		{
			DataTable t = Rtf.People();
			t.Rows[1]["Name"] = " ";
			t.Rows[2]["Price"] = 0.0;
			Assert.Equal(@"\par T=30.75 U=30.75 C=2 S=2 F=30.75 Q=z\par \par T=30.75 U=61.5 C=2 S=2 F=30.75 Q=z\par ",
				Run(@"\\scan(B)\\\par \\scan(P), SUM(P.Price, T), SUM(P.Price, U, NORESET), CTN(P.Price, C), CTS(P.Name, S), VAR(Q)\\\par "
					+ @"\\SUM(P.Price,F)\\\\endscan\\\par "
					+ @"T=\\T\\ U=\\U\\ C=\\C\\ S=\\S\\ F=\\F\\ \\Q:=""z""\\Q=\\Q\\\par \\endscan\\\par ",
					r => { r.ReportData.Add("B", Two()); r.ReportData.Add("P", t); }));
		}

		[Fact]
		public void ScanEventsFireWithTheScanInfo()
		{
			StringBuilder log = new StringBuilder();
			Run(Bold(@"[scan(A)]\\A.Name\\[scanfooter]foot[endscan][scan(E), noeof]x[endscan][scan(), while(N<2)]\\N:=N+1\\[endscan]"),
				r =>
				{
					r.CreateVar("N", 0.0);
					r.OnScanBefore += si => log.Append("B" + si.Number + " ");
					r.OnScanRecord += si => log.Append("R" + si.Number + (si.DataItem != null ? si.DataItem.GetItemByIndex(0) : "") + " ");
					r.OnScanEof += si => log.Append("E" + si.Number + " ");
				});
			Assert.Equal("B1 R1Ann R1Bob R1Cid E1 B2 E2 B3 R3 R3 E3 ", log.ToString());
		}

		[Theory]
		[InlineData(2.0, 2.0, @"N2 \par N2M2 \par")]
		[InlineData(2.0, 1.0, @"N2 \par N2M1 \par")]
		[InlineData(2.0, 0.0, @"N2 \par N2M0 \par")]
		[InlineData(1.0, 2.0, @"N1 \par N1M2 \par")]
		[InlineData(1.0, 1.0, @"N1 \par N1M1 \par")]
		[InlineData(1.0, 0.0, @"N1 \par N1M0 \par")]
		[InlineData(0.0, 2.0, @"N0 \par N0M2 \par")]
		[InlineData(0.0, 1.0, @"N0 \par N0M1 \par")]
		[InlineData(0.0, 0.0, @"N0 \par")]
		public void IfChainsPickExactlyOneBranchAndKeepBracesBalanced(double n, double m, string expected)
		{
			// Run() checks the balance: the skipped branches hold command lines whose groups close
			// in the blocks that follow them.
			string s = Run(Bold(@"[if(N=2)]N2 [if(M=2)]N2M2 [elsif(M=1)]N2M1 [else]N2M0 [endif]"
				+ @"[elsif(N=1)]N1 [if(M=2)]N1M2 [elsif(M=1)]N1M1 [else]N1M0 [endif]"
				+ @"[else]N0 [if(M=2)]N0M2 [elsif(M=1)]N0M1 [endif][endif]"),
				r => { r.CreateVar("N", n); r.CreateVar("M", m); });
			Assert.Equal(expected, s.Replace(@"{\b }", "").Replace("{}", "").Trim());
		}

		[Fact]
		public void IfInsideScanPicksPerRecord()
		{
			Assert.Equal(@"Ann mid\par Bob dear\par Cid cheap\par ",
				Run(@"\\scan(A)\\\par \\if(A.Price>20)\\\par \\A.Name\\ dear\par \\elsif(A.Price>10)\\\par \\A.Name\\ mid\par "
					+ @"\\else\\\par \\A.Name\\ cheap\par \\endif\\\par \\endscan\\\par "));
		}

		[Fact]
		public void SkippedScanWithNestedScanKeepsBracesBalanced()
		{
			Assert.Equal(@"{\b }{}\par {\b }{}end",
				Run(Bold(@"[scan(E), noeof]x[scan(A)]\\A.Name\\[endscan]after[endscan][if(N>0)]y[scan(A)][endscan][endif]end"),
					r => r.CreateVar("N", 0.0)));
		}

		[Theory]
		[InlineData(@"\\scan(A)\\\par x\par ", "Nesting error - endscan expected, but end of document found")]
		[InlineData(@"\\if(N>1)\\\par x\par ", "Endif expected, but end of document found")]
		[InlineData(@"\\else\\\par ", "Error: \"else\" must be after \"if\": else")]
		[InlineData(@"\\endscan\\\par ", "Error: Endscan must be after scan: endscan")]
		[InlineData(@"\\if(N>1)\\\par \\else\\\par \\else\\\par \\endif\\\par ", "Error: \"else\" is not expected: else")]
		[InlineData(@"\\if(N>1)\\\par \\scan(A)\\\par \\endif\\\par ", "Error: \"endif\" is not expected: endif")]
		[InlineData(@"\\scan(A)\\\par \\scanfooter\\\par \\scanentry\\\par \\endscan\\\par ", "Error: Scanentry not allowed after scanfooter: scanentry")]
		[InlineData(@"\\scan()\\\par \\endscan\\\par ", "Either \"scan\" with DataSet or \"while\" function must be present in command scan()")]
		public void TemplateErrorsComeBackThroughExecute(string body, string message)
		{
			EkRtfReport.EkRtf r = Report(body, x => x.CreateVar("N", 1.0));
			Exception e = Assert.ThrowsAny<Exception>(() => r.Execute());
			Assert.Equal(message, e.Message);
			Assert.False(r.ExecuteSuccessful);
			Assert.Equal(message, r.LastErrMsg);
		}
	}
}
