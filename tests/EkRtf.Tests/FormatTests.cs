/*
 * Tests the format functions on top of ExpressionTests.Body. Setup turns a short settings string
 * into report properties and adds the Sales table as F plus two string variables, and Field wraps
 * one formatted field. The theories compare the text, or, for misuse, the message Execute ends
 * with.
 */
using System;
using System.Data;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// The format functions 0 to 10 (pictures and RTF aside) around variables, constants, data
	/// fields and expressions.
	/// </summary>
	public class FormatTests
	{
		static DataTable Sales()
		{
			DataTable t = new DataTable("Sales");
			t.Columns.Add("Price", typeof(double));
			t.Columns.Add("Paid", typeof(bool));
			t.Columns.Add("Site", typeof(string));
			t.Columns.Add("Day", typeof(DateTime));
			// Site holds an address, optionally followed by '|' and the text to show.
			t.Rows.Add(1234.5, true, "http://a.org|A", new DateTime(2026, 1, 2));
			t.Rows.Add(0.0, false, "http://b.org", new DateTime(2026, 2, 3));
			return t;
		}

		/// <summary>
		/// Applies settings written "name=value;..." (cs CurrencyString, cf CurrencyFormat, ncf
		/// NegCurrFormat, cd CurrencyDecimals, rs DecimalRSeparator, rt DecimalRTerminator, tv
		/// TrueValue, fv FalseValue, zero eoNumericFormatClearZero) and adds the source Sales
		/// under the alias F and the variables Pat and L.
		/// </summary>
		static Action<EkRtfReport.EkRtf> Setup(string settings)
		{
			return r =>
			{
				foreach (string o in settings.Split(';'))
				{
					// Takes everything after the first '=', so a value may itself contain '='.
					// "zero" has no '=', so IndexOf gives -1 and v is the whole item, unused. An
					// empty settings string yields one empty item that matches nothing. rs and rt
					// use only the value's first character.
					string v = o.Substring(o.IndexOf('=') + 1);
					if (o.StartsWith("cs=")) r.CurrencyString = v;
					if (o.StartsWith("cf=")) r.CurrencyFormat = byte.Parse(v);
					if (o.StartsWith("ncf=")) r.NegCurrFormat = byte.Parse(v);
					if (o.StartsWith("cd=")) r.CurrencyDecimals = byte.Parse(v);
					if (o.StartsWith("rs=")) r.DecimalRSeparator = v[0];
					if (o.StartsWith("rt=")) r.DecimalRTerminator = v[0];
					if (o.StartsWith("tv=")) r.TrueValue = v;
					if (o.StartsWith("fv=")) r.FalseValue = v;
					if (o == "zero") r.eoNumericFormatClearZero = true;
				}
				r.ReportData.Add("F", Sales());
				r.CreateVar("Pat", "yyyy/MM/dd");
				r.CreateVar("L", "http://x.org|Site");
			};
		}

		static string Field(string field, string settings)
		{
			return ExpressionTests.Body("\\\\" + field + "\\\\", Setup(settings));
		}

		[Fact]
		public void FormatsAnInvoice()
		{
			string s = ExpressionTests.Body("\\\\scan(F)\\\\\\\\DATETIME(F.Day,\"dd.MM\")\\\\ \\\\NUMBER(F.Price,10:2)\\\\ \\\\BOOLEAN(F.Paid)\\\\;\\\\endscan\\\\" +
				"\\\\CURRENCY(N*1000/8)\\\\", Setup("cs=EUR;cf=3;tv=yes;fv=no"));
			Assert.Equal("02.01 1,234.50 yes;03.02 0.00 no;875.00 EUR", s);
		}

		/// <summary>
		/// In p:d, GENERAL(N/3,6:2) keeps six significant digits (2.33333), and EXPONENT(7000,5:2)
		/// gives five digits and a two-digit exponent. NUMBER and CURRENCY insert thousands
		/// separators and use d decimals. ncf picks the negative layout and cd the currency
		/// decimals. RFIXED and RNUMBER print '-' in place of the decimal point and '=' in place of
		/// a zero fraction (1.75 gives "1-75", 7 gives "7="). With "zero", a zero value prints
		/// nothing. LINK splits at '|' into target and shown text; without '|' the target is shown.
		/// </summary>
		[Theory]
		[InlineData("GENERAL(N/3,6:2)", "", "2.33333")]
		[InlineData("GENERAL(0.0125,4:0)", "", "0.0125")]
		[InlineData("EXPONENT(N*1000,5:2)", "", "7.0000E+03")]
		[InlineData("NUMBER(1234567.891,12:1)", "", "1,234,567.9")]
		[InlineData("NUMBER(F.Price,8:3)", "", "1,234.500")]
		[InlineData("NUMBER(N,8:2)", "", "7.00")]
		[InlineData("NUMBER(N*1000/8,10:2)", "", "875.00")]
		[InlineData("NUMBER(Z,8:2)", "", "0.00")]
		[InlineData("CURRENCY(N*1000)", "cs=$", "$7,000.00")]
		[InlineData("CURRENCY(N)", "cs=EUR;cf=3;cd=0", "7 EUR")]
		[InlineData("CURRENCY(-N,8:1)", "cs=$;ncf=1", "-$7.0")]
		[InlineData("CURRENCY(-N)", "cs=EUR;ncf=8", "-7.00 EUR")]
		[InlineData("CURRENCY(F.Price)", "cs=EUR;cf=3", "1,234.50 EUR")]
		[InlineData("RFIXED(N/4,8:2)", "", "1-75")]
		[InlineData("RFIXED(N,8:2)", "", "7=")]
		[InlineData("RNUMBER(F.Price,10:2)", "", "1,234-50")]
		[InlineData("RFIXED(N/4,8:2)", "rs=,;rt=-", "1,75")]
		[InlineData("RNUMBER(1234,10:2)", "rs=/;rt=*", "1,234*")]
		[InlineData("NUMBER(N-N,8:2)", "zero", "")]
		[InlineData("CURRENCY(Z)", "zero;cs=$", "")]
		[InlineData("RFIXED(0,8:2)", "zero", "")]
		[InlineData("NUMBER(F.Price,8:2)", "zero", "1,234.50")]
		[InlineData("DATETIME(D,\"yyyy-MM-dd\")", "", "2026-03-07")]
		[InlineData("DATETIME(D+1,\\ldblquote dd.MM.yyyy\\rdblquote )", "", "08.03.2026")]
		[InlineData("DATETIME(D,Pat)", "", "2026/03/07")]
		[InlineData("DATETIME(F.Day,'yyyy MM')", "", "2026 01")]
		[InlineData("DATETIME(\\{2026-12-14\\},\"MM/yy\")", "", "12/26")]
		[InlineData("BOOLEAN(B)", "tv=Yes;fv=No", "Yes")]
		[InlineData("BOOLEAN(N<M)", "tv=Yes;fv=No", "No")]
		[InlineData("BOOLEAN(F.Paid)", "tv=Yes;fv=No", "Yes")]
		[InlineData("BOOLEAN(TRUE)", "tv=Yes;fv=No", "Yes")]
		[InlineData("LINK(L)", "", "{\\field{\\*\\fldinst {HYPERLINK \"http://x.org\" }}{\\fldrslt Site}}")]
		[InlineData("LINK(F.Site)", "", "{\\field{\\*\\fldinst {HYPERLINK \"http://a.org\" }}{\\fldrslt A}}")]
		[InlineData("LINK(S+\"|x\")", "", "{\\field{\\*\\fldinst {HYPERLINK \"abc\" }}{\\fldrslt x}}")]
		[InlineData("LINK(\"http://c.org\")", "", "{\\field{\\*\\fldinst {HYPERLINK \"http://c.org\" }}{\\fldrslt http://c.org}}")]
		public void FormatsValues(string field, string settings, string expected)
		{
			Assert.Equal(expected, Field(field, settings));
		}

		[Fact]
		public void LinkOnADataFieldKeepsTheRestOfTheReport()
		{
			// Each row still ends in '|' after its LINK, and a false if drops the block with its
			// LINK, leaving only the text after endif.
			Assert.Equal("{\\field{\\*\\fldinst {HYPERLINK \"http://a.org\" }}{\\fldrslt A}} 1,234.50|" +
				"{\\field{\\*\\fldinst {HYPERLINK \"http://b.org\" }}{\\fldrslt http://b.org}} 0.00|",
				ExpressionTests.Body("\\\\scan(F)\\\\\\\\LINK(F.Site)\\\\ \\\\NUMBER(F.Price,8:2)\\\\|\\\\endscan\\\\", Setup("")));
			Assert.Equal("| after", ExpressionTests.Body("\\\\if(N<M)\\\\[\\\\LINK(L+\"\")\\\\]\\\\endif\\\\| after", Setup("")));
		}

		[Fact]
		public void ReadsNumbersWithTheReportsSeparators()
		{
			// DecimalSeparator ',' and ThousandSeparator '.' change how NUMBER prints, both for a
			// variable and for a data field, and how VAL reads "3,25". RFIXED keeps its own '-'
			// and adds no thousands.
			Assert.Equal("1.234,50 1.234,50 1234-50 6.5", ExpressionTests.Body("\\\\NUMBER(V,2)\\\\ \\\\NUMBER(F.Price,2)\\\\ \\\\RFIXED(V,2)\\\\ \\\\VAL(\"3,25\")*2\\\\",
				r => { Setup("")(r); r.DecimalSeparator = ","; r.ThousandSeparator = "."; r.CreateVar("V", 1234.5); }));
		}

		/// <summary>
		/// A format function accepts only an expression that yields a value and may not sit inside
		/// another expression. NUMBER takes at most two arguments and LINK one, and the second
		/// argument must be a number or p:d, so "x" is refused.
		/// </summary>
		[Theory]
		[InlineData("NUMBER(SET(N,1))", "Format function NUMBER doesn't conform to it's expression: SET(N,1)")]
		[InlineData("BOOLEAN(NEXT(A))", "Format function BOOLEAN doesn't conform to it's expression: NEXT(A)")]
		[InlineData("UPPER(NUMBER(S,8:2))", "Illegal function use: expression S has format function NUMBER, which is not allowed within another expression")]
		[InlineData("NUMBER(N,1,2)", "Illegal format function use: NUMBER(N,1,2) - number of arguments is more than maximum allowed")]
		[InlineData("LINK(L,1)", "Illegal format function use: LINK(L,1) - number of arguments is more than maximum allowed")]
		[InlineData("NUMBER(N,x)", "Illegal use of format function N - cannot understand argument x")]
		public void FormatsThatDoNotFitAreRefused(string field, string message)
		{
			Assert.Equal(message, ExpressionTests.Body("\\\\" + field + "\\\\", Setup(""), true));
		}
	}
}
