/*
 * The partial EkRtf report class holds the state of one report run and the helpers used while a
 * report definition is evaluated. It maps data-source column types and values onto report variable
 * types. It resolves field references in row contents to column indexes, and it checks and
 * rewrites the arguments of several built-in functions before they run. ExecReport starts a run:
 * it marks the report as executing, gives Scs a new EkScans, resets the IIF counter and then calls
 * PutField. InitFunctions reads Scs for its reset decision, so it works against whatever scan
 * object the current run installed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using EkRtfBase;
using EkRtfCons;

namespace EkRtfReport
{
	[ToolboxItem(true)] public partial class EkRtf : EkBaseRTFReport
	{
		internal EkOnScanBefore FOnScanBefore;
		internal EkOnScanRecord FOnScanRecord;
		internal EkOnScanEof FOnScanEof;
		internal EkOnImageFormat FOnImageFormat;
		/// <summary>
		/// Scan state for the current run; ExecReport replaces it with a new EkScans on every
		/// execution.
		/// </summary>
		internal EkScans FScs;

		internal bool FManageResult;

		internal bool FExecuteSuccessful;
		internal string FLastErrMsg;
		/// <summary>
		/// Two overloads: the byte-array one receives the metafile bits, and the IntPtr one lets a
		/// caller pass a null pointer to ask only for the required size.
		/// </summary>
		[DllImport("Gdi32.DLL", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern uint GetEnhMetaFileBits(IntPtr Handle, uint Size, [Out] params byte [] lpData);

		[DllImport("Gdi32.DLL", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern uint GetEnhMetaFileBits(System.IntPtr Handle, uint Size, IntPtr lpData);

		[DllImport("Gdi32.DLL", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern IntPtr CloseEnhMetaFile(IntPtr hdc);

		[DllImport("Gdi32.DLL", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern bool DeleteEnhMetaFile(IntPtr hemf);

		[ DllImport("Gdi32.DLL")] unsafe  internal static extern IntPtr CreateEnhMetaFile([In] IntPtr hdcRef, [In] String lpFileName, [In] void* lprc, [In] String lpDescription);
		/// <summary>
		/// Converts an enhanced metafile handle into Windows metafile bytes in the given mapping
		/// mode; with a null buffer it returns the byte count needed.
		/// </summary>
		[DllImport("GdiPlus.DLL", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern uint GdipEmfToWmfBits(IntPtr _hEmf, UInt32 _bufferSize, Byte[] _buffer, uint _mappingMode, EmfToWmfBitsFlags _flags);

		/// <summary>
		/// Resets only the result flags and the error message; Scs and the event handlers are left
		/// untouched.
		/// </summary>
		internal void CommonCreate()
		{
			FExecuteSuccessful = false;
			FLastErrMsg = "";
			FManageResult = false;
		}

		protected internal EkScans Scs
		{
			get {return FScs;}
			set {FScs = value;}
		}

		protected internal bool ManageResult
		{
			get {return FManageResult;}
			set {FManageResult = value;}
		}

		/// <summary>
		/// Copies Arg into v through the typed accessor chosen by dt. Report variables are copied
		/// accessor to accessor, and data fields read the current value of their column. Any other
		/// Arg type, or an unhandled dt, leaves v unchanged.
		/// </summary>
		protected internal void UDFArg2Var(object Arg, EkReportVariable v, EkDataType dt)
		{
			if (Arg is EkReportVariable)
				switch (dt)
				{
					case EkDataType.ekdtString:
						v.AsString = (Arg as EkReportVariable).AsString;
						break;
					case EkDataType.ekdtNumber:
						v.AsFloat = (Arg as EkReportVariable).AsFloat;
						break;
					case EkDataType.ekdtBoolean:
						v.AsBoolean = (Arg as EkReportVariable).AsBoolean;
						break;
					case EkDataType.ekdtDateTime:
						v.AsDateTime = (Arg as EkReportVariable).AsDateTime;
						break;
					default:
						break;
				}
			else
				if (Arg is EkDataField)
			{

				object o = (Arg as EkDataField).Source.GetItemByIndex((Arg as EkDataField).ColumnIndex);
				switch (dt)
				{
					case EkDataType.ekdtString:
						v.AsString = System.Convert.ToString(o);
						break;
					case EkDataType.ekdtNumber:
						System.Type ntype = (Arg as EkDataField).Source.GetColumnType((Arg as EkDataField).ColumnIndex);
						// Integer column types are stored through AsInteger and the others through
						// AsFloat: an Int32 value 7 becomes integer 7, while a Decimal 2.5 becomes
						// float 2.5.
						if (Equals(ntype, typeof(byte)) || Equals(ntype, typeof(System.SByte)) || Equals(ntype, typeof(System.Int16)) || Equals(ntype, typeof(System.Int32)) || Equals(ntype, typeof(System.Int64)) || Equals(ntype, typeof(System.UInt16)) || Equals(ntype, typeof(System.UInt32)) || Equals(ntype, typeof(System.UInt64)))
							v.AsInteger = System.Convert.ToInt64(o);
						else
							v.AsFloat = System.Convert.ToDouble(o);
						break;
					case EkDataType.ekdtBoolean:
						// Values go through System.Convert, so a value that cannot be converted
						// raises that method's exception here.
						v.AsBoolean = System.Convert.ToBoolean(o);
						break;
					case EkDataType.ekdtDateTime:
						v.AsDateTime = System.Convert.ToDateTime(o);
						break;
					default:
						break;
				}
			}
		}

		// from table column type to smth that can be stored in variable
		protected internal EkDataType FieldType2VarType(EkDataField DataField)
		{
			// Column types outside the lists below, such as Guid or byte[], stay ekdtUnknown.
			EkDataType retval = EkDataType.ekdtUnknown;
			System.Type ctype;
		
			ctype = DataField.Source.GetColumnType(DataField.ColumnIndex);
			// A single Char is treated as a string.
			if (Equals(ctype, typeof(System.String)) || Equals(ctype, typeof(System.Char)))
				retval = EkDataType.ekdtString;
			else
				if (
					Equals(ctype, typeof(System.Byte)) || 
						Equals(ctype, typeof(System.SByte)) || 
						Equals(ctype, typeof(System.Decimal)) || 
						Equals(ctype, typeof(System.Double)) || 
						Equals(ctype, typeof(System.Int16)) || 
						Equals(ctype, typeof(System.Int32)) || 
						Equals(ctype, typeof(System.Int64)) || 
						Equals(ctype, typeof(System.UInt16)) || 
						Equals(ctype, typeof(System.UInt32)) || 
						Equals(ctype, typeof(System.UInt64)) || 
						Equals(ctype, typeof(System.Single))
					)
				retval = EkDataType.ekdtNumber;
			else
				if (Equals(ctype, typeof(System.Boolean)))
				retval = EkDataType.ekdtBoolean;
			else
				if (Equals(ctype, typeof(System.DateTime)))
				retval = EkDataType.ekdtDateTime;
			return retval;
		}

		/// <summary>
		/// Order matters: Scs must exist before PutField, because function preparation during
		/// output reads the scan level.
		/// </summary>
		protected internal void ExecReport()
		{
			this.IsExecute = true;
			Scs = new EkScans(this);			// new scans object for this report execution
			ResetIifNumber();					// IIF number should be reset before EVERY output
			// parse the definition file into internal struct 
			PutField();
		}

		/// <summary>
		/// Starts from NField -1 and rcsimple. It switches to rcdata only when the alias names an
		/// existing data source and the field resolves to one of its columns.
		/// </summary>
		protected internal void DefineFieldNumber(ref EkRowContent R)
		{
			R.NField = -1;
			R.DefinedType = EkRcTypes.rcsimple;
			int lastds = ReportData.Count - 1;
			int currds = this.CtoN(R.Dalias);
			// If CtoN gives an index outside the data-source list, the row stays simple.
			if (currds > -1 && currds <= lastds)
			{
				int lastcol = ReportData[currds].ColumnsCount() - 1;
				int strsize = (R.Field != null ? R.Field.Length : 0);
				// A length above 2 guarantees at least one character between the parentheses.
				if (strsize > 2 && R.Field[0] == '(' && R.Field[strsize - 1] == ')')
				{
					// is a field in parentheses, i.e. (2) <=> field # 2, numerical constant in ()
					string numtext = EkRtfBase.EkRtfBase.Copy(R.Field, 2, strsize - 2);
					bool isnumber = true;
					foreach (char c in numtext)
						if (!EkRtfBase.EkRtfBase.Digit(c))
							isnumber = false;
					// The text holds only digits, so only the upper bound needs a check. With 5
					// columns lastcol is 4, so a number 5 leaves the row simple.
					if (isnumber && System.Convert.ToInt32(numtext) <= lastcol)
					{
						R.NField = System.Convert.ToInt32(numtext);
						R.DefinedType = EkRcTypes.rcdata;
					}
					// else - expression is invalid
				}
				else
				{
					// Without parentheses the field is looked up by column name; -1 keeps the row
					// simple.
					int i = ReportData[currds].IndexOf(R.Field);
					if (i > -1)
					{
						R.NField = i;
						R.DefinedType = EkRcTypes.rcdata;
					}
				}
			}
		}

		/// <summary>
		/// Checks and rewrites Args in place for the built-in function named by the negative
		/// udfnumber: -4 is VAR, and -1 to -3 are SUM, CTN and CTS. Codes -33 to -38 need no
		/// preparation.
		/// </summary>
		protected internal void InitFunctions(int udfnumber, object[] Args, int ArgCount, ref string ishexpr)
		{
			int i;
			string varname;

			switch (udfnumber)
			{
					// VAR
				case -4: 
					// All arguments are checked before any variable is created, so a bad call
					// leaves VarList unchanged.
					for (i = 0; i <= ArgCount - 1; i++)
						if (!((Args[i] is string) || (Args[i] is EkRtfBase.EkReportVariable)) || (Args[i] is string && (Args[i] as string).Trim().Length == 0))
								throw (new System.Exception("Illegal function use: " + ishexpr + 
								" - VAR function may be used only with variable identifiers"));
					else
						if (Args[i] is EkRtfBase.EkReportVariable && ((Args[i] as EkRtfBase.EkReportVariable).Local || (Args[i] as EkRtfBase.EkReportVariable).Name.Trim().Length == 0))
								throw (new System.Exception("Illegal function use: " + ishexpr + 
								" - VAR function may be used only with variable identifiers"));
					// create the variable and translate argument into the EkVariable value
					for (i = 0; i <= ArgCount - 1; i++)
					{
						// Each argument becomes the global variable of that name, which is first
						// created with an empty string if it is missing.
						varname = (Args[i] is string) ? Args[i] as string : (Args[i] as EkRtfBase.EkReportVariable).Name;
						if (!VarList.ContainsKey(varname))
							CreateVar(varname, "");
						Args[i] = VarList[varname];
					} // end for i
					break;
					// SUM, CTN, CTS

				case -3: 
				case -2: 
				case -1: 
					// SUM, CTN and CTS need a non-blank name as second argument; it names the accumulator,
					// which is created as 0.0 if it does not exist yet.
					if (!(Args[1] is string) || (varname = (Args[1] as string).Trim()).Length == 0)
						throw( new System.Exception("Illegal function use: " + ishexpr + 
							" - SUM CTN CTS functions may be used only with second argument as a variable"));
					// constructed variable
					varname = (Args[1] as string).Trim();
					if (!VarList.ContainsKey(varname))
						CreateVar(varname, 0.0);
					Args[1] = VarList[varname];
					// The accumulator is reset unless a third argument reads NORESET after
					// trimming, in any letter case. The reset happens at top level (ScLevel 0) or
					// on the first pass of the current scan, so the total restarts each time a
					// scan begins.
					bool doreset = true;
					if (ArgCount == 3 && Args[2] is string && System.String.Compare((Args[2] as string).Trim().ToUpper() , "NORESET") == 0)
						doreset = false;
					if (doreset)
						if (Scs.ScLevel == 0 || Scs.CurrentScanInfo.FirstPass)
					{
						(Args[1] as EkRtfBase.EkReportVariable).AsInteger = 0;
					} 
					break;

				case -38: 
					break;
				case -37: 
					break;
				case -36: 
					break;
				case -35: 
					break;
				case -34: 
					break;
				case -33: 
					break;
			} // end switch udfnumber
		}

		/// <summary>
		/// Returns the trimmed name from Args[0], which is either a non-local variable's name or a
		/// string; "  Orders " gives "Orders". Any other argument type, a local variable or a blank
		/// name throws an Exception carrying ErrMsg.
		/// </summary>
		protected internal string GetCheckDataNameFromArg(string ErrMsg, object[] Args)
		{
			string retval = "";
			if (!(Args[0] is EkRtfBase.EkReportVariable) && !(Args[0] is string))
				throw (new System.Exception(ErrMsg));
			else
				if (Args[0] is EkRtfBase.EkReportVariable)
			{
				string name = (Args[0] as EkRtfBase.EkReportVariable).Name.Trim();
				if ((Args[0] as EkRtfBase.EkReportVariable).Local || name == null || name.Length == 0)
				{
					throw (new System.Exception(ErrMsg));
				}
				retval = name;
			}
			else
			{
				string name = (Args[0] as string).Trim();
				if (name == null || name.Length == 0)
				{
					throw (new System.Exception(ErrMsg));
				}
				retval = name;
			}
			return retval;
		}
   	}
}
