/*
 * Tests user-defined functions in reports. Handlers run from plain fields and inside expressions,
 * and names match regardless of case. Bad calls throw with fixed messages, and each result type
 * writes its own kind of output. The function list keeps names unique and valid. The helpers
 * register a UDF on a list, and Report wraps the body in a paragraph with that list and a variable
 * N of 1234.5.
 */
using System;
using System.IO;
using System.Text;
using EkFunc;
using EkRtfBase;
using EkRtfCons;
using Xunit;

namespace EkRtf.Tests
{
	public class UdfTests
	{
		/// <summary>
		/// Registers a handler with the given name, argument range and result type on the list and
		/// returns it, so tests can rename or remove it later.
		/// </summary>
		static EkUDF Udf(EkUDFList list, string name, ushort min, ushort max, EkUDFResultType rt, EkUDFOnCalculate h)
		{
			EkUDF f = new EkUDF();
			f.FunctionName = name;
			f.ArgMaxCount = max;
			f.ArgMinCount = min;
			f.ResultType = rt;
			f.OnCalculate += h;
			list.Functions.Add(f);
			return f;
		}

		static EkUDF Twice(EkUDFList list)
		{
			// Doubles its single argument's float value, so with N = 1234.5 it yields 2469.
			return Udf(list, "Twice", 1, 1, EkUDFResultType.udfrEkReportVariable, (s, e) =>
				((EkReportVariable)e.UDFResult).AsFloat = ((EkReportVariable)e.Args[0]).AsFloat * 2);
		}

		static EkRtfReport.EkRtf Report(EkUDFList list, string body)
		{
			var r = Rtf.Report(Rtf.Doc(body + "\\par\r\n"));
			r.UDFList = list;
			r.CreateVar("N", 1234.5);
			return r;
		}

		[Fact]
		public void CallsHandlerFromFieldAndExpression()
		{
			EkUDFList list = new EkUDFList();
			object arg = null;
			int argCount = -1;
			Udf(list, "Twice", 1, 1, EkUDFResultType.udfrEkReportVariable, (s, e) =>
			{
				arg = e.Args[0];
				argCount = e.ArgCount;
				((EkReportVariable)e.UDFResult).AsFloat = ((EkReportVariable)e.Args[0]).AsFloat * 2;
			});
			// The two calls differ only in name case; the second adds 1 inside an expression,
			// giving 2469 and 2470.
			var r = Report(list, "[\\\\twice(N)\\\\] [\\\\TWICE(N)+1\\\\]");
			string s = Rtf.Run(r);
			Assert.Contains("2469] [", s);
			Assert.Contains("2470]", s);
			// The handler receives the report's own variable object as its argument.
			Assert.Same(r.VarList["N"], arg);
			Assert.Equal(1, argCount);
			Rtf.Balanced(s);
		}

		/// <summary>
		/// Q names no variable; Pair takes one or two arguments, so zero and three fail; a
		/// memory-stream result cannot feed NUMBER.
		/// </summary>
		[Theory]
		[InlineData("\\\\Pair(Q)\\\\", "Illegal function use: Pair(Q) - report variable Q not found")]
		[InlineData("\\\\Pair()\\\\", "Illegal function use: Pair() - number of arguments is less than minimum required")]
		[InlineData("\\\\Pair(N,N,N)\\\\", "Illegal function use: Pair(N,N,N) - number of arguments is more than maximum allowed")]
		[InlineData("\\\\NUMBER(Memo(),2)\\\\", "Format function NUMBER doesn't conform to it's expression: Memo()")]
		public void RefusesBadCalls(string body, string message)
		{
			EkUDFList list = new EkUDFList();
			Udf(list, "Pair", 1, 2, EkUDFResultType.udfrEkReportVariable, (s, e) => { });
			Udf(list, "Memo", 0, 0, EkUDFResultType.udfrMemoryStream, (s, e) => { });
			var r = Report(list, body);
			Exception ex = Assert.Throws<Exception>(() => Rtf.Run(r));
			Assert.Equal(message, ex.Message);
			// A failed run leaves ExecuteSuccessful false.
			Assert.False(r.ExecuteSuccessful);
		}

		[Fact]
		public void WritesEachResultType()
		{
			EkUDFList list = new EkUDFList();
			int calls = 0;
			Twice(list);
			Udf(list, "Memo", 0, 0, EkUDFResultType.udfrMemoryStream, (s, e) =>
			{
				byte[] b = Encoding.ASCII.GetBytes("{\\b bold}");
				((MemoryStream)e.UDFResult).Write(b, 0, b.Length);
			});
			Udf(list, "Nothing", 0, 1, EkUDFResultType.udfrNil, (s, e) => calls++);
			// An Image result left null writes no picture, but the field's own codes still follow.
			Udf(list, "NoPic", 0, 0, EkUDFResultType.udfrImage, (s, e) => calls++);
			// NUMBER prints 2469 with two decimals and a group separator, Memo's stream bytes are
			// written as RTF, and Nothing writes no text.
			string s = Rtf.Run(Report(list, "[\\\\NUMBER(Twice(N),2)\\\\][\\\\Memo()\\\\][\\\\Nothing(N)\\\\]{\\b [\\\\NoPic()\\b0\\\\]}"));
			Assert.Contains("2,469.00][{\\b bold}][]{\\b [\\b0 ]}\\par", s);
			// The Nil and Image handlers each run once even though neither writes output.
			Assert.Equal(2, calls);
			Rtf.Balanced(s);
		}

		[Fact]
		public void CollectionKeepsNamesUnique()
		{
			EkUDFList list = new EkUDFList();
			EkUDF twice = Twice(list);
			EkUDF half = Udf(list, "Half", 1, 1, EkUDFResultType.udfrEkReportVariable, (s, e) => { });
			EkUDF other = new EkUDF();
			other.FunctionName = "TWICE";
			// The duplicate check ignores case, and the rejected function is not added.
			Exception ex = Assert.Throws<Exception>(() => list.Functions.Add(other));
			Assert.Equal("User defined function with name TWICE already exists", ex.Message);
			Assert.Equal(2, list.Count);
			// The new name is trimmed before the check, and a rejected rename leaves the old name
			// in place.
			ex = Assert.Throws<Exception>(() => half.FunctionName = " twice ");
			Assert.Equal("User defined function with name twice already exists", ex.Message);
			Assert.Equal("Half", half.FunctionName);
			// A name starting with a digit is rejected.
			ex = Assert.Throws<Exception>(() => half.FunctionName = "1a");
			Assert.Equal("Illegal function name 1a", ex.Message);
			// Renaming to a case variant of its own name is allowed.
			twice.FunctionName = "TWICE";
			Assert.Equal("TWICE", twice.FunctionName);

			// Once removed, the function no longer clashes with Half when renamed, and its call is
			// left in the output as written.
			list.Functions.Remove(twice);
			Assert.False(list.Functions.Contains(twice));
			twice.FunctionName = "half";
			Assert.Contains("\\\\Twice(N)\\\\", Rtf.Run(Report(list, "\\\\Twice(N)\\\\")));
		}
	}
}
