/*
 * Declares the lookup tables of the report language: the format functions with their argument
 * limits, float formats and accepted result types; the built-in functions with negative ids,
 * minimum and maximum argument counts and result type; the operator symbols and operator names
 * mapped to those same ids; and the grid of which block command may follow which block kind. The
 * tables are instance fields, so each EkFormats or EkRules object builds its own arrays.
 */
using System;

namespace EkRtfCons
{
	/// <summary>
	/// The format functions, indexed by their number.
	/// </summary>
	public class EkFormats
	{
		static readonly EkUDFResultType[] VarOnly = { EkUDFResultType.udfrEkReportVariable };

		/// <summary>
		/// After name and number come the minimum and maximum argument count (LINK(L,1) is refused
		/// for having more than one). The boolean is true only on GENERAL, EXPONENT, NUMBER,
		/// CURRENCY, RFIXED and RNUMBER. Then come the float format and the accepted result types.
		/// The unnamed entry 0 also accepts udfrNil, so a bare field such as NEXT(A) is allowed.
		/// The named entries list only udfrEkReportVariable (plus image or stream), so
		/// NUMBER(SET(N,1)) is refused.
		/// </summary>
		public EkBaseFormat[] EkBaseFormatsArr = new EkBaseFormat[] {
			new EkBaseFormat("", 0, 1, 1, false, EkFloatFormat.ffGeneral, EkUDFResultType.udfrNil, EkUDFResultType.udfrEkReportVariable, EkUDFResultType.udfrImage, EkUDFResultType.udfrMemoryStream),
			new EkBaseFormat("GENERAL", 1, 1, 2, true, EkFloatFormat.ffGeneral, VarOnly),
			new EkBaseFormat("EXPONENT", 2, 1, 2, true, EkFloatFormat.ffExponent, VarOnly),
			new EkBaseFormat("NUMBER", 3, 1, 2, true, EkFloatFormat.ffNumber, VarOnly),
			new EkBaseFormat("CURRENCY", 4, 1, 2, true, EkFloatFormat.ffCurrency, VarOnly),
			new EkBaseFormat("IMAGE", 5, 1, 2, false, EkFloatFormat.ffGeneral, EkUDFResultType.udfrEkReportVariable, EkUDFResultType.udfrImage),
			new EkBaseFormat("LINK", 6, 1, 1, false, EkFloatFormat.ffGeneral, VarOnly),
			new EkBaseFormat("RFIXED", 7, 1, 2, true, EkFloatFormat.ffFixed, VarOnly),
			new EkBaseFormat("RNUMBER", 8, 1, 2, true, EkFloatFormat.ffNumber, VarOnly),
			new EkBaseFormat("DATETIME", 9, 1, 2, false, EkFloatFormat.ffGeneral, VarOnly),
			new EkBaseFormat("BOOLEAN", 10, 1, 1, false, EkFloatFormat.ffGeneral, VarOnly),
			new EkBaseFormat("RTF", 11, 1, 1, false, EkFloatFormat.ffGeneral, EkUDFResultType.udfrEkReportVariable, EkUDFResultType.udfrMemoryStream)
		};
	}

	/// <summary>
	/// The built-in functions (id -n in slot n-1), the operators of the expression language and
	/// the block commands allowed inside each kind of block.
	/// </summary>
	public class EkRules
	{
		const EkUDFResultType V = EkUDFResultType.udfrEkReportVariable;
		const EkUDFResultType N = EkUDFResultType.udfrNil;

		/// <summary>
		/// Each entry gives name, id, minimum and maximum argument count, and result type. The N
		/// entries (SUM, SET, NEXT and the other navigation and assignment functions) yield
		/// udfrNil. The unnamed -22 entry holds its slot so that id -n stays at index n-1; removing
		/// or reordering any entry breaks that lookup. VAR accepts up to 255 arguments, while NOW,
		/// TODAY and TIME accept none (NOW(1) is refused).
		/// </summary>
		public EKBaseFunctionIDs[] EkBaseFunctionsArr = new EKBaseFunctionIDs[] {
			new EKBaseFunctionIDs("SUM", -1, 2, 3, N),
			new EKBaseFunctionIDs("CTN", -2, 2, 3, N),
			new EKBaseFunctionIDs("CTS", -3, 2, 3, N),
			new EKBaseFunctionIDs("VAR", -4, 1, 255, N),
			new EKBaseFunctionIDs("AND", -5, 2, 2, V),
			new EKBaseFunctionIDs("OR", -6, 2, 2, V),
			new EKBaseFunctionIDs("LE", -7, 2, 2, V),
			new EKBaseFunctionIDs("GE", -8, 2, 2, V),
			new EKBaseFunctionIDs("NE", -9, 2, 2, V),
			new EKBaseFunctionIDs("NEG", -10, 1, 1, V),
			new EKBaseFunctionIDs("PLUS", -11, 1, 1, V),
			new EKBaseFunctionIDs("NOT", -12, 1, 1, V),
			new EKBaseFunctionIDs("MUL", -13, 2, 2, V),
			new EKBaseFunctionIDs("DIV", -14, 2, 2, V),
			new EKBaseFunctionIDs("MOD", -15, 2, 2, V),
			new EKBaseFunctionIDs("ADD", -16, 2, 2, V),
			new EKBaseFunctionIDs("SUB", -17, 2, 2, V),
			new EKBaseFunctionIDs("GT", -18, 2, 2, V),
			new EKBaseFunctionIDs("LT", -19, 2, 2, V),
			new EKBaseFunctionIDs("IF", -20, 1, 1, V),
			new EKBaseFunctionIDs("WHILE", -21, 1, 1, V),
			new EKBaseFunctionIDs("", -22, 1, 1, V),
			new EKBaseFunctionIDs("EQ", -23, 2, 2, V),
			new EKBaseFunctionIDs("SET", -24, 2, 2, N),
			new EKBaseFunctionIDs("TRIM", -25, 1, 1, V),
			new EKBaseFunctionIDs("MID", -26, 2, 3, V),
			new EKBaseFunctionIDs("COPY", -27, 2, 3, V),
			new EKBaseFunctionIDs("SUBSTR", -28, 2, 3, V),
			new EKBaseFunctionIDs("UPPER", -29, 1, 1, V),
			new EKBaseFunctionIDs("LOWER", -30, 1, 1, V),
			new EKBaseFunctionIDs("STR", -31, 1, 3, V),
			new EKBaseFunctionIDs("VAL", -32, 1, 1, V),
			new EKBaseFunctionIDs("EOF", -33, 1, 1, V),
			new EKBaseFunctionIDs("BOF", -34, 1, 1, V),
			new EKBaseFunctionIDs("NEXT", -35, 1, 1, N),
			new EKBaseFunctionIDs("PRIOR", -36, 1, 1, N),
			new EKBaseFunctionIDs("FIRST", -37, 1, 1, N),
			new EKBaseFunctionIDs("LAST", -38, 1, 1, N),
			new EKBaseFunctionIDs("INT", -39, 1, 1, V),
			new EKBaseFunctionIDs("FRAC", -40, 1, 1, V),
			new EKBaseFunctionIDs("ROUND", -41, 1, 2, V),
			new EKBaseFunctionIDs("NOW", -42, 0, 0, V),
			new EKBaseFunctionIDs("TODAY", -43, 0, 0, V),
			new EKBaseFunctionIDs("TIME", -44, 0, 0, V),
			new EKBaseFunctionIDs("DATETOSTR", -45, 1, 1, V),
			new EKBaseFunctionIDs("DATETIMETOSTR", -46, 1, 1, V),
			new EKBaseFunctionIDs("TIMETOSTR", -47, 1, 1, V),
			new EKBaseFunctionIDs("STRTODATE", -48, 1, 1, V),
			new EKBaseFunctionIDs("STRTODATETIME", -49, 1, 1, V),
			new EKBaseFunctionIDs("STRTOTIME", -50, 1, 1, V),
			new EKBaseFunctionIDs("YEAR", -51, 1, 1, V),
			new EKBaseFunctionIDs("MONTH", -52, 1, 1, V),
			new EKBaseFunctionIDs("DAY", -53, 1, 1, V),
			new EKBaseFunctionIDs("SYEAR", -54, 1, 1, V),
			new EKBaseFunctionIDs("SMONTH", -55, 1, 1, V),
			new EKBaseFunctionIDs("SDAY", -56, 1, 1, V),
			new EKBaseFunctionIDs("DTOS", -57, 1, 1, V),
			new EKBaseFunctionIDs("STOD", -58, 1, 1, V),
			new EKBaseFunctionIDs("FLOATFORMAT", -59, 2, 2, V),
			new EKBaseFunctionIDs("POWER", -60, 2, 2, V),
			new EKBaseFunctionIDs("INTPOWER", -61, 2, 2, V),
			new EKBaseFunctionIDs("IIF", -62, 3, 3, V),
			new EKBaseFunctionIDs("ELSIF", -63, 1, 1, V),
			new EKBaseFunctionIDs("POS", -64, 2, 2, V),
			new EKBaseFunctionIDs("ASSIGN", -65, 2, 2, N),
			new EKBaseFunctionIDs("IIFCONDITION", -66, 1, 1, V),
			new EKBaseFunctionIDs("IIFTRUE", -67, 1, 1, N),
			new EKBaseFunctionIDs("IIFFALSE", -68, 1, 1, N)
		};

		/// <summary>
		/// Several symbols share an id: "&gt;=" and "=&gt;" both give -8, and "&lt;&gt;" and "!="
		/// both give -9. "u-" and "u+" are the unary forms, kept apart from binary "-" and "+", so
		/// N*-M is 7 times NEG(2), giving -14. "=" is the comparison -23, and ":=" is assignment
		/// -65.
		/// </summary>
		public EkIdentMapEntry[] EkMathIDs = new EkIdentMapEntry[] {
			new EkIdentMapEntry("&&", -5), new EkIdentMapEntry("||", -6),
			new EkIdentMapEntry("<=", -7), new EkIdentMapEntry(">=", -8), new EkIdentMapEntry("=>", -8),
			new EkIdentMapEntry("<>", -9), new EkIdentMapEntry("!=", -9),
			new EkIdentMapEntry("u-", -10), new EkIdentMapEntry("u+", -11), new EkIdentMapEntry("!", -12),
			new EkIdentMapEntry("*", -13), new EkIdentMapEntry("/", -14), new EkIdentMapEntry("%", -15),
			new EkIdentMapEntry("+", -16), new EkIdentMapEntry("-", -17),
			new EkIdentMapEntry(">", -18), new EkIdentMapEntry("<", -19),
			new EkIdentMapEntry("=", -23), new EkIdentMapEntry(":=", -65)
		};

		/// <summary>
		/// The named forms share the operator ids, but the tests show they take operands in
		/// reverse: SUB(1,N) gives 6 and ADD("a","b") gives "ba".
		/// </summary>
		public EkIdentMapEntry[] EkSysIDs = new EkIdentMapEntry[] {
			new EkIdentMapEntry("AND", -5), new EkIdentMapEntry("OR", -6), new EkIdentMapEntry("LE", -7),
			new EkIdentMapEntry("GE", -8), new EkIdentMapEntry("NE", -9), new EkIdentMapEntry("NEG", -10),
			new EkIdentMapEntry("PLUS", -11), new EkIdentMapEntry("NOT", -12), new EkIdentMapEntry("MUL", -13),
			new EkIdentMapEntry("DIV", -14), new EkIdentMapEntry("MOD", -15), new EkIdentMapEntry("ADD", -16),
			new EkIdentMapEntry("SUB", -17), new EkIdentMapEntry("GT", -18), new EkIdentMapEntry("LT", -19),
			new EkIdentMapEntry("EQ", -23), new EkIdentMapEntry("ASSIGN", -65)
		};

		/// <summary>
		/// [block kind, command]: kinds 0 scan, 1 after scanentry, 2 after scanfooter, 4 if, 5 else,
		/// 7 elsif; commands 1 scanentry, 2 scanfooter, 3 endscan, 5 else, 6 endif, 7 elsif.
		/// </summary>
		public bool[,] EkBaseLangControl = new bool[8, 8] {
			//        -      entry  footer endscan -      else   endif  elsif
			/* 0 */ { false, true,  true,  true,  false, false, false, false },
			/* 1 */ { false, false, true,  true,  false, false, false, false },
			/* 2 */ { false, false, false, true,  false, false, false, false },
			/* 3 */ { false, false, false, false, false, false, false, false },
			/* 4 */ { false, false, false, false, false, true,  true,  true  },
			/* 5 */ { false, false, false, false, false, false, true,  false },
			/* 6 */ { false, false, false, false, false, false, false, false },
			/* 7 */ { false, false, false, false, false, true,  true,  true  }
		};
	}
}
