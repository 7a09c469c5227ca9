/*
 * Drives template fields through EkRtf and compares the text produced. Body wraps a body in a
 * fixed document and sets the invariant culture so number and date text is predictable. It then
 * defines a fixed set of variables and the People source. Then it either runs to a stream and cuts
 * out the text between the paragraph start and a '#' marker, or runs to a file and returns the
 * error message. Field wraps one expression in the field delimiters, and FormatTests reuses Body
 * through its setup hook.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// Expressions, constants, operands and built-in functions in template fields.
	/// </summary>
	public class ExpressionTests
	{
		/// <summary>
		/// Runs body under the invariant culture with the variables N=7, M=2, Z=0, S="abc",
		/// T="  Hi There ", B=true, D=2026-03-07, "My Var"=4 and the data source A (People), and
		/// returns the document text with the \lang codes taken out.
		/// </summary>
		internal static string Body(string body, Action<EkRtfReport.EkRtf> setup = null, bool file = false)
		{
			// The culture is swapped for this thread and restored in finally, so '.' decimals and
			// MM/dd/yyyy dates in the expectations hold on any machine.
			CultureInfo old = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				// The '#' marker lets the end of the result be found even when the body yields
				// nothing or ends in spaces.
				EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc(body + "#\\par\r\n"));
				// Setup runs before the fixed variables are created; the FormatTests setup adds F,
				// Pat, L and V, which don't clash with them.
				if (setup != null) setup(r);
				r.CreateVar("N", 7.0);
				r.CreateVar("M", 2.0);
				r.CreateVar("Z", 0.0);
				r.CreateVar("S", "abc");
				r.CreateVar("T", "  Hi There ");
				r.CreateVar("B", true);
				r.CreateVar("D", new DateTime(2026, 3, 7), true);
				r.CreateVar("My Var", 4.0);
				r.ReportData.Add("A", Rtf.People());
				if (file)
				{
					// Execute to a file: the error must end it with the message in LastErrMsg.
					r.OutFile = Path.GetTempFileName();
					// ThrowsAny accepts any exception type; the temp output is deleted and the
					// message becomes the test's result.
					Exception e = Assert.ThrowsAny<Exception>(() => r.Execute());
					Assert.False(r.ExecuteSuccessful);
					Assert.Equal(e.Message, r.LastErrMsg);
					File.Delete(r.OutFile);
					return r.LastErrMsg;
				}
				string s = Rtf.Run(r);
				Rtf.Balanced(s);
				const string start = "\\pard\\plain \\f0\\fs24 ";
				// Cuts through the first paragraph start, which ends Head, and from the last '#'
				// on, so a '#' produced by the field itself survives.
				s = s.Substring(s.IndexOf(start) + start.Length);
				s = s.Substring(0, s.LastIndexOf('#'));
				// Drops each \langNNNN with its delimiting space, the code written before every
				// filled field, leaving the values alone.
				return Regex.Replace(s, @"\\lang\d+ ", "");
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = old;
			}
		}

		static string Field(string field, Action<EkRtfReport.EkRtf> setup = null)
		{
			return Body("\\\\" + field + "\\\\", setup);
		}

		[Fact]
		public void FillsExpressionsFunctionsAndFieldsInAScan()
		{
			// One line per row: Price*2 gives 21, 40.5 and 6. IIF picks the curly-quoted "big"
			// when Price is over 10. After endscan, N+M gives 9.
			string s = Body("\\\\scan(A)\\\\\\\\UPPER(A.Name)\\\\ \\\\A.Price*2\\\\ \\\\IIF(A.Price>10,\\ldblquote big\\rdblquote ,\"small\")\\\\;\\\\endscan\\\\\\\\N+M\\\\");
			Assert.Equal("ANN 21 big;BOB 40.5 big;CID 6 small;9", s);
		}

		/// <summary>
		/// Worked cases: N+M*3 is 7+6 = 13. N-M-1 and N/M/7 group to the left (7/2/7 = 0.5). %
		/// keeps the dividend's sign (-7%2 = -1). B||B&amp;&amp;!B gives False, so &amp;&amp; does
		/// not bind tighter than || here: (B||B)&amp;&amp;!B is true&amp;&amp;false. D+1 adds a
		/// day. "+" on strings concatenates.
		/// </summary>
		[Theory]
		[InlineData("N+M*3", "13")]
		[InlineData("(N+M)*3", "27")]
		[InlineData("N-M-1", "4")]
		[InlineData("N/M/7", "0.5")]
		[InlineData("N%M", "1")]
		[InlineData("-N%M", "-1")]
		[InlineData("+N-M", "5")]
		[InlineData("N*-M", "-14")]
		[InlineData("N-(-M)", "9")]
		[InlineData("-(N+M)", "-9")]
		[InlineData("N>M=B", "True")]
		[InlineData("B||B&&!B", "False")]
		[InlineData("!(N>M)||N=7", "True")]
		[InlineData("N<>M&&N!=M", "True")]
		[InlineData("N<>7", "False")]
		[InlineData("N<M", "False")]
		[InlineData("N<=7", "True")]
		[InlineData("N>=8", "False")]
		[InlineData("S<\"abd\"", "True")]
		[InlineData("S=\"abc\"", "True")]
		[InlineData("D+1>D", "True")]
		[InlineData("D+1", "03/08/2026")]
		[InlineData("D-1", "03/06/2026")]
		[InlineData("\"x\"+S", "xabc")]
		[InlineData("TRUE=B", "True")]
		[InlineData("FALSE||B", "True")]
		[InlineData("SUB(1,N)", "6")]
		[InlineData("ADD(\"a\",\"b\")", "ba")]
		public void OperatorsFollowTheirPriorities(string field, string expected)
		{
			Assert.Equal(expected, Field(field));
		}

		/// <summary>
		/// Strings may be delimited by straight double or single quotes or by curly quotes in any
		/// RTF spelling, and a braced date literal is written with escaped braces. A:Price and
		/// A.(1) both name the Price column, since index 1 counts from 0: 10.5*2 = 21. The dot form
		/// still works with eoDotAsColon. "My Var" resolves as one name, yet "N &gt;3" is not taken
		/// as a field and is copied back.
		/// </summary>
		[Theory]
		[InlineData("\\ldblquote x\\rdblquote +S", false, "xabc")]
		[InlineData("\\'93x\\'94+S", false, "xabc")]
		[InlineData("\\u8220?x\\u8221?+S", false, "xabc")]
		[InlineData("'x'+S", false, "xabc")]
		[InlineData("\"it's\"+S", false, "it'sabc")]
		[InlineData("12.5*2", false, "25")]
		[InlineData("\\{2026-12-14\\}", false, "12/14/2026")]
		[InlineData("YEAR(\\{2026-12-14\\})+1", false, "2027")]
		[InlineData("A.Name+\"!\"", false, "Ann!")]
		[InlineData("A:Price*2", false, "21")]
		[InlineData("A.(1)*2", false, "21")]
		[InlineData("A.Name+\"!\"", true, "Ann!")]
		[InlineData("A.Name", true, "Ann")]
		[InlineData("My Var*2", false, "8")]
		[InlineData("N >3", false, "\\\\N >3\\\\")]
		public void ConstantsAndOperands(string field, bool dotAsColon, string expected)
		{
			Assert.Equal(expected, Field(field, r => r.eoDotAsColon = dotAsColon));
		}

		/// <summary>
		/// MID treats a start below 1 as 1 and a start past the end as empty, and POS counts from
		/// 1. STR pads to the width given. ROUND takes halves away from zero (2.5 to 3, -2.345 to
		/// -2.35), and INT truncates. YEAR, MONTH and DAY add as numbers (2026+3+7) while SYEAR,
		/// SMONTH and SDAY join as text. IIF evaluates only the branch chosen, so N/Z in the other
		/// branch raises nothing.
		/// </summary>
		[Theory]
		[InlineData("TRIM(T)", "Hi There")]
		[InlineData("MID(S,2)", "bc")]
		[InlineData("MID(S,2,1)", "b")]
		[InlineData("COPY(S,1,2)", "ab")]
		[InlineData("SUBSTR(S,3)", "c")]
		[InlineData("MID(S,5)", "")]
		[InlineData("MID(S,0,2)", "ab")]
		[InlineData("UPPER(S)+LOWER(\"AbC\")", "ABCabc")]
		[InlineData("POS(\"c\",S)", "3")]
		[InlineData("STR(N/4)", "1.75")]
		[InlineData("STR(N,4)", "   7")]
		[InlineData("STR(N/3,7,2)", "   2.33")]
		[InlineData("STR(N/3,0,2)", "2.33")]
		[InlineData("VAL(\"3.25\")*2", "6.5")]
		[InlineData("INT(-7.9)", "-7")]
		[InlineData("FRAC(2.75)", "0.75")]
		[InlineData("ROUND(2.5)", "3")]
		[InlineData("ROUND(-2.345,2)", "-2.35")]
		[InlineData("ROUND(21500000.126,2)", "21500000.13")]
		[InlineData("ROUND(0.26,1)", "0.3")]
		[InlineData("POWER(4,0.5)+INTPOWER(2,10)", "1026")]
		[InlineData("FLOATFORMAT(\"0.00\",N)", "7.00")]
		[InlineData("FLOATFORMAT(\"0,.00\",1234.5)", "1,234.50")]
		[InlineData("YEAR(D)+MONTH(D)+DAY(D)", "2036")]
		[InlineData("SYEAR(D)+SMONTH(D)+SDAY(D)", "20260307")]
		[InlineData("DTOS(D)", "20260307")]
		[InlineData("STOD(\"20260307\")=D", "True")]
		[InlineData("DATETOSTR(D)", "03/07/2026")]
		[InlineData("DATETIMETOSTR(D+0.5)", "03/07/2026 12:00:00")]
		[InlineData("TIMETOSTR(D+0.5)", "12:00:00")]
		[InlineData("STRTODATE(\"2026-03-07\")=D", "True")]
		[InlineData("STRTODATETIME(\"2026-03-07 10:11:12\")", "03/07/2026 10:11:12")]
		[InlineData("STRTOTIME(\"10:11:12\")", "12/30/1899 10:11:12")]
		[InlineData("YEAR(TODAY())=YEAR(NOW())", "True")]
		[InlineData("YEAR(TIME())", "1899")]
		[InlineData("IIF(N>M,\"y\",\"n\")", "y")]
		[InlineData("IIF(N<M,N/Z,N/M)", "3.5")]
		[InlineData("IIF(B,IIF(!B,N/Z,\"in\"),N/Z)", "in")]
		[InlineData("IIF(!B,N/Z,A.Name)", "Ann")]
		[InlineData("EOF(A)", "False")]
		[InlineData("BOF(A)", "True")]
		[InlineData("FOO(S)", "\\\\FOO(S)\\\\")]
		public void BuiltInFunctions(string field, string expected)
		{
			Assert.Equal(expected, Field(field));
		}

		[Fact]
		public void NavigationAndAssignmentFunctionsChangeState()
		{
			// NEXT, LAST, PRIOR and FIRST move A's cursor and print nothing. Right after LAST, EOF
			// is still False; one more NEXT reaches EOF, and A.Name then prints empty.
			Assert.Equal("Ann Bob Cid False Bob Ann True True  |",
				Body("\\\\A.Name\\\\ \\\\NEXT(A)\\\\\\\\A.Name\\\\ \\\\LAST(A)\\\\\\\\A.Name\\\\ \\\\EOF(A)\\\\ \\\\PRIOR(A)\\\\\\\\A.Name\\\\ " +
					"\\\\FIRST(A)\\\\\\\\A.Name\\\\ \\\\BOF(A)\\\\ \\\\LAST(A)\\\\\\\\NEXT(A)\\\\\\\\EOF(A)\\\\ \\\\A.Name\\\\|"));
			// X:=N+1 makes 8, and SET(N,X*2) makes N 16. ASSIGN("q",S) stores "q" in S, value
			// first and target second. Over the scan, SUM totals 10.5+20.25+3 = 33.75. CTN counts
			// the two non-zero values of Price-3 (7.5, 17.25, 0), and CTS counts the three
			// non-empty names.
			Assert.Equal("8 16 q 33.75 2 3",
				Body("\\\\VAR(X)\\\\\\\\X:=N+1\\\\\\\\SET(N,X*2)\\\\\\\\ASSIGN(\"q\",S)\\\\\\\\X\\\\ \\\\N\\\\ \\\\S\\\\ " +
					"\\\\scan(A)\\\\\\\\SUM(A.Price,Tot)\\\\\\\\CTN(A.Price-3,C)\\\\\\\\CTS(A.Name,K)\\\\\\\\endscan\\\\\\\\Tot\\\\ \\\\C\\\\ \\\\K\\\\"));
		}

		/// <summary>
		/// Each bad field ends Execute with a message naming the operation or function and echoing
		/// the expression. Unlike a bare unknown field, which is copied back, an unknown variable
		/// or function inside an expression is an error.
		/// </summary>
		[Theory]
		[InlineData("N/Z", "Division by zero. Operation \"/\", expression N/Z")]
		[InlineData("N%Z", "Division by zero. Operation \"%\", expression N%Z")]
		[InlineData("N+S", "Operator/operand type mismatch. Operation \"+\", expression N+S")]
		[InlineData("B&&N", "Operator/operand type mismatch. Operation \"&&\", expression B&&N")]
		[InlineData("UPPER(N)", "Operand of string type expected. Function \"UPPER\", expression UPPER(N)")]
		[InlineData("IIF(S,1,2)", "First operand of boolean type expected in function \"IIF\", expression IIF(S,1,2)")]
		[InlineData("(N+M", "Cannot process an expression: (N+M \")\" expected")]
		[InlineData("N+M)", "Cannot process an expression: N+M) - number of \")\" is more than number of \"(\" brackets")]
		[InlineData("N==M", "Cannot process an expression: N==M error after N \"=\" not expected")]
		[InlineData("N>", "Unexpected end of expression: N>")]
		[InlineData("UPPER()", "Illegal function use: UPPER() - number of arguments is less than minimum required")]
		[InlineData("MID(S,1,2,3)", "Illegal function use: MID(S,1,2,3) - number of arguments is more than maximum allowed")]
		[InlineData("NOW(1)", "Illegal function use: NOW(1) - number of arguments is more than maximum allowed")]
		[InlineData("N+FOO(S)", "Function not found: FOO(S)")]
		[InlineData("Q+1", "Illegal function use: Q+1 - report variable Q not found")]
		[InlineData("1:=N", "Illegal expression: 1:=N - variable identifier expected as a left argument of operation \":=\"")]
		[InlineData("EOF(Q)", "Illegal function use: EOF(Q) - dataset alias not found: Q")]
		[InlineData("SUM(N,5)", "Illegal function use: SUM(N,5) - SUM CTN CTS functions may be used only with second argument as a variable")]
		public void ExpressionErrorsEndExecute(string field, string message)
		{
			Assert.Equal(message, Body("\\\\" + field + "\\\\", null, true));
		}
	}
}
