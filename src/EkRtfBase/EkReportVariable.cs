/*
 * Holds one report variable as text plus a type tag and converts between forms on demand: each As*
 * getter reads FValue according to FDataType, and each setter rewrites FValue in a fixed text form
 * and retags the type. AsFloat is the hub most conversions pass through: AsInteger truncates it,
 * AsBoolean treats any non-zero number as true, and AsDateTime reads a number as an OLE Automation
 * date. Date text is parsed and written by EkRtfBase's VarStrToDateTime, DateTimeToVarStr and
 * DateToVarStr. The owning report supplies the true and false text, so a variable with no owner
 * falls back to "True" and "False". EkVarList is a Hashtable of variables that also records its
 * owning report.
 */
using System;
using System.Collections;
using System.Globalization;
using EkRtfCons;

namespace EkRtfBase
{
	/// <summary>
	/// A report variable. Its value is kept as text: numbers with '.', dates as {YYYY-MM-DD} or
	/// {YYYY-MM-DD,hh:mm:ss:fff}, booleans as the report's TrueValue or FalseValue. Each As*
	/// setter also sets DataType. AsString of a date leaves out a time of 00:00:00.
	/// </summary>
	public class EkReportVariable
	{
		/// <summary>
		/// Source of TrueValue and FalseValue for AsBoolean; may be null, which AsBoolean checks
		/// before each use.
		/// </summary>
		internal EkBaseReport FOwnerReport;
		internal string FName;
		/// <summary>
		/// The value as text. The second constructor may store null here; AsFloat reads null as 0
		/// and AsBoolean reads it as false.
		/// </summary>
		internal string FValue;
		internal EkDataType FDataType;
		internal bool FLocal;

		public EkReportVariable(EkBaseReport Report)
		{
			FOwnerReport = Report;
			FName = "";
			FValue = "";
			FDataType = EkDataType.ekdtUnknown;
			FLocal = false;
		}

		public EkReportVariable(EkBaseReport Report, string Name, string Value, EkDataType DataType)
			: this(Report)
		{
			FName = Name;
			FValue = Value;
			FDataType = DataType;
		}

		public string Name
		{
			get { return FName; }
			set { FName = value; }
		}

		public bool Local
		{
			get { return FLocal; }
			set { FLocal = value; }
		}

		public EkDataType DataType
		{
			get { return FDataType; }
			set { FDataType = value; }
		}

		internal bool IsDateLiteral
		{
			// Recognises the braced literal by shape only: a leading '{' and at least 12
			// characters, the length of "{YYYY-MM-DD}". A shorter text such as "{abc}" falls
			// through to Convert.ToDateTime.
			get { return FValue != null && FValue.Length >= 12 && FValue[0] == '{'; }
		}

		public string AsString
		{
			get
			{
				switch (FDataType)
				{
					case EkDataType.ekdtNumber:
						// "R" with the invariant culture gives text that parses back to the same
						// double, e.g. 3.5 gives "3.5" whatever the thread culture.
						return AsFloat.ToString("R", CultureInfo.InvariantCulture);
					case EkDataType.ekdtDateTime:
						// Both date branches format with the current culture, unlike the stored
						// text.
						if (AsDateTime.TimeOfDay == TimeSpan.Zero) return AsDate.ToShortDateString();
						return AsDateTime.ToString();
				}
				return FValue;
			}
			set
			{
				FValue = value;
				FDataType = EkDataType.ekdtString;
			}
		}

		public double AsFloat
		{
			get
			{
				double d;
				switch (FDataType)
				{
					case EkDataType.ekdtBoolean:
						return AsBoolean ? 1 : 0;
					case EkDataType.ekdtDateTime:
						return AsDateTime.ToOADate();
				}
				if (String.IsNullOrEmpty(FValue) || FValue.Trim().Length == 0) return 0;
				if (Double.TryParse(FValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
				return Convert.ToDouble(FValue);
			}
			set
			{
				FValue = value.ToString("R", CultureInfo.InvariantCulture);
				FDataType = EkDataType.ekdtNumber;
			}
		}

		public long AsInteger
		{
			// Truncates toward zero: 7.9 gives 7 and -7.9 gives -7.
			get { return (long)Math.Truncate(AsFloat); }
			set
			{
				FValue = value.ToString(CultureInfo.InvariantCulture);
				FDataType = EkDataType.ekdtNumber;
			}
		}

		public bool AsBoolean
		{
			get
			{
				if (FDataType == EkDataType.ekdtNumber) return AsFloat != 0;
				string s = (FValue == null) ? "" : FValue.Trim();
				// The match with the report's TrueValue is case-sensitive, while "TRUE" matches in
				// any case. With TrueValue "yes", both "yes" and "true" read as true, but "Yes"
				// does not.
				return (FOwnerReport != null && String.Compare(s, FOwnerReport.TrueValue) == 0)
					|| String.Compare(s, "TRUE", true) == 0;
			}
			set
			{
				if (FOwnerReport != null) FValue = value ? FOwnerReport.TrueValue : FOwnerReport.FalseValue;
				else FValue = value ? "True" : "False";
				FDataType = EkDataType.ekdtBoolean;
			}
		}

		public DateTime AsDateTime
		{
			get
			{
				// The braced literal is tried before the type tag is looked at. A number is read
				// as days since the OLE Automation base, with the fraction as time of day.
				if (IsDateLiteral) return EkRtfBase.VarStrToDateTime(FValue);
				if (FDataType == EkDataType.ekdtNumber) return DateTime.FromOADate(AsFloat);
				return Convert.ToDateTime(FValue);
			}
			set
			{
				FValue = EkRtfBase.DateTimeToVarStr(value);
				FDataType = EkDataType.ekdtDateTime;
			}
		}

		public DateTime AsDate
		{
			get { return AsDateTime.Date; }
			set
			{
				FValue = EkRtfBase.DateToVarStr(value);
				FDataType = EkDataType.ekdtDateTime;
			}
		}
	}

	/// <summary>
	/// Report variables by name; an unknown name gives null.
	/// </summary>
	public class EkVarList : Hashtable
	{
		internal EkBaseReport FOwnerBaseReport;

		public EkBaseReport OwnerBaseReport
		{
			get { return FOwnerBaseReport; }
			set { FOwnerBaseReport = value; }
		}
	}
}
