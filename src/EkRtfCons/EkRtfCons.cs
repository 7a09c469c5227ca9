using System;
using System.Collections;

namespace EkRtfCons
{
	public enum EkDataType { ekdtUnknown, ekdtString, ekdtNumber, ekdtBoolean, ekdtDateTime }

	public enum EkUDFResultType { udfrNil, udfrEkReportVariable, udfrImage, udfrMemoryStream }

	public enum EkFloatFormat { ffGeneral, ffExponent, ffFixed, ffNumber, ffCurrency }

	public enum EkImageBorderType { brNone, brSingle, brDouble, brThick, brShadow, brDot, brHair }

	/// <summary>
	/// Format of a template field: the format function number (0 none) with its precision and
	/// decimals, the image format index, or the string-table index of a date pattern.
	/// </summary>
	public struct EkFieldFormat
	{
		public int FmtNumber;
		public int Precision;
		public int Decimals;
		public int ImgFmt;
		public int NDtStr;

		public EkFieldFormat(int FmtNumber, int Precision, int Decimals, int ImgFmt, int NDtStr)
		{
			this.FmtNumber = FmtNumber;
			this.Precision = Precision;
			this.Decimals = Decimals;
			this.ImgFmt = ImgFmt;
			this.NDtStr = NDtStr;
		}
	}

	public struct EkIdentMapEntry
	{
		public string Name;
		public int Value;

		public EkIdentMapEntry(string Name, int Value)
		{
			this.Name = Name;
			this.Value = Value;
		}
	}

	public struct EKBaseFunctionIDs
	{
		public string Name;
		public int Id;
		public int ArgMin;
		public int ArgMax;
		public EkUDFResultType ResultType;

		public EKBaseFunctionIDs(string Name, int Id, int ArgMin, int ArgMax, EkUDFResultType ResultType)
		{
			this.Name = Name;
			this.Id = Id;
			this.ArgMin = ArgMin;
			this.ArgMax = ArgMax;
			this.ResultType = ResultType;
		}
	}

	/// <summary>
	/// One format function: its name, number, argument counts, float kind and the result types
	/// of the expressions it may format.
	/// </summary>
	public struct EkBaseFormat
	{
		public string Name;
		public int Id;
		public int ArgMin;
		public int ArgMax;
		public bool IsFloat;
		public EkFloatFormat FloatFormat;
		public EkUDFResultType[] ArgType;

		public EkBaseFormat(string Name, int Id, int ArgMin, int ArgMax, bool IsFloat, EkFloatFormat FloatFormat, params EkUDFResultType[] ArgType)
		{
			this.Name = Name;
			this.Id = Id;
			this.ArgMin = ArgMin;
			this.ArgMax = ArgMax;
			this.IsFloat = IsFloat;
			this.FloatFormat = FloatFormat;
			this.ArgType = ArgType;
		}
	}

	/// <summary>
	/// An item of an expression in infix or postfix order: an operand text or an operator with
	/// its argument count, boolean rules and priority.
	/// </summary>
	public struct EkOperand
	{
		public string Text;
		public bool IsOperand;
		public int ArgsNeed;
		public bool ReqBoolArg;
		public bool AllowBoolArg;
		public bool RetBoolRes;
		public int Priority;
		public int Fldnum;
	}

	public class EkExpression
	{
		internal ArrayList FItems = new ArrayList();

		public int Count
		{
			get { return FItems.Count; }
		}

		public void Add(EkOperand Operand)
		{
			FItems.Add(Operand);
		}

		public void Add(string Text, bool IsOperand, int ArgsNeed, bool ReqBoolArg, bool AllowBoolArg, bool RetBoolRes, int Priority, int Fldnum)
		{
			EkOperand op;
			op.Text = Text;
			op.IsOperand = IsOperand;
			op.ArgsNeed = ArgsNeed;
			op.ReqBoolArg = ReqBoolArg;
			op.AllowBoolArg = AllowBoolArg;
			op.RetBoolRes = RetBoolRes;
			op.Priority = Priority;
			op.Fldnum = Fldnum;
			Add(op);
		}

		public EkOperand get_Operand(int i)
		{
			return (EkOperand)FItems[i];
		}

		public void Free()
		{
			FItems.Clear();
		}
	}

	public class EkOperationStack
	{
		internal ArrayList FItems = new ArrayList();

		public int Count
		{
			get { return FItems.Count; }
		}

		public void Push(EkOperand Operand)
		{
			FItems.Add(Operand);
		}

		/// <summary>
		/// An empty stack is an error in the expression.
		/// </summary>
		public EkOperand Pop()
		{
			if (FItems.Count == 0) throw new Exception("Cannot process an expression: operand expected");
			EkOperand result = (EkOperand)FItems[FItems.Count - 1];
			FItems.RemoveAt(FItems.Count - 1);
			return result;
		}

		public EkOperand get_Operation(int i)
		{
			return (EkOperand)FItems[i];
		}

		public void Free()
		{
			FItems.Clear();
		}
	}

	/// <summary>
	/// A mark in the temporary output: id -17..-20 for a table written in the last pass (0 for
	/// the end), n1..n2 the body bytes before it.
	/// </summary>
	public struct EkOutTabRec
	{
		public int id;
		public long n1;
		public long n2;
	}

	public class EkImageBorder
	{
		public EkImageBorderType BrType;
		public int Width;
		public int ColorIndex;
	}

	/// <summary>
	/// Size of a picture in hundredths of a millimetre and its border, which OnImageFormat may
	/// change. Border width is in points.
	/// </summary>
	public class EkImageFormat
	{
		public ushort Width;
		public ushort Height;
		public double SizeXmm;
		public double SizeYmm;
		public EkImageBorder Border = new EkImageBorder();

		public EkImageFormat(ushort width, ushort height, double SizeXmm, double SizeYmm)
		{
			this.Width = width;
			this.Height = height;
			this.SizeXmm = SizeXmm;
			this.SizeYmm = SizeYmm;
		}

		public void SetBorderType(EkImageBorderType BrType, int Width, int ColorIndex)
		{
			Border.BrType = BrType;
			Border.Width = Width;
			Border.ColorIndex = ColorIndex;
		}

		public int BorderTwips
		{
			get { return Border.Width * 20; }
		}
	}

	public class EkImageFormatArgs : EventArgs
	{
		public int FormatIndex;
		public EkImageFormat ImageFormat;
	}

	public delegate void EkUDFOnCalculate(object sender, EkFunc.EkUDFEventArgs e);
	public delegate void EkOnScanBefore(EkRtfBase.EkScanInfo ScanInfo);
	public delegate void EkOnScanRecord(EkRtfBase.EkScanInfo ScanInfo);
	public delegate void EkOnScanEof(EkRtfBase.EkScanInfo ScanInfo);
	public delegate void EkOnImageFormat(EkImageFormatArgs e);
}
