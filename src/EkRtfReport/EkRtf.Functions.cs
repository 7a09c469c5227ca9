/*
 * Evaluates the built-in operators and functions of the report expression language, picking one
 * operation by a negative code. Most cases check that each operand is a data field or a report
 * variable, get its type (a variable's own DataType, or the field's type mapped through
 * FieldType2VarType), and throw an exception quoting the expression when a type is unknown or does
 * not fit. Valid operands are copied into temporary local variables through UDFArg2Var, and the
 * result goes out through a typed setter of UDFResult. Binary operators take the right operand in
 * Args[0] and the left operand in Args[1], so results are computed as Args[1] op Args[0]. A few
 * cases move a dataset cursor, update an accumulator passed in Args, or assign to a named report
 * variable instead.
 */
using System;
using System.Windows.Forms;
using EkRtfBase;
using EkRtfCons;
namespace EkRtfReport 
{
	// REPORT CLASS

	public partial class EkRtf:EkBaseRTFReport 
	{
#region Function Mechanism

	#region Report User Defined Functions Support

	/// <summary>
	/// Runs the operation selected by udfnumber on the operands in Args and writes its value into
	/// UDFResult, which every case that produces a value casts to EkReportVariable. ishexpr is only
	/// read, for the trace line and for exception text. A code that matches no case does nothing
	/// beyond the two trace lines and leaves UDFResult unchanged. Errors are reported by throwing
	/// plain Exception objects, so a caller cannot tell a type error from a range error except by
	/// the message text.
	/// </summary>
	protected internal void DoFunctions(int udfnumber,object[] Args,object UDFResult,ref string ishexpr)
	{
		// Scratch values shared by all cases. Only one case runs per call, so no value carries
		// from one operation to the next.
		double sum, value, whole, factor, product, frac, dividend, divisor, quotient, exponent;
		EkDataType t, t2;
		EkReportVariable x, y;
		bool res, hasArg2, hasArg3;
		string s, s2;
		int i, cnt, len, pos, sign;
		DateTime now, dt;
		ushort year, month, day;

		// The entry trace is written before dispatch and the exit trace after the switch, so an
		// exception thrown by a case leaves only this entry line in the trace.
		PrintRTI("In DoFinctions Expression=["+ishexpr+"]"+
						"  udfnumber="+udfnumber.ToString()+
						" Args count="+((Args==null)? "null":Args.Length.ToString()));
		// Codes are grouped roughly as cursor functions, aggregate accumulators, operators,
		// string, numeric and date functions, and the conditional. Several codes share one body,
		// such as -20, -21 and -63, or -26 to -28.
		switch (udfnumber)
		{
			// Unary minus accepts only a number; 3.5 gives -3.5. Both the unknown check and the
			// number check run, so an unknown operand gets its own message and is not reported as
			// a mismatch.
			case -10:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation unary \"-\", expression "+ishexpr);
				// A variable reports its own DataType and a field is mapped through
				// FieldType2VarType. Nearly every case below repeats this pattern for each
				// operand.
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation unary \"-\", expression "+ishexpr);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("Operator/operand type mismatch. Operation unary \"-\", expression "+ishexpr);
				// Each case builds fresh temporaries. Local marks them as temporaries, and the SET
				// and := cases refuse any target that carries this flag.
				x= new EkReportVariable(this);
				x.Local= true;
				// UDFArg2Var fills x from either a field or a variable as type t, so the
				// arithmetic after it never needs to know which kind of operand it got.
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsFloat = -1*x.AsFloat;
				break;
			// POS needs two string operands and checks them in order, so a bad first operand is
			// the one reported when both are wrong.
			case -64:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Function \"POS\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("First operand of string type expected in function \"POS\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Function \"POS\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2!=EkDataType.ekdtString)
					throw new Exception("Second operand of string type expected in function \"POS\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				// The second operand is read first into s2. The first operand is then copied into
				// y.
				UDFArg2Var(Args[1],x,t2);
				s2=x.AsString;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],y,t);
				(UDFResult as EkReportVariable).AsInteger= EkRtfBase.EkRtfBase.Pos(y.AsString,s2);
				break;
			// EOF takes a dataset identifier. GetCheckDataNameFromArg returns the name or throws
			// the message given here, and CtoN turns the name into an index into ReportData.
			case -33:
				s=GetCheckDataNameFromArg(
			"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"EOF\"",Args);
				i= CtoN(s);
				// The index must fall in 0..Count-1. A negative value from CtoN fails the same
				// test and is reported as an unknown alias.
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				(UDFResult as EkReportVariable).AsBoolean = ReportData[i].Eof();
				break;
			// BOF follows the same lookup and range check as EOF and returns the dataset's Bof
			// state.
			case -34:
				
				s=GetCheckDataNameFromArg(
				"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"BOF\"",Args);
				i= CtoN(s);
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				(UDFResult as EkReportVariable).AsBoolean = ReportData[i].Bof();
				break;
			// NEXT resolves the dataset in the same way and then advances its cursor.
			case -35:
				s=GetCheckDataNameFromArg(
				"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"NEXT\"",Args);
				i= CtoN(s);
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				// Cursor moves change shared dataset state for everything evaluated afterwards.
				// This case, PRIOR, FIRST and LAST write nothing into UDFResult.
				ReportData[i].Next();
				break;
			// PRIOR moves the cursor of the named dataset back by one record.
			case -36:
				s=GetCheckDataNameFromArg(
				"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"PRIOR\"",Args);
				i= CtoN(s);
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				ReportData[i].Prior();
				break;
			// FIRST moves the cursor of the named dataset to its first record.
			case -37:
				s=GetCheckDataNameFromArg(
				"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"FIRST\"",Args);
				i= CtoN(s);
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				ReportData[i].First();
				break;
			// LAST moves the cursor of the named dataset to its last record.
			case -38:
				s=GetCheckDataNameFromArg(
				"Illegal function use: " + ishexpr + " - dataset identifier expected as argument of function \"LAST\"",Args);
				i= CtoN(s);
				if ((i<0)||(i>this.ReportData.Count-1)) throw new Exception("Illegal function use: " + ishexpr + " - dataset alias not found: "+ s); 
				ReportData[i].Last();
				break;
			// Running sum. Args[1] is the accumulator variable, updated in place, and Args[0] is
			// the value to add. For example, a total of 10 and a field value of 2.5 leave 12.5 in
			// the accumulator.
			case -1:
				sum= (Args[1] as EkReportVariable).AsFloat;
				// A field operand adds nothing while its source is at end of data, so evaluating
				// past the last record does not add a stale value.
				if (Args[0] is EkDataField)
				{
					if (!(Args[0] as EkDataField).Source.Eof())
						sum+= Convert.ToDouble((Args[0] as EkDataField).Value);
				}
				else
					sum+= (Args[0] as EkReportVariable).AsFloat;
				(Args[1] as EkReportVariable).AsFloat= sum;
				break;
			// Non-zero count. The accumulator in Args[1] grows by one for each non-zero value, so
			// the values 0, 4 and -1 raise it by 2. A field at end of data is skipped.
			case -2:
				sum= (Args[1] as EkReportVariable).AsFloat;
				if (Args[0] is EkDataField)
				{
					if (!(Args[0] as EkDataField).Source.Eof())
					{
						if (Convert.ToDouble((Args[0] as EkDataField).Value)!=0d) sum++;
					}
				}
				else
				{
					if ((Args[0] as EkReportVariable).AsFloat!=0d) sum++;
				}
				(Args[1] as EkReportVariable).AsFloat= sum;
				break;
			// Non-blank count. Here any operand that is not a variable is cast as a field, with no
			// separate check that it is one.
			case -3:
				sum= (Args[1] as EkReportVariable).AsFloat;
				if (!(Args[0] is EkReportVariable))
				{
					if (!(Args[0] as EkDataField).Source.Eof())
					{
						// string.Compare with an empty string is positive for any non-empty text.
						// After Trim, "  " therefore adds nothing and " a " adds 1.
						if (string.Compare(Convert.ToString((Args[0] as EkDataField).Value).Trim(),"")>0) sum++;
					}
				}
				else
				{
					if (string.Compare((Args[0] as EkReportVariable).AsString.Trim(),"")>0) sum++;
				}
				(Args[1] as EkReportVariable).AsFloat= sum;
				break;
			// Code -4 is accepted and does nothing, leaving both Args and UDFResult unchanged.
			case -4:
				break;
			// Logical AND. Both operands are converted before they are combined, so there is no
			// short-circuiting at this level.
			case -5:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"&&\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"&&\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"&&\", expression "+ishexpr);
				// Requiring t2 equal to t and t boolean together means both operands must be
				// boolean.
				if (t2!=t || t!=EkDataType.ekdtBoolean)
					throw new Exception("Operator/operand type mismatch. Operation \"&&\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= y.AsBoolean && x.AsBoolean;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Logical OR. Both operands must be boolean and both are converted before combining.
			case -6:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"||\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"||\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"||\", expression "+ishexpr);
				if (t2!=t || t!=EkDataType.ekdtBoolean)
					throw new Exception("Operator/operand type mismatch. Operation \"||\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= y.AsBoolean || x.AsBoolean;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Less-or-equal on left Args[1] (y) against right Args[0] (x). Both operands must have
			// the same known type; a number compared with a string throws a mismatch.
			case -7:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"<=\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"<=\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"<=\", expression "+ishexpr);
				if (t2!=t)
					throw new Exception("Operator/operand type mismatch. Operation \"<=\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				// res starts false and stays false for any type other than the four handled here.
				res= false;
				// Booleans are ordered with false below true, so the test holds when the left is
				// false and the right is true, or when both are equal.
				if (t==EkDataType.ekdtBoolean) res= (!y.AsBoolean && x.AsBoolean) || x.AsBoolean==y.AsBoolean;
				// Strings use string.Compare, which compares using the current culture and not
				// character codes.
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)<=0;
				if (t==EkDataType.ekdtNumber) res= y.AsFloat<=x.AsFloat;
				// Dates and times use DateTime.CompareTo, which includes the time part.
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)<=0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Greater-or-equal, the mirror of the previous case, again computed as left Args[1]
			// against right Args[0].
			case -8:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \">=\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \">=\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \">=\", expression "+ishexpr);
				if (t2!=t)
					throw new Exception("Operator/operand type mismatch. Operation \">=\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= false;
				// Holds when the left is true and the right is false, or when both are equal.
				if (t==EkDataType.ekdtBoolean) res= (y.AsBoolean && !x.AsBoolean) || x.AsBoolean==y.AsBoolean;
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)>=0;
				if (t==EkDataType.ekdtNumber) res= y.AsFloat>=x.AsFloat;
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)>=0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Inequality on two operands of the same known type.
			case -9:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"not equal\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"not equal\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"not equal\", expression "+ishexpr);
				if (t2!=t)
					throw new Exception("Operator/operand type mismatch. Operation \"not equal\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= false;
				if (t==EkDataType.ekdtBoolean) res= y.AsBoolean!=x.AsBoolean;
				// string.Compare uses the current culture here as well, so strings the culture
				// treats as equal compare as equal.
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)!=0;
				if (t==EkDataType.ekdtNumber) res= y.AsFloat!=x.AsFloat;
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)!=0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Unary plus passes a number through unchanged after the same checks as unary minus.
			case -11:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation unary \"+\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation unary \"+\", expression "+ishexpr);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("Operator/operand type mismatch. Operation unary \"+\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsFloat= x.AsFloat;
				break;
			// Logical NOT accepts only a boolean operand.
			case -12:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation not \"!\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation not \"!\", expression "+ishexpr);
				if (t!=EkDataType.ekdtBoolean)
					throw new Exception("Operator/operand type mismatch. Operation not \"!\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsBoolean= !x.AsBoolean;
				break;
			// Multiplication of two numbers. Any other type combination throws a mismatch.
			case -13:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"*\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"*\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"*\", expression "+ishexpr);
				if (t!=t2 || t!=EkDataType.ekdtNumber)
					throw new Exception("Operator/operand type mismatch. Operation \"*\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				(UDFResult as EkReportVariable).AsFloat= y.AsFloat*x.AsFloat;
				break;
			// Division computes left Args[1] divided by right Args[0].
			case -14:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"/\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"/\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"/\", expression "+ishexpr);
				if (t!=t2 || t!=EkDataType.ekdtNumber)
					throw new Exception("Operator/operand type mismatch. Operation \"/\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				// The divisor is tested right after conversion and before the dividend is read.
				// For example, 7 / 0 throws here instead of producing infinity.
				if (x.AsFloat==0d)
					throw new Exception("Division by zero. Operation \"/\", expression "+ishexpr);
				UDFArg2Var(Args[1],y,t2);
				(UDFResult as EkReportVariable).AsFloat= y.AsFloat/x.AsFloat;
				break;
			// Remainder of truncated division on two numbers.
			case -15:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"%\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"%\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"%\", expression "+ishexpr);
				if (t!=t2 || t!=EkDataType.ekdtNumber)
					throw new Exception("Operator/operand type mismatch. Operation \"%\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				// A zero divisor is rejected before the dividend is converted, as in division.
				if (x.AsFloat==0d)
					throw new Exception("Division by zero. Operation \"%\", expression "+ishexpr);
				UDFArg2Var(Args[1],y,t2);
				divisor= x.AsFloat;
				dividend= y.AsFloat;
				// The quotient is truncated toward zero, so the remainder takes the dividend's
				// sign. For -7 % 3, trunc(-2.33) is -2, the product is -6 and the result is -1.
				// For 7.5 % 2, trunc(3.75) is 3, the product is 6 and the result is 1.5.
				quotient= Math.Truncate(dividend/divisor);
				product= divisor*quotient;
				(UDFResult as EkReportVariable).AsFloat= dividend-product;
				break;
			// Addition, covering numbers, string concatenation and date arithmetic.
			case -16:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"+\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"+\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"+\", expression "+ishexpr);
				// Allowed pairs are two numbers, two strings, two date/times, or a date/time with
				// a number on either side. Booleans are never accepted.
				res= (t==t2 && (t==EkDataType.ekdtNumber || t==EkDataType.ekdtString || t==EkDataType.ekdtDateTime))
					|| (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtNumber)
					|| (t2==EkDataType.ekdtDateTime && t==EkDataType.ekdtNumber);
				if (!res)
					throw new Exception("Operator/operand type mismatch. Operation \"+\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				// The left operand comes first, so "ab" + "cd" yields "abcd".
				if (t==EkDataType.ekdtString && t2==EkDataType.ekdtString)
					(UDFResult as EkReportVariable).AsString= y.AsString+x.AsString;
				if (t==EkDataType.ekdtNumber && t2==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsFloat= y.AsFloat+x.AsFloat;
				// Two date/times are added as OLE Automation day numbers through ToOADate and
				// FromOADate.
				if (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtDateTime)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(y.AsDateTime.ToOADate()+x.AsDateTime.ToOADate());
				// The right operand is the date and the left is a number of days. Fractions are
				// parts of a day, so 1.5 adds one day and twelve hours.
				if (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(x.AsDateTime.ToOADate()+y.AsFloat);
				// The left operand is the date and the right is the number of days.
				if (t2==EkDataType.ekdtDateTime && t==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(y.AsDateTime.ToOADate()+x.AsFloat);
				break;
			// Subtraction covers numbers and date arithmetic only; strings are rejected.
			case -17:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"-\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"-\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"-\", expression "+ishexpr);
				res= (t==t2 && (t==EkDataType.ekdtNumber || t==EkDataType.ekdtDateTime))
					|| (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtNumber)
					|| (t2==EkDataType.ekdtDateTime && t==EkDataType.ekdtNumber);
				if (!res)
					throw new Exception("Operator/operand type mismatch. Operation \"-\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				if (t==EkDataType.ekdtNumber && t2==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsFloat= y.AsFloat-x.AsFloat;
				// The difference of two date/times is stored as a date counted from the OLE
				// Automation day zero. Two moments 10 days apart give FromOADate(10).
				if (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtDateTime)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(y.AsDateTime.ToOADate()-x.AsDateTime.ToOADate());
				// Left date minus right number of days, as in a date minus 2 giving two days
				// earlier.
				if (t2==EkDataType.ekdtDateTime && t==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(y.AsDateTime.ToOADate()-x.AsFloat);
				// A left number minus a right date's OLE Automation value is also stored as a
				// date.
				if (t==EkDataType.ekdtDateTime && t2==EkDataType.ekdtNumber)
					(UDFResult as EkReportVariable).AsDateTime= DateTime.FromOADate(y.AsFloat-x.AsDateTime.ToOADate());
				break;
			// Greater-than on two operands of the same known type.
			case -18:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \">\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \">\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \">\", expression "+ishexpr);
				if (t!=t2)
					throw new Exception("Operator/operand type mismatch. Operation \">\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= false;
				// For booleans this holds only when the left is true and the right is false.
				if (t==EkDataType.ekdtBoolean) res= y.AsBoolean && !x.AsBoolean;
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)>0;
				if (t==EkDataType.ekdtNumber) res= y.AsFloat>x.AsFloat;
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)>0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Less-than, the mirror of greater-than.
			case -19:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"<\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"<\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"<\", expression "+ishexpr);
				if (t!=t2)
					throw new Exception("Operator/operand type mismatch. Operation \"<\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= false;
				// For booleans this holds only when the left is false and the right is true.
				if (t==EkDataType.ekdtBoolean) res= !y.AsBoolean && x.AsBoolean;
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)<0;
				if (t==EkDataType.ekdtNumber) res= y.AsFloat<x.AsFloat;
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)<0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Codes -63, -21 and -20 share one body that turns the single operand into a boolean
			// result.
			case -63:
			case -21:
			case -20:
				res= false;
				// A variable supplies its own AsBoolean. Any other operand is cast as a field and
				// read by column index through GetItemByIndex, not through Value.
				if (Args[0] is EkReportVariable)
					res= (Args[0] as EkReportVariable).AsBoolean;
				else if (!(Args[0] as EkDataField).Source.Eof())
				{
					try
					{
						// Convert.ToBoolean accepts numbers (non-zero is true) and the strings
						// "True" and "False" in any case. Other text throws, and the catch below
						// reports it as a type mismatch.
						res= Convert.ToBoolean((Args[0] as EkDataField).Source.GetItemByIndex((Args[0] as EkDataField).ColumnIndex));
					}
					catch
					{
						throw new Exception("Operator/operand type mismatch. Expression "+ishexpr);
					}
				}
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// Copies a variable's text into the result. Args[0] is cast as a variable with no
			// check.
			case -22:
				(UDFResult as EkReportVariable).AsString= (Args[0] as EkReportVariable).AsString;
				break;
			// Equality on two operands of the same known type.
			case -23:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"=\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Operand type unknown. Operation \"=\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t==EkDataType.ekdtUnknown || t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Operation \"=\", expression "+ishexpr);
				if (t!=t2)
					throw new Exception("Operator/operand type mismatch. Operation \"=\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],x,t);
				UDFArg2Var(Args[1],y,t2);
				res= false;
				if (t==EkDataType.ekdtBoolean) res= y.AsBoolean==x.AsBoolean;
				if (t==EkDataType.ekdtString) res= string.Compare(y.AsString,x.AsString)==0;
				// Numbers are compared exactly, so values that differ only by rounding error are
				// not equal.
				if (t==EkDataType.ekdtNumber) res= y.AsFloat==x.AsFloat;
				if (t==EkDataType.ekdtDateTime) res= y.AsDateTime.CompareTo(x.AsDateTime)==0;
				(UDFResult as EkReportVariable).AsBoolean= res;
				break;
			// SET(variable, value): Args[0] is the target and Args[1] is the value.
			case -24:
				if (!(Args[0] is EkReportVariable))
					throw new Exception("Illegal function use: " + ishexpr + " - variable expected as a first argument of function \"SET\"");
				// The name is trimmed, so a name of spaces counts as empty.
				s= (Args[0] as EkReportVariable).Name.Trim();
				len= (s==null)? 0 : s.Length;
				// Temporaries flagged Local and unnamed variables are both rejected. Only named
				// report variables can be assigned.
				if ((Args[0] as EkReportVariable).Local || len==0)
					throw new Exception("Illegal function use: " + ishexpr + " - variable identifier expected as a first argument of function \"SET\"");
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Function \"SET\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"SET\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[1],y,t2);
				// The setter is chosen by the value's type t2, not by the target's current type.
				if (t2==EkDataType.ekdtBoolean) (Args[0] as EkReportVariable).AsBoolean= y.AsBoolean;
				if (t2==EkDataType.ekdtString) (Args[0] as EkReportVariable).AsString= y.AsString;
				if (t2==EkDataType.ekdtNumber) (Args[0] as EkReportVariable).AsFloat= y.AsFloat;
				if (t2==EkDataType.ekdtDateTime) (Args[0] as EkReportVariable).AsDateTime= y.AsDateTime;
				break;
			// Assignment operator: the operand order is reversed from SET, with the target in
			// Args[1] (the left side) and the value in Args[0].
			case -65:
				if (!(Args[1] is EkReportVariable))
					throw new Exception("Illegal expression: " + ishexpr + " - variable expected as a left argument of operation \":=\"");
				s= (Args[1] as EkReportVariable).Name.Trim();
				len= (s==null)? 0 : s.Length;
				if ((Args[1] as EkReportVariable).Local || len==0)
					throw new Exception("Illegal expression: " + ishexpr + " - variable identifier expected as a left argument of operation \":=\"");
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Right argument type unknown. Operation \":=\", expression "+ishexpr);
				t2= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t2==EkDataType.ekdtUnknown)
					throw new Exception("Right argument type unknown. Operation \":=\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[0],y,t2);
				// As in SET, the value's type decides which setter writes the target.
				if (t2==EkDataType.ekdtBoolean) (Args[1] as EkReportVariable).AsBoolean= y.AsBoolean;
				if (t2==EkDataType.ekdtString) (Args[1] as EkReportVariable).AsString= y.AsString;
				if (t2==EkDataType.ekdtNumber) (Args[1] as EkReportVariable).AsFloat= y.AsFloat;
				if (t2==EkDataType.ekdtDateTime) (Args[1] as EkReportVariable).AsDateTime= y.AsDateTime;
				break;
			// TRIM removes leading and trailing white space from a string operand.
			case -25:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"TRIM\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"TRIM\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsString.Trim();
				break;
			// MID, COPY and SUBSTR share one body: Args[0] is the string, Args[1] the start
			// position and the optional Args[2] the count.
			case -28:
			case -27:
			case -26:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("First operand of string type expected in functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2!=EkDataType.ekdtNumber)
					throw new Exception("Second operand of numeric type expected in functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				// The start is read through y first. y is then reused for the count, after i has
				// already kept the start.
				UDFArg2Var(Args[1],y,t2);
				i= (int)y.AsInteger;
				cnt= 0;
				hasArg3= false;
				// The third argument is read only when Args has more than two entries; otherwise
				// cnt stays 0 and hasArg3 false.
				if (Args.Length>2)
				{
					if (!(Args[2] is EkDataField || Args[2] is EkReportVariable))
						throw new Exception("Third operand type unknown. Functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
					t2= (Args[2] is EkReportVariable)? (Args[2] as EkReportVariable).DataType : FieldType2VarType(Args[2] as EkDataField);
					if (t2!=EkDataType.ekdtNumber)
						throw new Exception("Third operand of numeric type expected in functions \"MID\", \"COPY\", \"SUBSTR\", expression "+ishexpr);
					UDFArg2Var(Args[2],y,t2);
					cnt= (int)y.AsInteger;
					hasArg3= true;
				}
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				s= x.AsString;
				len= (s==null)? 0 : s.Length;
				// Without a count, a start in 1..len takes the rest of the string. For "REPORT"
				// with start 3, len is 6 and cnt becomes 4. A start outside that range leaves cnt
				// at 0.
				if (!hasArg3 && i<=len && i>0) cnt= len-i+1;
				(UDFResult as EkReportVariable).AsString= EkRtfBase.EkRtfBase.Copy(x.AsString,i,cnt);
				break;
			// UPPER uses ToUpper, which follows the current culture.
			case -29:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"UPPER\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"UPPER\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsString.ToUpper();
				break;
			// LOWER uses ToLower, which follows the current culture.
			case -30:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"LOWER\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"LOWER\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsString.ToLower();
				break;
			// STR(number [, second [, third]]) formats a number as text. The optional arguments
			// must be numbers, and their values are passed on to ProcStr.
			case -31:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Functions \"STR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("First operand of numeric type expected in function \"STR\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				i= 0;
				hasArg2= false;
				if (Args.Length>1)
				{
					if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
						throw new Exception("Second operand type unknown. Function \"STR\", expression "+ishexpr);
					t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
					if (t2!=EkDataType.ekdtNumber)
						throw new Exception("Second operand of numeric type expected in function \"STR\", expression "+ishexpr);
					UDFArg2Var(Args[1],y,t2);
					i= (int)y.AsInteger;
					hasArg2= true;
				}
				cnt= 0;
				hasArg3= false;
				if (Args.Length>2)
				{
					if (!(Args[2] is EkDataField || Args[2] is EkReportVariable))
						throw new Exception("Third operand type unknown. Function \"STR\", expression "+ishexpr);
					t2= (Args[2] is EkReportVariable)? (Args[2] as EkReportVariable).DataType : FieldType2VarType(Args[2] as EkDataField);
					if (t2!=EkDataType.ekdtNumber)
						throw new Exception("Third operand of numeric type expected in function \"STR\", expression "+ishexpr);
					UDFArg2Var(Args[2],y,t2);
					cnt= (int)y.AsInteger;
					hasArg3= true;
				}
				x= new EkReportVariable(this);
				x.Local= true;
				s= "";
				UDFArg2Var(Args[0],x,t);
				// With no extra arguments, the value is converted with the current culture, and
				// the first occurrence of DecimalSeparator is then replaced with '.' through
				// StrReplace at index pos-1.
				if (!hasArg2 && !hasArg3)
				{
					s= Convert.ToString(x.AsFloat).Trim();
					pos= EkRtfBase.EkRtfBase.Pos(DecimalSeparator,s);
					if (pos>0) EkRtfBase.EkRtfBase.StrReplace(ref s,pos-1,'.');
				}
				// With only the second argument, ProcStr gets it together with 0 as its third
				// parameter.
				if (hasArg2 && !hasArg3)
					EkRtfBase.EkRtfBase.ProcStr(x.AsFloat,i,0,ref s);
				if (hasArg2 && hasArg3)
				{
					// With both arguments and a second argument below 1, 18 is passed in its place
					// and the output is trimmed.
					if (i<1)
					{
						EkRtfBase.EkRtfBase.ProcStr(x.AsFloat,18,cnt,ref s);
						s= s.Trim();
					}
					else
						EkRtfBase.EkRtfBase.ProcStr(x.AsFloat,i,cnt,ref s);
				}
				(UDFResult as EkReportVariable).AsString= s;
				break;
			// VAL parses a string into a number.
			case -32:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"VAL\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"VAL\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				s= x.AsString;
				value= 0d;
				// A '.' in the text is rewritten to the report's DecimalSeparator, so "3.5" parses
				// whether or not the separator is a point.
				if (DecimalSeparator!=".")
				{
					pos= EkRtfBase.EkRtfBase.Pos(".",s);
					if (pos>0) s= s.Replace(".",DecimalSeparator);
				}
				try
				{
					// Cloning gives a writable copy, so AdjustFormatProvider can change it without
					// touching the current thread's culture.
					System.Globalization.NumberFormatInfo nf= System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as System.Globalization.NumberFormatInfo;
					AdjustFormatProvider(nf, false);
					value= Convert.ToDouble(s, nf);
				}
				catch
				{
					// Any parse failure yields 0 instead of an exception, so "abc" evaluates to 0.
					value= 0d;
				}
				(UDFResult as EkReportVariable).AsFloat= value;
				break;
			// INT truncates toward zero, so -2.7 gives -2.
			case -39:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"INT\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"INT\", expression "+ishexpr);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("Operand of numeric type expected. Function \"INT\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				value= x.AsFloat;
				(UDFResult as EkReportVariable).AsFloat= Math.Truncate(value);
				break;
			// FRAC subtracts the truncated part and keeps the sign, so -2.75 gives -0.75.
			case -40:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"FRAC\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"FRAC\", expression "+ishexpr);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("Operand of numeric type expected. Function \"FRAC\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				value= x.AsFloat;
				(UDFResult as EkReportVariable).AsFloat= value-Math.Truncate(value);
				break;
			// ROUND(number [, places]) rounds half away from zero. It works on the absolute value
			// and restores the sign afterwards. Places default to 0.
			case -41:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Functions \"ROUND\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("First operand of numeric type expected in function \"ROUND\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				i= 0;
				if (Args.Length>1)
				{
					if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
						throw new Exception("Second operand type unknown. Function \"ROUND\", expression "+ishexpr);
					t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
					if (t2!=EkDataType.ekdtNumber)
						throw new Exception("Second operand of numeric type expected in function \"ROUND\", expression "+ishexpr);
					UDFArg2Var(Args[1],y,t2);
					i= (int)y.AsInteger;
				}
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				value= x.AsFloat;
				sign= 1;
				// Only the sign is kept aside here; the magnitude is rounded below.
				if (value<0d)
				{
					value= -value;
					sign= -1;
				}
				// For -2.5 with no places, the value becomes 2.5, whole is 2 and frac is 0.5, so
				// the result is -3.
				if (i==0)
				{
					whole= Math.Truncate(value);
					frac= value-whole;
					if (frac>=0.5)
						(UDFResult as EkReportVariable).AsFloat= sign*(whole+1);
					else
						(UDFResult as EkReportVariable).AsFloat= sign*whole;
				}
				else
				{
					// The value is scaled by ipwr(10, i) before rounding. For 1.25 with 1 place,
					// 12.5 gives whole 12 and frac 0.5, so the result is 13 / 10 = 1.3.
					factor= EkRtfBase.EkRtfBase.ipwr(10d,i);
					whole= Math.Truncate(value*factor);
					frac= value*factor-whole;
					if (frac>=0.5)
						(UDFResult as EkReportVariable).AsFloat= sign*(whole+1)/factor;
					else
						(UDFResult as EkReportVariable).AsFloat= sign*whole/factor;
				}
				break;
			// NOW returns the current date and time.
			case -42:
				(UDFResult as EkReportVariable).AsDateTime= DateTime.Now;
				break;
			// DATE passes the current moment through the AsDate setter.
			case -43:
				(UDFResult as EkReportVariable).AsDate= DateTime.Now;
				break;
			// TIME puts the clock time on the OLE Automation day zero, so the ToOADate value of
			// the result is only the fraction of a day; noon gives 0.5.
			case -44:
				now= DateTime.Now;
				(UDFResult as EkReportVariable).AsDateTime= new DateTime(1899,12,30,now.Hour,now.Minute,now.Second,now.Millisecond);
				break;
			// DATETOSTR formats the AsDate value with the culture's short date pattern.
			case -45:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"DATETOSTR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"DATETOSTR\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"DATETOSTR\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsDate.ToShortDateString();
				break;
			// DATETIMETOSTR uses DateTime.ToString with the current culture's default pattern.
			case -46:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"DATETIMETOSTR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"DATETIMETOSTR\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"DATETIMETOSTR\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsDateTime.ToString();
				break;
			// TIMETOSTR has no separate unknown-type check, so an unknown operand gets the
			// date/time mismatch message. The result is the culture's long time string.
			case -47:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"TIMETOSTR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"TIMETOSTR\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= x.AsDateTime.ToLongTimeString();
				break;
			// STRTODATE parses with the current culture. Text that cannot be parsed throws out of
			// this method, since nothing catches it here.
			case -48:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"STRTODATE\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"STRTODATE\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsDate= Convert.ToDateTime(x.AsString);
				break;
			// STRTODATETIME keeps both the date and the time parsed from the text.
			case -49:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"STRTODATETIME\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"STRTODATETIME\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsDateTime= Convert.ToDateTime(x.AsString);
				break;
			// STRTOTIME keeps only the parsed clock time, placed on the OLE Automation day zero
			// like TIME.
			case -50:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"STRTOTIME\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"STRTOTIME\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				dt= Convert.ToDateTime(x.AsString);
				(UDFResult as EkReportVariable).AsDateTime= new DateTime(1899,12,30,dt.Hour,dt.Minute,dt.Second,dt.Millisecond);
				break;
			// YEAR returns the year of the AsDate value through the integer setter.
			case -51:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"YEAR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"YEAR\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"YEAR\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsInteger= x.AsDate.Year;
				break;
			// MONTH returns the month number, 1 to 12, through the integer setter.
			case -52:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"MONTH\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"MONTH\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"MONTH\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsInteger= x.AsDate.Month;
				break;
			// DAY returns the day of the month through the integer setter.
			case -53:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"DAY\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"DAY\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"DAY\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsInteger= x.AsDate.Day;
				break;
			// SYEAR formats the year through FormatFloat with the pattern "0000".
			case -54:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"SYEAR\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"SYEAR\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"SYEAR\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= FormatFloat("0000",x.AsDate.Year);
				break;
			// SMONTH formats the month through FormatFloat with the pattern "00".
			case -55:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"SMONTH\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"SMONTH\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"SMONTH\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= FormatFloat("00",x.AsDate.Month);
				break;
			// SDAY formats the day of the month through FormatFloat with the pattern "00".
			case -56:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"SDAY\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"SDAY\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"SDAY\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= FormatFloat("00",x.AsDate.Day);
				break;
			// DTOS joins the year, month and day pieces in that order, which is the YYYYMMDD
			// layout STOD reads back.
			case -57:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"DTOS\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t==EkDataType.ekdtUnknown)
					throw new Exception("Operand type unknown. Function \"DTOS\", expression "+ishexpr);
				if (t!=EkDataType.ekdtDateTime)
					throw new Exception("Operand of date/time type expected. Function \"DTOS\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				dt= x.AsDate;
				(UDFResult as EkReportVariable).AsString= FormatFloat("0000",dt.Year)+FormatFloat("00",dt.Month)+FormatFloat("00",dt.Day);
				break;
			// STOD needs exactly eight characters. Copy takes positions 1-4 as the year, 5-6 as
			// the month and 7-8 as the day.
			case -58:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("Operand type unknown. Function \"STOD\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("Operand of string type expected. Function \"STOD\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				s= x.AsString;
				if (((s==null)? 0 : s.Length)!=8)
					throw new Exception("Operand of string type YYYYMMDD expected. Function \"STOD\", expression "+ishexpr);
				// Convert.ToInt32 throws on non-digit text, and the DateTime constructor throws on
				// an out-of-range month or day. Neither is caught here.
				year= (ushort)Convert.ToInt32(EkRtfBase.EkRtfBase.Copy(s,1,4));
				month= (ushort)Convert.ToInt32(EkRtfBase.EkRtfBase.Copy(s,5,2));
				day= (ushort)Convert.ToInt32(EkRtfBase.EkRtfBase.Copy(s,7,2));
				(UDFResult as EkReportVariable).AsDate= new DateTime(year,month,day);
				break;
			// FLOATFORMAT(format, number): Args[0] is the format string and Args[1] the value. The
			// FormatFloat output is trimmed.
			case -59:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Function \"FLOATFORMAT\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtString)
					throw new Exception("First operand of string type expected in function \"FLOATFORMAT\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Function \"FLOATFORMAT\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2!=EkDataType.ekdtNumber)
					throw new Exception("Second operand of numeric type expected in function \"FLOATFORMAT\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[1],y,t2);
				value= y.AsFloat;
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsString= FormatFloat(x.AsString,value).Trim();
				break;
			// POWER(base, exponent) uses Math.Pow, so a fractional exponent works; POWER(9, 0.5)
			// gives 3.
			case -60:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Function \"POWER\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("First operand of numeric type expected in function \"POWER\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Function \"POWER\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2!=EkDataType.ekdtNumber)
					throw new Exception("Second operand of numeric type expected in function \"POWER\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[1],y,t2);
				exponent= y.AsFloat;
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				value= x.AsFloat;
				(UDFResult as EkReportVariable).AsFloat= Math.Pow(value,exponent);
				break;
			// INTPOWER takes the exponent through AsInteger and passes it to ipwr with the base.
			case -61:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Function \"INTPOWER\", expression "+ishexpr);
				t= (Args[0] is EkReportVariable)? (Args[0] as EkReportVariable).DataType : FieldType2VarType(Args[0] as EkDataField);
				if (t!=EkDataType.ekdtNumber)
					throw new Exception("First operand of numeric type expected in function \"INTPOWER\", expression "+ishexpr);
				if (!(Args[1] is EkDataField || Args[1] is EkReportVariable))
					throw new Exception("Second operand type unknown. Function \"INTPOWER\", expression "+ishexpr);
				t2= (Args[1] is EkReportVariable)? (Args[1] as EkReportVariable).DataType : FieldType2VarType(Args[1] as EkDataField);
				if (t2!=EkDataType.ekdtNumber)
					throw new Exception("Second operand of integer numeric type expected in functions \"INTPOWER\", expression "+ishexpr);
				y= new EkReportVariable(this);
				y.Local= true;
				UDFArg2Var(Args[1],y,t2);
				i= (int)y.AsInteger;
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				value= x.AsFloat;
				(UDFResult as EkReportVariable).AsFloat= EkRtfBase.EkRtfBase.ipwr(value,i);
				break;
			// IIF(condition, then, else): Args[0] is read as a variable's AsBoolean and picks
			// Args[1] when true or Args[2] when false. Only the chosen branch is type-checked and
			// converted.
			case -62:
				if ((Args[0] as EkReportVariable).AsBoolean)
				{
					i= 1;
					if (Args[1]!=null && !(Args[1] is EkDataField || Args[1] is EkReportVariable))
						throw new Exception("Second operand type unknown. Function \"IIF\", expression "+ishexpr);
				}
				else
				{
					i= 2;
					if (Args[2]!=null && !(Args[2] is EkDataField || Args[2] is EkReportVariable))
						throw new Exception("Third operand type unknown. Function \"IIF\", expression "+ishexpr);
				}
				// A null branch gives an empty string with an Unknown type.
				if (Args[i]!=null)
				{
					y= new EkReportVariable(this);
					y.Local= true;
					t= (Args[i] is EkReportVariable)? (Args[i] as EkReportVariable).DataType : FieldType2VarType(Args[i] as EkDataField);
					UDFArg2Var(Args[i],y,t);
					// The setter is chosen by the branch's type. Any type outside these four
					// leaves UDFResult unwritten.
					if (t==EkDataType.ekdtString)
						(UDFResult as EkReportVariable).AsString= y.AsString;
					else if (t==EkDataType.ekdtNumber)
						(UDFResult as EkReportVariable).AsFloat= y.AsFloat;
					else if (t==EkDataType.ekdtBoolean)
						(UDFResult as EkReportVariable).AsBoolean= y.AsBoolean;
					else if (t==EkDataType.ekdtDateTime)
						(UDFResult as EkReportVariable).AsDateTime= y.AsDateTime;
				}
				else
				{
					(UDFResult as EkReportVariable).AsString= "";
					(UDFResult as EkReportVariable).DataType= EkDataType.ekdtUnknown;
				}
				break;
			// Code -66 requires a boolean first operand and passes its value through as the
			// result. Its messages name IIF.
			case -66:
				if (!(Args[0] is EkDataField || Args[0] is EkReportVariable))
					throw new Exception("First operand type unknown. Function \"IIF\", expression "+ishexpr);
				// The type test is written in the opposite order from the other cases, with the
				// same outcome.
				t= (Args[0] is EkDataField)? FieldType2VarType(Args[0] as EkDataField) : (Args[0] as EkReportVariable).DataType;
				if (t!=EkDataType.ekdtBoolean)
					throw new Exception("First operand of boolean type expected in function \"IIF\", expression "+ishexpr);
				x= new EkReportVariable(this);
				x.Local= true;
				UDFArg2Var(Args[0],x,t);
				(UDFResult as EkReportVariable).AsBoolean= x.AsBoolean;
				break;
			// Codes -67 and -68 are accepted and do nothing.
			case -67:
				break;
			case -68:
				break;
		}
		// Reached only when no case throws.
		PrintRTI("EXIT DoFunctions");
	}

	#endregion

	#endregion
	}
}
