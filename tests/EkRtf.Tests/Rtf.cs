/*
 * Helpers shared by the test classes. Head is a short document prologue with font, colour, style
 * and info groups and a paragraph start, and Doc closes it around a body. Report loads such text
 * as a template buffer, Run executes to memory and decodes the bytes, People is the three-row data
 * source, and Balanced checks brace nesting.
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
	/// <summary>
	/// Builds reports from Word-style RTF text and runs them to a string.
	/// </summary>
	public static class Rtf
	{
		public const string Head = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1033{\\fonttbl{\\f0\\froman\\fcharset0 Times New Roman;}{\\f1\\fswiss\\fcharset0 Arial;}}\r\n{\\colortbl ;\\red255\\green0\\blue0;}\r\n{\\stylesheet{\\ql \\f0\\fs24 Normal;}{\\s1\\ql \\b\\f1\\fs32 heading 1;}}\r\n{\\info{\\title Test}}\r\n\\pard\\plain \\f0\\fs24 ";

		public static string Doc(string body)
		{
			return Head + body + "\r\n}";
		}

		public static EkRtfReport.EkRtf Report(string rtf)
		{
			EkRtfReport.EkRtf r = new EkRtfReport.EkRtf(new Container());
			byte[] b = Encoding.ASCII.GetBytes(rtf);
			r.SetTemplateBuffer(b, b.Length);
			return r;
		}

		public static string Run(EkRtfReport.EkRtf r)
		{
			MemoryStream ms = new MemoryStream();
			r.ExecuteStream(ms);
			return Encoding.UTF8.GetString(ms.ToArray());
		}

		public static string Run(string body)
		{
			return Run(Report(Doc(body)));
		}

		public static DataTable People()
		{
			DataTable t = new DataTable("People");
			t.Columns.Add("Name", typeof(string));
			t.Columns.Add("Price", typeof(double));
			t.Columns.Add("Born", typeof(DateTime));
			t.Rows.Add("Ann", 10.5, new DateTime(1990, 5, 17));
			t.Rows.Add("Bob", 20.25, new DateTime(1985, 1, 2));
			t.Rows.Add("Cid", 3, new DateTime(2000, 12, 31));
			return t;
		}

		/// <summary>
		/// Checks that the braces of an RTF text balance, escaped ones aside.
		/// </summary>
		public static void Balanced(string rtf)
		{
			int level = 0;
			for (int i = 0; i < rtf.Length; i++)
			{
				// A backslash skips the next character, so \{, \} and \\ are not counted.
				if (rtf[i] == '\\') { i++; continue; }
				if (rtf[i] == '{') level++;
				// Only the document's final brace, at the end of the trimmed text, may bring the
				// level back to zero; an earlier return to zero means a group closed too soon.
				if (rtf[i] == '}') { level--; Assert.True(level > 0 || i >= rtf.TrimEnd().Length - 1, "group closed early at " + i); }
			}
			Assert.Equal(0, level);
		}
	}
}
