using System;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// Templates as LibreOffice writes them: each paragraph starts with \pard\plain and keeps its
	/// text in {\loch ...} runs, list items carry a {\listtext ...} group, bookmarks are {\*...}
	/// groups, and the paragraph mark follows the last run on a new line.
	/// </summary>
	public class TemplateTests
	{
		const string P = "\\pard\\plain \\s19\\loch\\sb0\\sa283\\ql\\ltrpar";

		static string Run(string body)
		{
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc(body));
			r.ReportData.Add("A", Rtf.People());
			r.CreateVar("VIP", true);
			string s = Rtf.Run(r);
			Rtf.Balanced(s);
			const string start = "\\pard\\plain \\f0\\fs24 ";
			s = s.Substring(s.IndexOf(start) + start.Length);
			return s.Replace("\\lang1033 ", "").Replace("{}", "");
		}

		/// <summary>
		/// A block command keeps the paragraph mark of a line that holds text or a value field
		/// besides it; only a line holding nothing but commands loses its mark. An if/else at the
		/// end of a paragraph and a scan within one line used to take the mark, so the paragraph
		/// ran on into the next one. A list item's text and a bookmark are not text of the line:
		/// command lines in a bulleted list leave no empty items.
		/// </summary>
		[Fact]
		public void CommandsTakeTheParagraphMarkOnlyOfACommandLine()
		{
			Assert.Equal(P + "{\\loch\r\nStatus: }{\\loch\\b\\loch\r\nVIP}\r\n\\par " + P + "{\\loch\r\nNext}\r\n\\par \r\n}",
				Run(P + "{\\loch\r\nStatus: }{\\loch\\b\\loch\r\n\\\\if(VIP)\\\\VIP\\\\else\\\\Normal\\\\endif\\\\}\r\n\\par "
					+ P + "{\\loch\r\nNext}\r\n\\par "));
			Assert.Equal(P + "{\\loch\r\nItems: Ann; Bob; Cid; }\r\n\\par " + P + "{\\loch\r\nNext}\r\n\\par \r\n}",
				Run(P + "{\\loch\r\nItems: \\\\scan(A)\\\\\\\\A.Name\\\\; \\\\endscan\\\\}\r\n\\par "
					+ P + "{\\loch\r\nNext}\r\n\\par "));
			string li = P + "{\\listtext\\pard\\plain \\u8226\\'95\\tab}\\ls1 ";
			string s = Run(li + "{\\loch\r\n\\\\scan(A)\\\\}\r\n\\par " + li + "{\\loch\r\n\\\\A.Name\\\\}\r\n\\par "
				+ li + "{\\*\\bkmkstart End}{\\*\\bkmkend End}{\\loch\r\n\\\\endscan\\\\}\r\n\\par " + P + "{\\loch\r\nNext}\r\n\\par ");
			Assert.Equal(4, s.Split(new[] { "\\par " }, StringSplitOptions.None).Length - 1);
			Assert.Contains("Ann}\r\n\\par ", s);
			Assert.Contains("Cid}\r\n\\par ", s);
		}
	}
}
