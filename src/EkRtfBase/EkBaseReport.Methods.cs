/*
 * Formats numbers and text using the report's own separator and currency settings. It also records
 * parsed template items in a command stream and turns infix template expressions into nested
 * function-call text. Command stream methods work in save/read pairs: every Save writes a header
 * through CmSaveItemInfo, then a fixed payload, then a back-link through CmSaveItemPos. The
 * matching Read must consume the same slots in the same order after CmReadItemInfo has read the
 * header. Expression text passes from GetNextExprField and GetNextExprOperation into
 * ConvertExpression, which validates token order, reorders by priority and emits the result.
 * Output bytes go through wr and wrBlock to whichever stream SetOutf, SetOutfToTmp or SetOutfToNil
 * selected.
 */
using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Collections;
using System.Threading;

using EkRtfCons;
using EkFunc;

namespace EkRtfBase
{
	partial class EkBaseReport
    {
        #region Helping

        /// <summary>
        /// Copies the report's separator settings into a writable NumberFormatInfo, so formatting
        /// follows the report rather than the thread culture. Callers pass a clone so the thread
        /// culture itself is left unchanged. With AdjustCurrencyFormat false only the decimal and
        /// group separators change, which is what FormatFloat wants. Each assignment is skipped
        /// when the value already matches.
        /// </summary>
        internal void AdjustFormatProvider(NumberFormatInfo AFormat, bool AdjustCurrencyFormat)
        {
            if (String.Compare(AFormat.CurrencyDecimalSeparator, DecimalSeparator) != 0) AFormat.CurrencyDecimalSeparator = DecimalSeparator;
            if (String.Compare(AFormat.CurrencyGroupSeparator, ThousandSeparator) != 0) AFormat.CurrencyGroupSeparator = ThousandSeparator;
            if (String.Compare(AFormat.NumberDecimalSeparator, DecimalSeparator) != 0) AFormat.NumberDecimalSeparator = DecimalSeparator;
            if (String.Compare(AFormat.NumberGroupSeparator, ThousandSeparator) != 0) AFormat.NumberGroupSeparator = ThousandSeparator;

            if (!AdjustCurrencyFormat) return;

            // The pattern numbers copied here use the same numbering as the switches in
            // AddCurrencySymbol and AddNegCurrencySymbol.
            if (String.Compare(AFormat.CurrencySymbol, CurrencyString) != 0) AFormat.CurrencySymbol = CurrencyString;
            if (AFormat.CurrencyPositivePattern != CurrencyFormat) AFormat.CurrencyPositivePattern = CurrencyFormat;
            if (AFormat.CurrencyNegativePattern != NegCurrFormat) AFormat.CurrencyNegativePattern = NegCurrFormat;
        }

		#region extended FormatBuf etc

		/// <summary>
		/// Applies the report's number and currency settings on top of a clone of the current
		/// culture, then delegates to the provider overload.
		/// </summary>
		internal uint FormatBuf(ref StringBuilder Buffer, 
                                string Format, 
                                uint FmtLen, 
                                params string[] Args)
		{
			NumberFormatInfo CurrFormat = Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as NumberFormatInfo;
			AdjustFormatProvider(CurrFormat, true);

			return FormatBuf(ref Buffer, Format, FmtLen, Args, CurrFormat);
		}

		/// <summary>
		/// Translates a printf-style format into one .NET composite item per placeholder and
		/// appends each formatted item to Buffer. A placeholder is
		/// %[index:][-][width|*][.prec|.*]type; for example "%-10.2f" becomes "{0,-10:f2}" and is
		/// applied to Args[j]. "%%" writes one percent sign, and other text is copied through
		/// unchanged. j walks Args in order, a '*' width or precision consumes one extra argument,
		/// and an index before ':' resets j. Returns the whole Buffer length, including any text
		/// that was there before the call.
		/// </summary>
		internal uint FormatBuf(ref StringBuilder Buffer, 
                                string Format, 
                                uint FmtLen, 
                                string[] Args, 
                                IFormatProvider Provider)
		{
			uint i = 1;
			uint j = 0;
			// i is 1-based into Format, hence every Format[(int)i - 1]. A null Format gives BufCnt
			// 0, so only the existing Buffer length is returned.
			uint BufCnt = (Format != null ? (uint)(Format.Length) : 0);
			StringBuilder fmt = new StringBuilder(); 			

			while (i <= BufCnt)
			{
				if (Format[(int)i - 1] == '%') 
				{
					i++;

					// A single '%' as the last character ends the loop without writing anything
					// for it.
					if (i > BufCnt) break;

					if (Format[(int)i - 1] == '%')
					{
						Buffer.Append(Format[(int)i - 1]);
						i++;
						continue;
					}
				
					// fmt is reused for each placeholder. "{0," is kept as exactly three
					// characters so later code can tell from Length whether a width was written.
					fmt.Length = 0;
					fmt.Append("{0,");
					    
					if (Format[(int)i - 1] == '-')
					{
						fmt.Append('-');
						i++;
					}
					  
					// A '*' width takes its text from the next argument. With Args {"5", "42"},
					// "%*d" builds "{0,5:d}" and formats "42".
					if (Format[(int)i - 1] == '*')
					{
						fmt.Append(Args[j]); j++;
						i++;
					}
					else
					{
						// The digit loop stops one short of the last character (i < BufCnt), so
						// the final character is always left for the type letter.
						while ((i < BufCnt) && Char.IsDigit(Format[(int)i - 1])) 
						{
							fmt.Append(Format[(int)i - 1]);
							i++;
						}
					}

					// Reached when the format ends inside a placeholder, as with "%*" at the very
					// end.
					if (i > BufCnt) throw new FormatException("Invalid format string: " + Format);
			
					// Index form such as "%2:s": the digits just read were an argument index, not
					// a width. They are parsed into j and cut off fmt, and width parsing starts
					// again after the colon.
					if (Format[(int)i - 1] == ':')
					{
						i++;
	
						if (fmt.Length > 3)
						{
							// fmt.ToString(3, …) skips "{0," and reads only the digits. "%2:s"
							// sets j to 2, so this placeholder uses Args[2] and the next one uses
							// Args[3].
							j = (uint)Int32.Parse(fmt.ToString(3, fmt.Length - 3));
							fmt.Length = 3;
						}
						else j = 0;

						// Width rules after the index repeat the ones before it: an optional '-',
						// then either '*' or digits.
						if (Format[(int)i - 1] == '-') 
						{
							fmt.Append('-');
							i++;
						}

						if (Format[(int)i - 1]=='*') 
						{
							fmt.Append(Args[j]); j++; 
							i++;
						}
						else 
						{
							while ((i < BufCnt) && Char.IsDigit(Format[(int)i - 1]))
							{
								fmt.Append(Format[(int)i - 1]);
							    i++;
							} 
						}
					}

					// No width was written, so the trailing comma of "{0," is dropped; "%s" ends
					// up as "{0:}".
					if (fmt.Length == 3) fmt.Length = 2;
					if (i > BufCnt) throw new FormatException("Invalid format string: " + Format);

					uint ArgExp;
					int ArgLen;
                    // Precision digits are not copied yet. ArgExp and ArgLen record where they sit
                    // in Format so they can be appended after the type letter, because .NET
                    // expects "f2" rather than "2f". With ".*", ArgExp holds the precision value
                    // itself and ArgLen -1 marks that case.
                    if (Format[(int)i - 1] == '.') 
					{
						i++;

						if (Format[(int)i - 1] == '*')
						{
							ArgExp = Convert.ToUInt32(Args[j]); 
							ArgLen = -1;
							j++; 
							i++;
						}
						else
						{
							// ArgExp = i - 1 turns the 1-based position into the 0-based start
							// index that StringBuilder.Append(string, int, int) expects.
							ArgExp = i - 1;
							while ((i < BufCnt) && Char.IsDigit(Format[(int)i - 1]))
							{
								i++;
							}
							ArgLen = (int)(i - ArgExp - 1); 
						}
					}
					else 
					{
						ArgExp = 0;
						ArgLen = 0;
					}

					fmt.Append(':');
					// Type letters map onto .NET standard format letters: d and u become "d",
					// e/f/g/n keep their case, m becomes currency "c", p and x become hex "X", and
					// s adds nothing. Any other letter throws FormatException.
					switch (Format[(int)i - 1])
					{
						case 'd':
						case 'D':
						case 'u':
						case 'U':
							fmt.Append('d'); 
							break;
						case 'e':
						case 'f':
						case 'g':
						case 'n':
						case 'E':
						case 'F':
						case 'G':
						case 'N':
							fmt.Append(Format[(int)i - 1]);
							break;
						case 'm':
						case 'M':
							fmt.Append('c');
							break;
						case 'p':
						case 'P':
							fmt.Append('X');
							break;
						case 's':
						case 'S':
							break;
						case 'x':
						case 'X':
							fmt.Append('X'); 
							break;
						default :
							throw new FormatException("Invalid format string: " + Format);
					}
					  
					if (ArgLen > 0)
						fmt.Append(Format,(Int32)ArgExp,ArgLen);
					else
						if (ArgLen < 0)
						fmt.Append(ArgExp);
					
					fmt.Append('}');

					// Each item formats a single argument, Args[j], through Provider; j++ then
					// moves on for the next placeholder. Running out of arguments raises
					// IndexOutOfRangeException from the Args access.
					Buffer.AppendFormat(Provider, fmt.ToString(), Args[j]);
					
					j++;

				}
				else
				{
					Buffer.Append(Format[(int)i - 1]);
				}

				i++;
			}

            return (uint)Buffer.Length;
		}


		internal void FmtStr(ref string Result, 
                             string Format, 
                             params string[] Args)
		{
			// Twice the format length is only the starting capacity; the builder grows past it as
			// needed.
			StringBuilder B = new StringBuilder(((Format != null ? Format.Length : 0) * 2));
			FormatBuf(ref B,Format,(uint)(Format != null ? Format.Length : 0),Args);
			Result = B.ToString();
		}

		/// <summary>
		/// Returns the formatted text through FmtStr, which uses the culture-plus-report provider
		/// overload of FormatBuf.
		/// </summary>
		internal string Format(string Format, params string[] Args)
		{
			String result = "";
			
			FmtStr(ref result, Format, Args);
            
			return result;
		}

        #endregion

        /// <summary>
        /// Puts CurrSymbol before or after Value following the CurrencyPositivePattern numbering: 0
        /// "$n", 1 "n$", 2 "$ n", 3 "n $". Any other CurrFormat returns an empty string. Because
        /// "%s" only copies text, the argument order alone decides the layout.
        /// </summary>
        internal string AddCurrencySymbol(string Value,
                                        string CurrSymbol,
                                        byte CurrFormat)
        {
            string result = "";

            switch (CurrFormat)
            {
                case 0: result = Format("%s%s", CurrSymbol, Value); break;
                case 1: result = Format("%s%s", Value, CurrSymbol); break;
                case 2: result = Format("%s %s", CurrSymbol, Value); break;
                case 3: result = Format("%s %s", Value, CurrSymbol); break;
            }

            return result;
        }

        /// <summary>
        /// Uses the provider's currency symbol and positive pattern when it supplies a
        /// NumberFormatInfo. Otherwise it uses the report's CurrencyString and CurrencyFormat. A
        /// pattern with no case in the switch gives the empty result.
        /// </summary>
        internal string AddCurrencySymbol(string Value,
                                            IFormatProvider Provider)
        {
            NumberFormatInfo CurrFormat = Provider == null ? null : Provider.GetFormat(typeof(NumberFormatInfo)) as NumberFormatInfo;

            if (CurrFormat == null)
                return AddCurrencySymbol(Value, CurrencyString, CurrencyFormat);
            else
                return AddCurrencySymbol(Value, CurrFormat.CurrencySymbol, (byte)CurrFormat.CurrencyPositivePattern);
        }


        /// <summary>
        /// Wraps an already positive number text in the sign, brackets and symbol of
        /// CurrencyNegativePattern 0..15; for example, 12 gives "$ -n" and 15 gives "(n $)". Value
        /// must not carry its own minus sign, which is why FloatToStrF formats -Value before
        /// calling here. Patterns with no case return an empty string.
        /// </summary>
        internal string AddNegCurrencySymbol(string Value,
        										string CurrSymbol,
        										byte CurrFormat)
        {
        	string result = "";
        	
        	switch(CurrFormat)
        	{
        		case 0: result = Format("(%s%s)", CurrSymbol, Value); break;
        		case 1: result = Format("-%s%s", CurrSymbol, Value); break;
        		case 2: result = Format("%s-%s", CurrSymbol, Value); break;
        		case 3: result = Format("%s%s-", CurrSymbol, Value); break;
				case 4: result = Format("(%s%s)", Value, CurrSymbol); break;
				case 5: result = Format("-%s%s", Value, CurrSymbol); break;
				case 6: result = Format("%s-%s", Value, CurrSymbol); break;
				case 7: result = Format("%s%s-", Value, CurrSymbol); break;
				case 8: result = Format("-%s %s", Value, CurrSymbol); break;
				case 9: result = Format("-%s %s", CurrSymbol, Value); break;
				case 10: result = Format("%s %s-", Value, CurrSymbol); break;
				case 11: result = Format("%s %s-", CurrSymbol, Value); break;
				case 12: result = Format("%s -%s", CurrSymbol, Value); break;
				case 13: result = Format("%s- %s", Value, CurrSymbol); break;
				case 14: result = Format("(%s %s)", CurrSymbol, Value); break;
				case 15: result = Format("(%s %s)", Value, CurrSymbol); break;
        	}
        	return result;
        }

        /// <summary>
        /// Same fallback as AddCurrencySymbol: the provider's NumberFormatInfo first, otherwise the
        /// report's CurrencyString and NegCurrFormat.
        /// </summary>
        internal string AddNegCurrencySymbol(string Value,
        									IFormatProvider Provider)
        {
            NumberFormatInfo CurrFormat = Provider == null ? null : Provider.GetFormat(typeof(NumberFormatInfo)) as NumberFormatInfo;

            if (CurrFormat == null)
                return AddNegCurrencySymbol(Value, CurrencyString, NegCurrFormat);
            else
                return AddNegCurrencySymbol(Value,CurrFormat.CurrencySymbol, (byte)CurrFormat.CurrencyNegativePattern);
        }

        /// <summary>
        /// Rewrites a custom numeric format in which a comma anywhere means "use grouping" into the
        /// .NET form, where grouping is a comma between digit placeholders. At most one comma is
        /// kept: the first one before the decimal point that has '0' or '#' on both sides. Every
        /// other comma is removed. If none was kept, grouping is restored by prefixing "#," or
        /// inserting "#,#". Formats with an exponent get no grouping. Example: "0.00," loses its
        /// comma because it follows the point, and becomes "#,0.00".
        /// </summary>
        internal string AdjustCommaInFormat(string Format)
        {
            string result = Format;

            bool ValueExp = false;
            bool ThousandSep = false;
            bool CheckThousand = false;
            bool FirstComma = true;

            int k = 0;
            // k counts removed commas so positions in Format can be mapped into the shorter result
            // as PFmt - k - 1. LastThousandPnt is the 1-based position of the last comma seen.
            int LastThousandPnt = 0;

            for (int PFmt = 1; PFmt <= (Format != null ? Format.Length : 0); PFmt++)
            {
                char fc = Format[PFmt - 1];
                switch (fc)
                {
                    // Quoted literal text is skipped whole, so commas inside quotes are left
                    // alone. The for loop's own PFmt++ then steps past the closing quote.
                    case '\'':
                    case '"':
                        {
                            bool flg;
                            do
                            {
                                PFmt++;
                                flg = (PFmt <= (Format != null ? Format.Length : 0)) && Format[PFmt - 1] != fc;
                            } while (flg);
                            break;
                        }
                    case '%':
                        // string.Insert returns a new string and the result here is discarded, so
                        // result keeps the '%' unescaped at this point.
                        result.Insert(PFmt - 1, "\\");
                        PFmt++;
                        break;
                    case ',':
                        LastThousandPnt = PFmt;
                        ThousandSep = true;
                        bool flgSetCheck;
                        // A kept comma must be the first one kept, not at position 1, before any
                        // '.', and between digit placeholders, as in "#,##0.00".
                        if ((FirstComma && !CheckThousand && PFmt != 1) && ((Format[PFmt - 1 - 1] == '0' || Format[PFmt - 1 - 1] == '#') && (PFmt != (Format != null ? Format.Length : 0) && (Format[(PFmt + 1) - 1] == '0' || Format[(PFmt + 1) - 1] == '#'))))
                            flgSetCheck = true;
                        else
                            flgSetCheck = false;
                        if (!flgSetCheck)
                        {
                            // The removal index subtracts k because k earlier commas are already
                            // gone from result.
                            result = result.Remove(PFmt - k - 1, 1);
                            k++;
                        }
                        else
                        {
                            CheckThousand = true;
                        }
                        break;
                    case '.':
                        // Once the decimal point is passed, no later comma can be kept as a
                        // grouping separator.
                        FirstComma = false;
                        break;
                    default:
                        if (fc == 'E' || fc == 'e')
                        {
                            ValueExp = true;
                        }
                        break;
                }
            }
            
            // Grouping was asked for (some comma existed) but none survived. A format starting
            // with a digit placeholder gets "#," in front; otherwise "#,#" goes where the last
            // comma was, shifted back by the k removed characters.
            if (ThousandSep && !CheckThousand && !ValueExp)
            {
                if (result[0] == '0' || result[0] == '#') result = "#," + result;
                else result = result.Insert(LastThousandPnt - k, "#,#");
            }
            
            return result;
        }

        protected internal void SetVarList(EkVarList Value)
		{
			FVarList = Value;
		}

		protected internal void SetTrueValue(string Value)
		{
			if (String.Compare(Value, FTrueValue) == 0) return;
				FTrueValue = Value;
		}

		protected internal void SetFalseValue(string Value)
		{
			if (String.Compare(Value, FFalseValue) == 0) return;
				FFalseValue = Value;
		}

        /// <summary>
        /// Changing the path marks the template as not loaded, so the next ReadFileBody reads the
        /// new file instead of returning early. Setting the same path keeps any loaded buffer.
        /// </summary>
        protected internal void SetInFile(string Value)
        {
            if (String.Compare(Value, FInFile) == 0) return;
                FTmLoaded = false;
            FInFile = Value;
        }

        protected internal void SetOutFile(string Value)
        {
            if (String.Compare(Value, FOutFile) == 0) return;
                FOutFile = Value;
        }

        protected internal void SetOnFinished(EventHandler Value)
        {
            FOnFinished = Value;
        }

        #region Command Stream

        /// <summary>
        /// Appends s to the command string table and returns its index, growing the array by one on
        /// each call; equal strings get separate entries. The stream records only the index, and
        /// CmGetString maps it back.
        /// </summary>
        protected internal int CmStoreString(ref string s)
        {
            int result = (FCmStrings != null ? FCmStrings.Length : 0);
            Array.Resize<string>(ref FCmStrings, result + 1);
            FCmStrings[result] = s;
            return result;
        }

        /// <summary>
        /// Out-of-range indexes, including every index while the table is null, return an empty
        /// string instead of throwing.
        /// </summary>
        protected internal string CmGetString(int n)
        {
            int cnt = (FCmStrings != null ? FCmStrings.Length : 0) - 1;

            return (n > -1 && n <= cnt) ? FCmStrings[n] : "";
        }

        /// <summary>
        /// Writes a three-slot record header: id, the template pointer cmfpnt, and SkipPositions +
        /// 1. Callers pass the number of payload slots they write next, and the extra one covers
        /// the back-link slot that CmSaveItemPos appends, so a reader can skip a whole record.
        /// FCmLastId lets CmSaveBlocItem see what was written last.
        /// </summary>
        protected internal void CmSaveItemInfo(int id, int SkipPositions, int cmfpnt)
        {
            EkCmArrayList f = FCmStream;
            f.Write(id);
            FCmLastId = id;
            SkipPositions++;
            f.Write(cmfpnt);
            f.Write(SkipPositions);
        }

        /// <summary>
        /// Reads the header written by CmSaveItemInfo and moves the template pointer. The old Pnt
        /// goes to FCmLastPnt, Pnt is set to the stored position, and FCmSkip keeps the slot count
        /// of the rest of the record. The stream must be at a record start, and this must run
        /// before any type-specific Read method.
        /// </summary>
        protected internal void CmReadItemInfo()
        {
            EkCmArrayList f = FCmStream;
            FCmLastId = f.Read();
            FCmLastPnt = Pnt;
            int fpnt = f.Read();
            FCmSkip = f.Read();
            Pnt = fpnt;
        }

        /// <summary>
        /// Closes a record by writing the end position of the previous record, then remembers the
        /// position just after this one. Each record therefore links back to the one before it, and
        /// the first link is 0.
        /// </summary>
        protected internal void CmSaveItemPos()
        {
        	FCmStream.Write(FCmPos);
            FCmPos = FCmStream.Position;
        }

        /// <summary>
        /// Reads that back-link as the last slot of a record. Every Read method ends here, which
        /// leaves the stream on the next record.
        /// </summary>
        protected internal void CmReadItemPos()
        {
            FCmPos = FCmStream.Read();
        }


        #region BaseCommandStreamMethods

        protected internal void CmSaveBegin()
        {
            // Begin and end markers carry no payload. -9999 is also the value CreateCmStream and
            // SeekToBeginCmStream put in FCmLastId.
            CmSaveItemInfo(-9999, 0, Pnt);
            CmSaveItemPos();
        }

        protected internal void CmSaveEnd()
        {
            CmSaveItemInfo(-10000, 0, Pnt);
            CmSaveItemPos();
        }

        /// <summary>
        /// Consecutive block items are merged: if the previous record was also a -5 block, only its
        /// template pointer is overwritten instead of writing a new record. Position - 3 reaches
        /// the pointer slot of that [id, pnt, skip, link] record. After the write, +2 steps over
        /// skip and link back to the end, and FCmPos stays valid.
        /// </summary>
        protected internal virtual void CmSaveBlocItem()
        {
            if (CmLastId == -5)
            {
                EkCmArrayList f = CmStream;
                f.Position = CmStream.Position - 3;
                f.Write(Pnt);
                f.Position = f.Position + 2;
            }
            else
            {
                CmSaveItemInfo(-5, 0, Pnt);
                CmSaveItemPos();
            }
        }

        protected internal virtual void CmReadBlocItem()
        {
            CmReadItemPos();
        }


        protected internal virtual void CmSaveBalancedBlocItem()
        {
            CmSaveItemInfo(-10, 0, Pnt);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadBalancedBlocItem()
        {
            CmReadItemPos();
        }


        protected internal virtual void CmSaveTableBegin()
        {
            CmSaveItemInfo(-6, 0, Pnt);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadTableBegin()
        {
            CmReadItemPos();
        }

        protected internal virtual void CmSaveTableEnd()
        {
            CmSaveItemInfo(-7, 0, Pnt);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadTableEnd()
        {
            CmReadItemPos();
        }

        protected internal virtual void CmSaveRawItem(ref string s)
        {
            // Raw text records hold a single string index, matching the skip count of 1.
            CmSaveItemInfo(-16, 1, Pnt);
            CmStream.Write(CmStoreString(ref s));
            CmSaveItemPos();
        }

        protected internal virtual void CmReadRawItem(ref string s)
        {
            int n = CmStream.Read();
            s = CmGetString(n);
            CmReadItemPos();
        }

        #endregion

        #region ScanCommandStreamMethods

        /// <summary>
        /// Scan-family records (-3, -21, -11, -12, -4, -24) share one payload: the OutStr index,
        /// the SPar index and n, which is why SkipPositions is 3. The If record (-23) adds the else
        /// flag and passes 4.
        /// </summary>
        protected internal virtual void CmSaveScanItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-3, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        /// <summary>
        /// n is written as an int but read back as ushort, so only values from 0 to 65535 come back
        /// unchanged.
        /// </summary>
        protected internal virtual void CmReadScanItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }



        protected internal virtual void CmSaveScanWhileItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-21, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadScanWhileItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }



        protected internal virtual void CmSaveIfItem(ref string OutStr, ref string SPar, int n, bool elseflag)
        {
            CmSaveItemInfo(-23, 4, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            int i = 0;
            // The else flag is stored as 1 or 0, and CmReadIfItem treats only 1 as true.
            if (elseflag) i = 1;
            f.Write(i);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadIfItem(ref string OutStr, ref string SPar, ref ushort n, ref bool elseflag)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            elseflag = (f.Read() == 1);
            CmReadItemPos();
        }

        protected internal virtual void CmSaveScanEntryItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-11, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadScanEntryItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }



        protected internal virtual void CmSaveScanFooterItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-12, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadScanFooterItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }


        protected internal virtual void CmSaveEndScanItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-4, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadEndScanItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }



        protected internal virtual void CmSaveEndIfItem(ref string OutStr, ref string SPar, int n)
        {
            CmSaveItemInfo(-24, 3, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref OutStr);
            f.Write(idx);
            idx = CmStoreString(ref SPar);
            f.Write(idx);
            f.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadEndIfItem(ref string OutStr, ref string SPar, ref ushort n)
        {
            EkCmArrayList f = CmStream;
            int idx = f.Read();
            OutStr = CmGetString(idx);
            idx = f.Read();
            SPar = CmGetString(idx);
            n = (ushort)f.Read();
            CmReadItemPos();
        }



        protected internal virtual void CmSaveScanSkipItem(int n)
        {
            // Skip and first-item records carry only n.
            CmSaveItemInfo(-22, 1, Pnt);
            CmStream.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadScanSkipItem(ref ushort n)
        {
            n = (ushort)CmStream.Read();
            CmReadItemPos();
        }

        protected internal virtual void CmSaveScanFirstItem(ushort n)
        {
            CmSaveItemInfo(-26, 1, Pnt);
            CmStream.Write(n);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadScanFirstItem(ref ushort n)
        {
            n = (ushort)CmStream.Read();
            CmReadItemPos();
        }

        #endregion

        #region FieldCommandStreamMethods

        /// <summary>
        /// A field record holds four string indexes, the format number, two format slots whose
        /// meaning depends on that number, then ftype, NField, DefinedType and Defined: 11 payload
        /// slots. Formats 5 and 9 write 0 in the second slot and formats 6, 10 and 11 write 0 in
        /// both, so every listed format gives the same record length, which CmUpdateField relies
        /// on. PrintRTI traces the save only while StartRTInfo is active.
        /// </summary>
        protected internal virtual void CmSaveField(int id, EkRowContent FieldContent)
        {
            PrintRTI("CmSaveField id = " + id.ToString() + " Pnt = " + Pnt.ToString() + " FieldContent.fmt.FmtNumber = " + FieldContent.fmt.FmtNumber.ToString());

            CmSaveItemInfo(id, 11, Pnt);
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref FieldContent.stestf);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.Dalias);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.Field);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.sout);
            f.Write(idx);
            int i = 0;
            
            f.Write(FieldContent.fmt.FmtNumber);
            // FmtNumber must be one of the listed cases; any other value writes no format slots
            // and shifts every later slot for both CmReadField and CmUpdateField.
            switch (FieldContent.fmt.FmtNumber)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 7:
                case 8:
                    f.Write(FieldContent.fmt.Precision);
                    f.Write(FieldContent.fmt.Decimals);
                    break;
                case 5: 
                    f.Write(FieldContent.fmt.ImgFmt);
                    f.Write(i);
                    break;
                case 9: 
                    f.Write(FieldContent.fmt.NDtStr);
                    f.Write(i);
                    break;
				case 6:
				case 10:
					case 11:
                    f.Write(i);
                    f.Write(i);
                    break;
            }

            // Enum values pass through rctypes2int so the stream holds only ints; the readers
            // convert back with int2rctypes.
            f.Write(EkRtfBase.rctypes2int(FieldContent.ftype));
            f.Write(FieldContent.NField);
            f.Write(EkRtfBase.rctypes2int(FieldContent.DefinedType));
            int j = 0;
            if (FieldContent.Defined) j = 1;
            f.Write(j);

            PrintRTI("CmSaveField Position = " + CmStream.Position.ToString());


            CmSaveItemPos();
        }

        /// <summary>
        /// Rewrites the trailing NField, type and Defined slots of a saved field. The +8 skips the
        /// 4 string indexes, the format number, 2 format slots and ftype.
        /// </summary>
        protected internal virtual void CmUpdateField(int n, EkRcTypes tp, bool defined)
        {
            // Reading the header also moves Pnt to the field's stored template pointer and updates
            // FCmLastId and FCmLastPnt. The stream must be positioned at the start of the field
            // record.
            CmReadItemInfo();
            CmStream.Position = CmStream.Position + 8;
            CmStream.Write(n);
            CmStream.Write(EkRtfBase.rctypes2int(tp));
            int i = 0;
            if (defined) i = 1;
            CmStream.Write(i);
            // Reading the back-link leaves the stream at the next record, the same end state as
            // CmReadField.
            CmReadItemPos();
        }

        /// <summary>
        /// Reads the slots in exactly the order CmSaveField wrote them, discarding the padding
        /// slots. FieldContent is assigned only after every slot has been read.
        /// </summary>
        protected internal virtual void CmReadField(ref EkRowContent FieldContent)
        {
            EkCmArrayList f = CmStream;
            EkRowContent fc;
            fc = new EkRowContent();
            int idx = f.Read();
            fc.stestf = CmGetString(idx);
            idx = f.Read();
            fc.Dalias = CmGetString(idx);
            idx = f.Read();
            fc.Field = CmGetString(idx);
            idx = f.Read();
            fc.sout = CmGetString(idx);
            idx = f.Read();
            fc.fmt.FmtNumber = idx;

            switch (idx)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 7:
                case 8:
                    fc.fmt.Precision = f.Read();
                    fc.fmt.Decimals = f.Read();
                    break;
                case 5: 
                    fc.fmt.ImgFmt = f.Read();
                    f.Read();
                    break;
                case 9: 
                    fc.fmt.NDtStr = f.Read();
                    f.Read();
                    break;
				case 6:
				case 10:
					case 11:
                    f.Read();
                    f.Read();
                    break;
            }

            idx = f.Read();
            fc.ftype  = EkRtfBase.int2rctypes(idx);
            fc.NField = f.Read();
            idx = f.Read();
            fc.DefinedType  = EkRtfBase.int2rctypes(idx);
            fc.Defined = (f.Read() == 1);

            FieldContent = fc;

            PrintRTI("CmReadField Position = " + CmStream.Position.ToString());

            CmReadItemPos();
        }

        #endregion

        protected internal virtual void CmSaveExprBeginItem(EkRowContent FieldContent, bool InDocument, bool IsManage, int ScanNum)
        {
            // Like CmSaveField, plus InDocument, IsManage and ScanNum.
            CmSaveItemInfo(-13, 14, Pnt); //12 + 2 for booleans
            EkCmArrayList f = CmStream;
            int idx = CmStoreString(ref FieldContent.stestf);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.Dalias);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.Field);
            f.Write(idx);
            idx = CmStoreString(ref FieldContent.sout);
            f.Write(idx);
            int i = 0;
            f.Write(FieldContent.fmt.FmtNumber);
            switch (FieldContent.fmt.FmtNumber)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 7:
                case 8:
                    f.Write(FieldContent.fmt.Precision);
                    f.Write(FieldContent.fmt.Decimals);
                    break;
                case 5: 
                    f.Write(FieldContent.fmt.ImgFmt);
                    f.Write(i);
                    break;
                case 9: 
                    f.Write(FieldContent.fmt.NDtStr);
                    f.Write(i);
                    break;
                case 6:
                case 10:
                case 11:
                    f.Write(i);
                    f.Write(i);
                    break;
            }
            f.Write(EkRtfBase.rctypes2int(FieldContent.ftype));
            f.Write(FieldContent.NField);
            f.Write(EkRtfBase.rctypes2int(FieldContent.DefinedType));
            i = 0;
            if (FieldContent.Defined) i = 1;
            f.Write(i);
            i = 0;
            if (InDocument) i = 1;
            f.Write(i);
            i = 0;
            if (IsManage) i = 1;
            f.Write(i);
            f.Write(ScanNum);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadExprBeginItem(ref EkRowContent FieldContent, ref bool InDocument, ref bool IsManage, ref ushort ScanNum)
        {
            EkCmArrayList f = CmStream;
            EkRowContent fc;
            fc = new EkRowContent();
            int idx = f.Read();
            fc.stestf = CmGetString(idx);
            idx = f.Read();
            fc.Dalias = CmGetString(idx);
            idx = f.Read();
            fc.Field = CmGetString(idx);
            idx = f.Read();
            fc.sout = CmGetString(idx);
            idx = f.Read();
            fc.fmt.FmtNumber = idx;
            switch (idx)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 7:
                case 8:
                    fc.fmt.Precision = f.Read();
                    fc.fmt.Decimals = f.Read();
                    break;
                case 5: 
                    fc.fmt.ImgFmt = f.Read();
                    f.Read();
                    break;
                case 9: 
                    fc.fmt.NDtStr = f.Read();
                    f.Read();
                    break;
                case 6:
                case 10:
                case 11:
                    f.Read();
                    f.Read();
                    break;
            }
            idx = f.Read();
            fc.ftype = EkRtfBase.int2rctypes(idx);
            fc.NField = f.Read();
            idx = f.Read();
            fc.DefinedType = EkRtfBase.int2rctypes(idx);
            fc.Defined = (f.Read() == 1);
            
            // The three extra slots follow the field layout in save order, and ScanNum comes back
            // as ushort.
            InDocument = (f.Read() == 1);
            IsManage = (f.Read() == 1);
            ScanNum = (ushort)f.Read();

            FieldContent = fc;

            CmReadItemPos();
        }
        
        protected internal virtual void CmSaveExprEndItem()
        {
            CmSaveItemInfo(-14, 0, Pnt);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadExprEndItem()
        {
            CmReadItemPos();
        }
        
        /// <summary>
        /// UDF execution records store five ints in a fixed order; CmReadExecuteUDFItem returns
        /// them as out values in the same order.
        /// </summary>
        protected internal virtual void CmSaveExecuteUDFItem(int udfnumber, int parcount, int iifnumber, int argnumber, int mainudfnumber)
        {
         
            CmSaveItemInfo(-15, 5, Pnt); 
            CmStream.Write(udfnumber);
            CmStream.Write(parcount);
            CmStream.Write(iifnumber);
            CmStream.Write(argnumber);
            CmStream.Write(mainudfnumber);
            CmSaveItemPos();
        }

        protected internal virtual void CmReadExecuteUDFItem(out int udfnumber, out int parcount, out int iifnumber, out int argnumber, out int mainudfnumber)
        {
            EkCmArrayList f = CmStream;
            udfnumber = f.Read();
            parcount = f.Read();
            iifnumber = f.Read();
            argnumber = f.Read();
            mainudfnumber = f.Read();    
            CmReadItemPos();
        }
    
        #endregion

        protected internal void SetOutfToNil()
        {
            FOutf = null;
        } 

        protected internal void SetOutfToTmp()
        {
            // Redirects wr and wrBlock into the temp stream. CreateTmpStream must have run first,
            // otherwise FOutf becomes null.
            FOutf = FTmpStream;
        }

        /// <summary>
        /// Stream mode rewinds the caller's stream and writes into it from the start. File mode
        /// creates or truncates OutFile and records ownership in FOutfCreated, so FreeOutf closes
        /// only files it opened.
        /// </summary>
        protected internal void SetOutf()
        {
            if (UseStream)
            {
                FOutStream.Seek(0, SeekOrigin.Begin);
                FOutf = FOutStream;
            }
            else
            {
                FOutf = new FileStream(OutFile, FileMode.Create);
                    FOutfCreated = true;
            }
        }

        /// <summary>
        /// A caller-supplied stream is never disposed here. It is only rewound, and only when it is
        /// the current output rather than the temp stream.
        /// </summary>
        protected internal void FreeOutf()
        {
            if (!UseStream)
            {
                if (FOutfCreated && FOutf != null)
                {
                    FOutf.Dispose();
                    FOutf = null;
                    FOutfCreated = false;
                }
            }
            else
            {
                if (Object.Equals(FOutf, OutputUserStream))
                    FOutf.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Starts an empty command stream with no strings. With FCmPos at 0, the first record's
        /// back-link is 0.
        /// </summary>
        protected internal void CreateCmStream()
        {
            FCmStream = new EkCmArrayList();
            FCmStrings = null;
                FCmPos = 0;
                FCmLastId = -9999;
        }

        /// <summary>
        /// Releases the stream if present and resets the same state CreateCmStream sets, so a
        /// second call only repeats the resets.
        /// </summary>
        protected internal void FreeCmStream()
        {
            if (FCmStream != null)
            {
                FCmStream.Free();
                FCmStream = null;
            }

            FCmStrings = null;
            
            FCmPos = 0;
            FCmLastId = -9999;
        }

        /// <summary>
        /// Rewinds for a reading pass over the recorded items; FCmPos 0 matches the first back-link
        /// that was written.
        /// </summary>
        protected internal void SeekToBeginCmStream()
        {
            FCmStream.Position = 0;
            FCmLastId = -9999;
            FCmLastPnt = 0;
            FCmPos = 0;
        }

		/// <summary>
		/// An in-memory output gets an in-memory temp stream. Any other output, including a
		/// non-memory caller stream, gets a temp file from CreateTmpFileName, reopened with
		/// FileMode.Create.
		/// </summary>
		protected internal void CreateTmpStream()
		{
			FTmpStream = null;
			FTmpFileName = "";
            if (FUseStream && FOutStream is MemoryStream)
            {
                FTmpStream = new MemoryStream();
            }
            else
            {
                FTmpFileName = CreateTmpFileName();
                    FTmpStream = new FileStream(FTmpFileName, FileMode.Create);
            }
		}

		/// <summary>
		/// The MemoryStream case has no temp file to delete; its path is empty.
		/// </summary>
		protected internal void FreeTmpStream()
		{
			if (FTmpStream != null)
			{
					FTmpStream.Dispose();
					FTmpStream = null;
			}
			if (FUseStream && FOutStream is MemoryStream) return;
				DeleteFile(FTmpFileName);
		}

		protected internal void ResetIifNumber()
		{
			FIifNumber = 0;
		}

		protected internal int GetNextIifNumber()
		{
			// Pre-increments, so after ResetIifNumber the first number handed out is 1.
			FIifNumber++;
			return FIifNumber;
		}

        /// <summary>
        /// Maps a data source reference to an index. A registered alias in ReportData wins;
        /// otherwise a single uppercase letter A..Z gives 0..25 (for example "C" gives 2). Empty,
        /// lowercase or longer unmatched names give -1.
        /// </summary>
        protected internal virtual int CtoN(string c)
        {
            int d = (c != null ? c.Length : 0);
            if (d == 0) return -1;
            
            int FindResult = ReportData.FindAlias(c);
            if (FindResult > -1) return FindResult;
            
            if (d == 1 && String.CompareOrdinal(c, "A") >= 0 && String.CompareOrdinal(c, "Z") <= 0)
                return c[0] - 'A';
            
            return -1;
        }
		
		/// <summary>
		/// Splits s at commas outside quotes and brackets and appends each piece to List. The
		/// pieces are not trimmed: "a, f(b,c), 'x,y'" yields "a", " f(b,c)" and " 'x,y'". Returns
		/// false when a ')' has no opening '(' (the text so far is added and scanning stops) or a
		/// '(' stays open (the unfinished piece is added). Null or blank input adds nothing and
		/// returns true. The quote characters come from the subclass's LeftQuote and RightQuote.
		/// </summary>
		protected internal bool SplitArgs(string s, ref ArrayList List)
		{ 
			bool result = true; 
			string S = s;
            if (S == null) return result;
			// Only the emptiness test uses the trimmed copy; the splitting below works on the
			// original s.
			S = S.Trim();

            int cnt = (S != null ? S.Length : 0);

            if (cnt == 0) return result;

            // The trailing comma flushes the last argument by the same rule as the others.
            s += ",";
            cnt = (s != null ? s.Length : 0);  
            string arg = ""; 
            int LeftCnt = 0; 
            bool QuoteOpen = false; 
            char LQuote = ' ';
 
            int m = 1;

            while (m <= cnt)
            {
                char lc = s[m - 1];   
                if (!QuoteOpen && LeftQuote(lc))
                {
                    QuoteOpen = true; 
                    LQuote = lc;
                    arg = arg + lc;
                }
                else
                    if (QuoteOpen && !RightQuote(LQuote, lc))
                    {
                        arg = arg + lc;
                    }
                    else
                        if (QuoteOpen && RightQuote(LQuote, lc))
                        {
                            QuoteOpen = false; 
                            arg = arg + lc;
                        }
                        else
                        {
                            if (lc == '(') LeftCnt++;
                            if (lc == ')')
                            {
                                LeftCnt--;
                                if (LeftCnt < 0) 
                                { 
                                    result = false; 
                                    List.Add(arg); 
                                    break; 
                                }
                            }
                
                            if (lc == ',' && LeftCnt == 0) 
                            { 
                                List.Add(arg); arg = ""; 
                            } else {
                                arg = arg + lc;
                            }
                        }
                    m++;
            }

            if (LeftCnt > 0) { result = false; List.Add(arg); }

            return result;
		}

		/// <summary>
		/// Recognises a format function around a field expression, NAME(expr[, spec]), by looking
		/// NAME up in FEkFormats after uppercasing it. On a match, s is replaced through ref by
		/// expr alone and the spec fills the returned format. With no match, s is left unchanged
		/// and the default format comes back. Argument count limits come from the format table, and
		/// a bad count or unbalanced brackets throws.
		/// </summary>
		protected internal EkFieldFormat CheckFormat(ref string s)
		{
            EkFieldFormat result = new EkFieldFormat(0, 18, 2, 0, 0);

            int cnt = (s != null ? s.Length : 0);

            if (cnt != 0)
            {
                int p = 1;
                while ((p < cnt) && EkRtfBase.Letter(s[p - 1])) p++;
                if (s[p - 1] == '(' && (p < cnt - 1) && s[cnt - 1] == ')')
                {
                    string ls = s.Substring(0, p - 1).ToUpper();
                    int i = 0;
                    for (; i < FEkFormats.EkBaseFormatsArr.Length; i++)
                    {
                        if (String.Compare(ls, FEkFormats.EkBaseFormatsArr[i].Name) == 0)
                        {
                            result.FmtNumber = FEkFormats.EkBaseFormatsArr[i].Id;
                            break;
                        }
                    }
                    if (result.FmtNumber != 0)
                    {
                        bool precflag = false;
                        int j;
                        string arg;
                        int prec=0;
                        int dec=0;
                        ArrayList arglist = new ArrayList();
                        if (SplitArgs(EkRtfBase.Copy(s, p + 1, cnt - p - 1), ref arglist))
                        {
                            j = arglist.Count;
                            if (j < FEkFormats.EkBaseFormatsArr[result.FmtNumber].ArgMin)
                                throw new Exception("Illegal format function use: " + s + " - number of arguments is less than minimum required");
                            if (j > FEkFormats.EkBaseFormatsArr[result.FmtNumber].ArgMax)
                                throw new Exception("Illegal format function use: " + s + " - number of arguments is more than maximum allowed");
                        }
                        else
                        {
                            throw new Exception("Wrong number of brackets in format function " + s);
                        }

                        // From here on, the caller's s holds only the first argument.
                        s = arglist[0] as string; 
                        if (j == 2) 
                        {
                            precflag = true;
                            arg = arglist[1] as string;
                        }
                        else
                        {
                            arg = "";
                        }

                        // For float formats and image format 5, the spec may be "dec" or
                        // "prec:dec". Spaces are allowed, and the colon may be neither first nor
                        // last. For example, " 10:2" gives prec 10 and dec 2, while " 3" gives dec
                        // 3; any other text throws.
                        if ((FEkFormats.EkBaseFormatsArr[result.FmtNumber].IsFloat || result.FmtNumber == 5) && precflag)
                        { 
                            i = 1;
                            for (; i <= (arg != null ? arg.Length : 0); i++)
                            {
                                if (!EkRtfBase.Digit(arg[i - 1]) && arg[i - 1] != ' ' && (arg[i - 1] != ':' || i <= 1 || i >= arg.Length))
                                {
                                    throw new Exception("Illegal use of format function " + s + " - cannot understand argument " + arg);
                                }
                            } 

                            if (EkRtfBase.Pos(":", arg) > 1)
                            {
                                prec = Convert.ToInt32(EkRtfBase.Copy(arg, 1, EkRtfBase.Pos(":", arg) - 1));
                                dec = Convert.ToInt32(EkRtfBase.Copy(arg, EkRtfBase.Pos(":", arg) + 1, arg.Length));
                            }
                            else
                            {
                                dec = Convert.ToInt32(arg);
                            }
                        }

                        switch (result.FmtNumber)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                                {
                                    // Decimals changes only when a spec was given, and Precision
                                    // only when a positive prec came before the colon; otherwise
                                    // the initial values stay.
                                    if (precflag) result.Decimals = dec;
                                    if (precflag && prec > 0) 
                                    { 
                                        result.Precision = prec; 
                                    }
                                    break;
                                }
                            case 4://FormatCurrency
                                {
                                    // Without a spec, the currency format uses the report's
                                    // CurrencyDecimals instead of the initial value.
                                    result.Decimals = (!precflag) ? CurrencyDecimals : dec;
                                    if (precflag && prec > 0) 
                                    { 
                                        result.Precision = prec;
                                    }
                                    break;
                                }
                            case 5://FormatImg
                                {
                                    // ImgFmt takes prec when "prec:dec" has a positive prec,
                                    // otherwise dec, otherwise 0.
                                    result.ImgFmt = 0;
                                    if (precflag) result.ImgFmt = dec;
                                    if (precflag && prec > 0)
                                    {
                                        result.ImgFmt = prec;
                                    }
                                    break;
                                }
                            case 6:
                                break;
                            case 7:
                            case 8:
                                {
                                    if (precflag) result.Decimals = dec;
                                    if (precflag && prec > 0) 
                                    {
                                        result.Precision = prec;
                                    }
                                    break;
                                }
                            case 9:
                                // The second argument goes into the command string table and
                                // NDtStr keeps its index; without a second argument an empty
                                // string is stored.
                                result.NDtStr = CmStoreString(ref arg);
                                break;
                            case 10:
                                break;
                            case 11:
                                break;
                        }
                    }
                }
            }
            return result;
		}

		/// <summary>
		/// Reads year, month and day at fixed 1-based offsets 2, 7 and 10, which is the
		/// brace-wrapped date literal that GetNextExprField classifies as 5. Prints it as a short
		/// date in the current culture. Non-numeric parts or an impossible date throw.
		/// </summary>
		protected internal string DateConstToStr(string s)
		{
			return (new DateTime(Convert.ToInt32(EkRtfBase.Copy(s, 2, 4)),
							     Convert.ToInt32(EkRtfBase.Copy(s, 7, 2)), 
							     Convert.ToInt32(EkRtfBase.Copy(s, 10, 2)))).ToShortDateString();
		}

		/// <summary>
		/// Reads one operator from the front of ex, which is trimmed in place, into nextop and
		/// leaves the rest in tail. Two-character operators are tried first so "&lt;=" is not split
		/// into "&lt;" and "=". With Unary set, '+' and '-' come back as "u+" and "u-". Returns
		/// false with nextop empty for anything else, including an empty ex.
		/// </summary>
		protected internal bool GetNextExprOperation(ref string ex,
										   ref string nextop, 
										   ref string tail,  
										   bool Unary)
		{
			bool result = false;
			ex = ex.Trim();
			int exprlen = (ex != null ? ex.Length : 0);
			nextop = "";
			tail = ex;
            if (exprlen >= 1)
            {
                if (exprlen > 1)
                {
                    string s = EkRtfBase.Copy(ex, 1, 2);
                    if (String.Compare(s, ":=") == 0 || String.Compare(s, "&&") == 0 || String.Compare(s, "||") == 0 || String.Compare(s, "<=") == 0 || String.Compare(s, ">=") == 0 || String.Compare(s, "<>") == 0 || String.Compare(s, "!=") == 0)
                    {
                        nextop = s; 
                        tail = ""; 
                        if (exprlen > 2) tail = EkRtfBase.Copy(ex, 3, exprlen - 2);
                        return true;
                    }
                }

                char sc = ex[0];
                switch (sc)
                {
                    case '!':
                    case '%':
                    case '(':
                    case ')':
                    case '*':
                    case '+':
                    case '-':
                    case '/':
                    case '<':
                    case '=':
                    case '>':
                        {
                            nextop = sc.ToString(); tail = "";
                            if (exprlen > 1) tail = EkRtfBase.Copy(ex, 2, exprlen - 1);

                            if (Unary && (sc == '+' || sc == '-')) nextop = "u" + nextop;

                            result = true;
                            break;
                        }
                    // These characters begin operands or literals, not operators, so they fall
                    // through with the result still false.
                    case '"':
                    case '#':
                    case '$':
                    case '&':
                    case '\'':
                    case ',':
                    case '.':
                        break;
                }
            }
            return result;
		}

		/// <summary>
		/// Reads one operand from the front of ex, which is trimmed in place, into nextfield and
		/// leaves the rest in tail. The return value gives its kind: 5 date literal, 4 TRUE/FALSE,
		/// 2 number, 3 quoted string, 0 name (also the left side of ":="), 1 function call with
		/// balanced brackets, -2 "alias:name" or "alias:(digits)", -1 the same with a dot. -13
		/// means ex starts with '(', '-', '+' or '!' so an operator must be read first, and -5
		/// means nothing fits.
		/// </summary>
		protected internal int GetNextExprField(ref string ex, 
                                      ref string nextfield, 
                                      ref string tail, 
                                      bool DotAsColon)
		{
			int result = -5; 
			ex = ex.Trim();
            int exprlen = (ex != null ? ex.Length : 0);
			nextfield = "";
			tail = ex;
			// A leading ')', ':', comparison or multiplicative character cannot start an operand,
			// so the result stays -5 and tail holds all of ex.
			if (exprlen < 1 || ex[0] == ')' || ex[0] == ':' || ex[0] == '<' || ex[0] == '>' || ex[0] == '=' || ex[0] == '*' || ex[0] == '/' || ex[0] == '%')
			{
				tail = ex;
			} 
			else if (exprlen >= 12 && ex[0] == '{' && ex[11] == '}' && EkRtfBase.Digit(ex[1]) && EkRtfBase.Digit(ex[2]) && EkRtfBase.Digit(ex[3]) && EkRtfBase.Digit(ex[4]) && ex[5] == '-' && EkRtfBase.Digit(ex[6]) && EkRtfBase.Digit(ex[7]) && ex[8] == '-' && EkRtfBase.Digit(ex[9]) && EkRtfBase.Digit(ex[10]))
			{
				// Date literal: '{', four digits, '-', two digits, '-', two digits, '}'. The
				// braces stay in nextfield.
				result = 5;
				nextfield = EkRtfBase.Copy(ex, 1, 12);
				tail = ""; 
				if (exprlen > 12) tail = EkRtfBase.Copy(ex, 13, exprlen - 12);
			} 
			else if (exprlen >= 4 && String.Compare(EkRtfBase.Copy(ex, 1, 4).ToUpper(), "TRUE") == 0)
			{
				// The keywords are matched on their first four or five characters, ignoring case,
				// and returned in uppercase.
				result = 4;
				nextfield = "TRUE";
                tail = "";
                if (exprlen > 4) tail = EkRtfBase.Copy(ex, 5, exprlen - 4);
			} 
			else if (exprlen >= 5 && String.Compare(EkRtfBase.Copy(ex, 1, 5).ToUpper(), "FALSE") == 0)
			{
				result = 4;
				nextfield = "FALSE";
				tail = "";
				if (exprlen > 5) tail = EkRtfBase.Copy(ex, 6, exprlen - 5);
			} 
			else
			{
				//ищем число
				int l = 1;
				bool flpnt = false, flexp = false, flsign = false, fdigsgn = false;
				bool endnumber = false;
				bool numberflag = true;
				bool notnumber;
				bool inquote = false;

                // A number may start with a digit, '.', '+' or '-'. The loop accepts digits, one
                // '.', and an 'E' or 'e' exponent with an optional sign; the first other character
                // ends it. Example "12.5+x": the '.' is taken after "12", the '5' after it sets
                // flpnt, and '+' ends the scan with l = 5. The result is nextfield "12.5", tail
                // "+x" and return value 2. A leading sign stays part of the number, so "-5" also
                // returns 2.
                char ch = ex[0];
				switch (ch)
				{
					case '.':
					case '+':
					case '-':
						notnumber = false;
						break;
					default:
						notnumber = !EkRtfBase.Digit(ch); break;
				}

                char prevch;
                int p;
				if (!notnumber)
				{
					for (p = 2; p <= exprlen; p++)
					{
						prevch = ch;
						ch = ex[p - 1];
						l = p;
						if (!flexp)
						{
                            if ((EkRtfBase.Digit(prevch) || p == 2) && !flpnt && (EkRtfBase.Digit(ch) || ch == '.' || ch == 'E' || ch == 'e')) continue;
							if ((EkRtfBase.Digit(prevch) || p == 2) && flpnt && (EkRtfBase.Digit(ch) || ch == 'E' || ch == 'e')) continue;
							if (prevch == '.' && !flpnt && EkRtfBase.Digit(ch))
							{
								flpnt = true; 
								continue;
							}

							if ((prevch == 'E' || prevch == 'e') && (EkRtfBase.Digit(ch) || ch == '+' || ch == '-'))
							{
								flexp = true; 
								continue;
							}
							// The scan counts as a number only if the character before the stop is
							// a digit, so "-x" is not read as a number.
							if (!EkRtfBase.Digit(prevch)) numberflag = false;
							endnumber = true;	 
							break;
						}

                        // Inside the exponent, digits may follow digits, and one sign may follow
                        // before the first digit; anything else ends the number.
                        if (EkRtfBase.Digit(prevch) && EkRtfBase.Digit(ch)) flsign = true; else
							if (!flsign && !fdigsgn && (prevch == '+' || prevch == '-') && EkRtfBase.Digit(ch)) fdigsgn = true; 
						else 
						{
                            if (!EkRtfBase.Digit(prevch)) numberflag = false; 
							endnumber = true; 
							break;
						}
					}
		
					// The scan reached the end of ex, so the whole text is a number only if it
					// ends in a digit.
					if (!endnumber && !EkRtfBase.Digit(ch)) numberflag = false;

					if (numberflag)
					{
						if (endnumber)
						{
							nextfield = EkRtfBase.Copy(ex, 1, l - 1); tail = EkRtfBase.Copy(ex, l, exprlen - l + 1);
						} 
						else
						{
							nextfield = ex;
								tail = "";
						}
						return 2;
					}
				}

                //ищем строку
                char quote;
                
				// Quoted string: it ends at the matching RightQuote, and both quotes stay in
				// nextfield. An unterminated quote falls through to the checks below.
				if (exprlen > 1 && LeftQuote(ex[0]))
				{
					inquote = false; 
					quote = ' ';
		
					for (p = 1; p <= exprlen; p++)
					{
						ch = ex[p - 1];
						if (!inquote && LeftQuote(ch))
						{
							inquote = true; 
							quote = ch;
						}
						else if (inquote && RightQuote(quote, ch))
						{
							inquote = false; 
							nextfield = EkRtfBase.Copy(ex, 1, p); 
							tail = "";

							if (p < exprlen) tail = EkRtfBase.Copy(ex, p + 1, exprlen - p);
							break;
						}
					}
		
					if (!inquote)
					{
						return 3;
					}
				}
		
				prevch = ex[0];
				ch = prevch;
				l = 1;
				numberflag = true;
				endnumber = false;
		
				// A name starts with a letter, a character whose encoded byte is 192..255, or '_',
				// and may continue with digits and spaces. Example "abc+1" stops at '+', giving
				// nextfield "abc", tail "+1" and result 0. A space directly before the stopping
				// character clears numberflag, so that text is not taken as a plain name.
				if (EkRtfBase.Letter(prevch) || Letter192_255(prevch) || prevch == '_')
				{
					for (p = 2; p <= exprlen; p++)
					{
						prevch = ch;
						ch = ex[p - 1];
						l = p;

						if (!(EkRtfBase.Letter(ch) || Letter192_255(ch) || ch == '_' || ch == ' ' || EkRtfBase.Digit(ch)))
						{
							if (prevch == ' ') numberflag = false;
							endnumber = true;
							break;
						}
					}
		            
                    if (!endnumber && ch == ' ') numberflag = false;
		
					if (numberflag && ch != '(' && ch != ':' && ch != '.')
					{
						if (endnumber)
						{
							nextfield = EkRtfBase.Copy(ex, 1, l - 1); 
								tail = EkRtfBase.Copy(ex, l, exprlen - l + 1);
						} else 
						{
							nextfield = ex; 
								tail = "";
						}
						return 0;
					}
		
					// Function call: the '(' must follow a name character directly. leftcnt counts
					// nesting outside quotes, and nextfield runs through the matching ')', so
					// "f(a,(b))*2" gives "f(a,(b))" with tail "*2". If the brackets never close,
					// the checks below apply instead.
					if (endnumber && ch == '(' && exprlen > l &&
                        (EkRtfBase.Letter(prevch) || Letter192_255(prevch) || prevch == '_' || EkRtfBase.Digit(prevch))
						)
					{
						bool parmsflag = true;
		
						int leftcnt=1;
						inquote = false; 
						quote = ' ';
						l++;
                        for (p = l; p <= exprlen; p++)
                        {
                            ch = ex[p - 1];
                                l = p;
                                if (!inquote && LeftQuote(ch))
                                {
                                    inquote = true;
                                    quote = ch;
                                }
                                else if (inquote)
                                {
                                    if (RightQuote(quote, ch)) inquote = false;
                                }
                                else
                                {
                                    if (ch == '(') leftcnt++;
                                    if (ch == ')') leftcnt--;
                                    if (leftcnt == 0)
                                    {
                                        break;
                                    }
                                }
						}
						if (leftcnt > 0) parmsflag = false;
						if (parmsflag)
						{
							nextfield = EkRtfBase.Copy(ex, 1, l);
							tail = ""; 
							if (l < exprlen) tail = EkRtfBase.Copy(ex, l + 1, exprlen - l);
							return 1;
						}
					}

					// Alias reference: a ':' or '.' right after the name. If a name character
					// follows the separator, the field runs to the next other character, so
					// "A:Total" gives -2.
					if (endnumber && (ch == ':' || ch == '.') && (EkRtfBase.Letter(prevch) || Letter192_255(prevch) || prevch == '_' || EkRtfBase.Digit(prevch)))
					{
						char sep = ch; 
						if (exprlen > l) ch = ex[l];						
                        if (exprlen > l && (EkRtfBase.Letter(ch) || Letter192_255(ch) || ch == '_' || EkRtfBase.Digit(ch)))
						{
							bool varflag = false; 
							l++; 
							endnumber = false;
							for (p = l; p <= exprlen; p++)
							{
								ch = ex[p - 1];
								l = p;
								if (EkRtfBase.Letter(ch) || Letter192_255(ch) || ch == '_' || EkRtfBase.Digit(ch) || ch == ' ')
								{
									varflag = true;
								} 
								else 
								{
									endnumber = true; 
									break;
								}
							}
							if (varflag)
							{
								tail = "";
								if (endnumber)
								{
									nextfield = EkRtfBase.Copy(ex, 1, l - 1);
									tail = EkRtfBase.Copy(ex, l, exprlen - l + 1);
								} 
								else
								{
									nextfield = EkRtfBase.Copy(ex, 1, l);
									if (l < exprlen) tail = EkRtfBase.Copy(ex, l + 1, exprlen - l);
								}

								if (sep == ':')
								{
                                    result = -2;
								} 
								else 
								{
                                    result = -1;
								}

                                // DotAsColon turns "A.Total" into "A:Total" and reports -2, so
                                // callers see one form. Pos finds the separator because name
                                // characters never include '.'.
                                if (DotAsColon && sep == '.')
                                {
                                    result = -2;
                                    int repPnt = EkRtfBase.Pos(".", nextfield);
                                    char[] rc = nextfield.ToCharArray();
                                    rc[repPnt - 1] = ':';
                                    nextfield = new string(rc);
                                }

                                return result;
							}
						} 
						else
						{
							// No name follows the separator. For "x:=1" the name "x" alone is
							// returned with result 0 and tail ":=1", so ":=" is read next as an
							// operator.
							if (exprlen > l + 1 && ch == '=')
							{
								nextfield = EkRtfBase.Copy(ex, 1, l - 1); tail = EkRtfBase.Copy(ex, l, exprlen - l + 1);
								return 0;
							} 
							else 
								if (exprlen > l + 1 && ch == '(')
							{
								bool varflag = false; 
								// l += 2 steps over the separator and '('. Only digits may follow,
								// and they must be closed by ')', as in "A:(12)".
								l += 2;
								for (p = l; p <= exprlen; p++)
								{
									ch = ex[p-1];
										l = p;
										if (EkRtfBase.Digit(ch))
										{
											varflag = true;
										} 
										else 
										{
											break;
										}
								}
								if (ch != ')') varflag = false;
								if (varflag)
								{
									nextfield = EkRtfBase.Copy(ex, 1, l); 
									tail = "";
									if (l < exprlen) tail = EkRtfBase.Copy(ex, l + 1, exprlen - l);
									if (sep == ':')
									{
										result = -2;
									} else 
									{
                                        result = -1;
									}

                                    if (DotAsColon && sep == '.')
                                    {
                                        result = -2;
                                        int repPnt = EkRtfBase.Pos(".", nextfield);
                                        char[] rc = nextfield.ToCharArray();
                                        rc[repPnt - 1] = ':';
                                        nextfield = new string(rc);
                                    }

									return result; 
								}
							}
						}
					}
				} 

				// None of the operand forms matched. A leading '(', sign or '!' means an operator
				// comes first, which ConvertExpression reads through GetNextExprOperation;
				// anything else stays -5.
				if (ex[0] == '(' || ex[0] == '-' || ex[0] == '+' || ex[0] == '!')
				{
					result = -13;
				}
            }
            
            return result;
		}

		/// <summary>
		/// Converts an infix expression into nested function-call text. It alternates
		/// GetNextExprField and GetNextExprOperation over ex, checks each token against the one
		/// before it, and stores the tokens in infix. It then reorders them into postfix by
		/// priority with opstack and folds postfix back into text with argstack. Each operator is
		/// replaced by the identifier that EkMathIDs and EkSysIDs map it to. Syntax errors throw
		/// with the text read so far in s, and the stacks and lists are freed in every case.
		/// </summary>
		protected internal string ConvertExpression(ref string ex, bool DotAsColon)
		{
			int LeftBracketCount, k;
			string s, arg, next, nextop, oldnextop, rest, errpos, nextfunction, ident;
			bool unary, afteroperand, oper;
			string result;
			char ch;

			EkExpression infix = new EkExpression();
			EkExpression postfix = new EkExpression();
			EkOperand ekop;

			EkOperationStack opstack  = new EkOperationStack();
			EkOperationStack argstack = new EkOperationStack();

			try
			{
				s = "";
				LeftBracketCount = 0; 
				next = "";
				nextop = " "; 
				oldnextop = " ";
				arg = "";
				rest = "";
				afteroperand = false; 
				oper = true; 
				unary = true;
	
				// The first token decides how the expression opens: either an operand, or (kind
				// -13) one of u+, u-, '!' or '(', the only operators allowed to start an
				// expression. unary starts true so a leading sign reads as u+ or u-.
				int kwdtype = GetNextExprField(ref ex, ref next, ref arg, DotAsColon);
				if (kwdtype == -5) throw new Exception("Cannot process an expression: " + ex);
				if (kwdtype == -13)
				{
					oper = false;
					if (!GetNextExprOperation(ref ex, ref nextop, ref arg, unary)) {
						throw new Exception("Cannot process an expression: " + ex); 
					}
				}

				if (!oper)
				{
					if (String.Compare(nextop, "u+") != 0 && String.Compare(nextop, "u-") != 0 && String.Compare(nextop, "!") != 0 && String.Compare(nextop, "(") != 0) 
						throw new Exception("Cannot process an expression: " + ex);
				}
	
				errpos = " error at the beginning ";
				bool flagWhile = false; 
	
	
				do
				{
					//включить следующий операнд
					if (oper)
					{
						// Two operands in a row, or an operand straight after ')', are rejected.
						if (afteroperand) throw new Exception("Cannot process an expression: " + ex + errpos + s + " operation expected");
						if (String.Compare(nextop, ")") == 0) throw new Exception("Cannot process an expression: " + ex + errpos + s + " operation expected");
						s = s + next;
						infix.Add(next, true, 0, false, false, false, 0, kwdtype);
						unary = false;

					} 
					else //включить следующую операцию
					{
						if (afteroperand)
						{
							if (String.Compare(nextop, "!") == 0 || String.Compare(nextop, "(") == 0)
							{
								throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
							}
						}

						// Adjacency rules, checked when the previous token was also an operator
						// (oldnextop). After arithmetic, only '(', u+ or u- may follow. After &&
						// or ||, only '!' or '('. After a comparison or ":=", only '(' or a sign.
						// After a sign, only '('. After '!', only '!' or '('. After '(', only a
						// sign, '!' or '('. After ')', anything except those four.
						if (!afteroperand)
						{
							//транслируем следующую операцию, действуя по синтаксическим правилам
							
                            if (oldnextop[0] == '*' || oldnextop[0] == '/' || oldnextop[0] == '%' || oldnextop[0] == '+' || oldnextop[0] == '-')
							{
								if (String.Compare(nextop, "&&") == 0 || String.Compare(nextop, "||") == 0 || String.Compare(nextop, "<=") == 0 || String.Compare(nextop, "=>") == 0 || String.Compare(nextop, ">=") == 0 || String.Compare(nextop, "<>") == 0 || String.Compare(nextop, "!=") == 0 || String.Compare(nextop, ":=") == 0 || nextop[0] == '*' || nextop[0] == '/' || nextop[0] == '%' || nextop[0] == '=' || nextop[0] == '<' || nextop[0] == '>' || nextop[0] == '!' || nextop[0] == '+' || nextop[0] == '-' || String.Compare(nextop, ")") == 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, "&&") == 0 || String.Compare(oldnextop, "||") == 0)
							{
								if (String.Compare(nextop, "!") != 0 && String.Compare(nextop, "(") != 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, "<") == 0 || String.Compare(oldnextop, ">") == 0 || String.Compare(oldnextop, "=") == 0 || String.Compare(oldnextop, "<=") == 0 || String.Compare(oldnextop, ">=") == 0 || String.Compare(oldnextop, "=>") == 0 || String.Compare(oldnextop, "<>") == 0 || String.Compare(oldnextop, "!=") == 0 || String.Compare(oldnextop, ":=") == 0)
							{
								if (String.Compare(nextop, "(") != 0 && String.Compare(nextop, "u+") != 0 && String.Compare(nextop, "u-") != 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, "u+") == 0 || String.Compare(oldnextop, "u-") == 0)
							{
								if (String.Compare(nextop, "(") != 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, "!") == 0) 
							{
								if (String.Compare(nextop, "!") != 0 && String.Compare(nextop, "(") != 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, "(") == 0)
							{
								if (String.Compare(nextop, "u+") != 0 && String.Compare(nextop, "u-") != 0 && String.Compare(nextop, "!") != 0 && String.Compare(nextop, "(") != 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}

							if (String.Compare(oldnextop, ")") == 0)
							{
								if (String.Compare(nextop, "u+") == 0 || String.Compare(nextop, "u-") == 0 || String.Compare(nextop, "!") == 0 || String.Compare(nextop, "(") == 0)
								{
									throw new Exception("Cannot process an expression: " + ex + errpos + s + " \"" + nextop + "\" not expected");
								}
							}
						}	          
						
						unary = false;

                        //добавляем операцию
						ekop.Text = nextop; 
						ekop.IsOperand = false; 
						ekop.ArgsNeed = 0; 
						ekop.ReqBoolArg = false;
						ekop.AllowBoolArg = false; 
						ekop.RetBoolRes = false; 
						ekop.Priority = 0; 
						ekop.Fldnum = 0;

						// Priorities from low to high: '(' 0, ')' 1, ":=" 2, && and || 3; '=',
						// "<>" and "!=" 4; '<', '>', "<=" and ">=" 5; binary + and - 6; *, / and %
						// 7; '!' and signs 8. ArgsNeed is how many operands the folded call takes,
						// and brackets take none.
						if (String.Compare(nextop, "&&") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = true; 
							ekop.AllowBoolArg = true;
							ekop.RetBoolRes = true; 
							ekop.Priority = 3;
						}

						if (String.Compare(nextop, "||") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = true; 
							ekop.AllowBoolArg = true;
							ekop.RetBoolRes = true; 
							ekop.Priority = 3;
						}

						if (String.Compare(nextop, "<=") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = false; 
							ekop.AllowBoolArg = false;
							ekop.RetBoolRes = true; 
							ekop.Priority = 5;
						}

						if (String.Compare(nextop,"=>") == 0 || String.Compare(nextop, ">=") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = false; 
							ekop.AllowBoolArg = false;
							ekop.RetBoolRes = true; 
							ekop.Priority = 5;
						}

						if (String.Compare(nextop, "<>") == 0 || String.Compare(nextop, "!=") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = false; 
							ekop.AllowBoolArg = true;
							ekop.RetBoolRes = true; 
							ekop.Priority = 4;
						}

						if (String.Compare(nextop, ":=") == 0)
						{
							ekop.ArgsNeed = 2; 
							ekop.ReqBoolArg = false; 
							ekop.AllowBoolArg = true;
							ekop.RetBoolRes = false; 
							ekop.Priority = 2;
						}

						if (String.Compare(nextop, "u-") == 0 || String.Compare(nextop, "u+") == 0)
						{
							ekop.ArgsNeed = 1; 
							ekop.ReqBoolArg = false; 
							ekop.AllowBoolArg = false;
							ekop.RetBoolRes = false; 
							ekop.Priority = 8;
						} 

                        if (nextop.Length == 1)
						switch (nextop[0])
						{
							case '!':
							{
								ekop.ArgsNeed = 1; 
								ekop.ReqBoolArg = true; 
								ekop.AllowBoolArg = true;
								ekop.RetBoolRes = true; 
								ekop.Priority = 8;
								break;
							}

							case '%':
							case '*':
							case '/':
							{
								ekop.ArgsNeed = 2; 
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false;
								ekop.RetBoolRes = false; 
								ekop.Priority = 7; 
								// After a binary arithmetic or comparison operator the next '+' or
								// '-' is a sign, so unary is set again here and in the cases
								// below.
								unary = true;
								break;
							}

							case '+':
							case '-':
							{
								ekop.ArgsNeed = 2; 
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false;
								ekop.RetBoolRes = false; 
								ekop.Priority = 6; 
								unary = true;
								break;
							}

							case '(':
							{
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false; 
								ekop.RetBoolRes = false;
								ekop.Priority = 0; 
								LeftBracketCount++; 
								unary = true;
								break;
							}

							case ')':
							{
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false; 
								ekop.RetBoolRes = false;
								ekop.Priority = 1; 

								// A ')' with no open '(' fails as soon as it is seen; an unclosed
								// '(' is caught after the loop.
								LeftBracketCount--; 
								if (LeftBracketCount < 0) 
								{
									throw new Exception("Cannot process an expression: " + ex + " - number of \")\" is more than number of \"(\" brackets");
								}
								break;
							}

							case '>':
							{
								ekop.ArgsNeed = 2; 
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false;
								ekop.RetBoolRes = true; 
								ekop.Priority = 5; 
								unary = true;
								break;
							}

							case '<':
							{
								ekop.ArgsNeed = 2; 
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = false;
								ekop.RetBoolRes = true; 
								ekop.Priority = 5; 
								unary = true;
								break;
							}

							case '=':
							{
								ekop.ArgsNeed = 2; 
								ekop.ReqBoolArg = false; 
								ekop.AllowBoolArg = true; 
								ekop.RetBoolRes = true;
								ekop.Priority = 4; 
								unary = true;
								break;
							}
						}

                        infix.Add(ekop);										
					}
				
					errpos = " error after ";

					// arg holds the unread tail from the last reader call. Its first character
					// picks the next reader: an operator character goes to GetNextExprOperation,
					// anything else to GetNextExprField. afteroperand records whether the token
					// just stored was an operand, and an empty tail ends the loop.
					if (arg.Length > 0)
                    { 
						ch = arg[0];
						rest = arg;
						afteroperand = oper;
						switch (ch)
						{
							case '*':
							case '/':
							case '%':
							case '+':
							case '-':
							case '&':
							case '|':
							case '!':
							case '(':
							case ')':
							case '<':
							case '>':
							case '=':
							case ':':
							{
								oldnextop = nextop; 

								if (!GetNextExprOperation(ref rest, ref nextop, ref arg, unary)) 
									throw new Exception("Cannot process an expression: " + ex + " error after " + s);

								oper = false;

								break;
							}
					
							default:
							{
								kwdtype = GetNextExprField(ref rest, ref next, ref arg, DotAsColon);
								if (kwdtype == -5) 
								{
									throw new Exception("Cannot process an expression: " + ex + " error after " + s);
								}
								
								oper = true; 
								break;
							}
						}
						
					} else 
					{
						flagWhile = true;
					}

				} while (!flagWhile);


				if (LeftBracketCount > 0) 
				{
					throw new Exception("Cannot process an expression: " + ex + " \")\" expected");
				}
				// The expression must end with an operand or ')'.
				if (!oper && !(oper == false && String.Compare(nextop, ")") == 0)) 
				{
					throw new Exception("Unexpected end of expression: " + ex);
				}

				// Priority-based reordering. Operands go straight to postfix, and '(' is always
				// pushed. An operator with higher priority than the stack top is pushed; otherwise
				// entries of equal or higher priority move to postfix first, so equal priorities
				// group left to right. A ')' pops down to its '(' and discards both. Example:
				// "a+b*c" gives a b c * +.
				for (int PreP = 0; PreP < infix.Count; PreP++)
				{
					ekop = infix.get_Operand(PreP);
					if (ekop.IsOperand)
					{
						postfix.Add(ekop);
					} 
					else 
					{
						if (opstack.Count > 0 && String.Compare(ekop.Text,")") == 0 && String.Compare(opstack.get_Operation(opstack.Count - 1).Text,"(") == 0)
						{
							opstack.Pop();
						} 
						else if (ekop.Priority == 0 || opstack.Count > 0 && ekop.Priority > opstack.get_Operation(opstack.Count - 1).Priority || opstack.Count == 0)
						{
							opstack.Push(ekop);
						} 
						else 
						{
							while (opstack.Count > 0 && !(opstack.get_Operation(opstack.Count - 1).Priority < ekop.Priority))
							{
								postfix.Add(opstack.Pop());
							}
							if (opstack.Count > 0 && String.Compare(opstack.get_Operation(opstack.Count - 1).Text,"(") == 0) opstack.Pop();
							if (String.Compare(ekop.Text,")") != 0) opstack.Push(ekop);
						}
					}
				}


				while (opstack.Count > 0)
				{
					postfix.Add(opstack.Pop());
				} 
                
				// A lone operand leaves no operator at the end of postfix and is rejected; the
				// expression must contain at least one operation.
				if (postfix.get_Operand(postfix.Count - 1).IsOperand)
				{
					throw new Exception("Operation or function name missed in expression: " + ex + ", operand: " + postfix.get_Operand(postfix.Count - 1).Text);
				}
		
				nextfunction=""; 
				kwdtype = 0;	
                ident = "";

				// Folding: each operator pops its ArgsNeed operands and is replaced by one new
				// operand of the form "IDENT(args)". Arguments appear in pop order, right operand
				// first: a-b becomes IDENT(b,a), and a+b*c becomes the + call wrapping the * call,
				// shaped +(*(c,b),a) before the names are mapped.
				for (int PostP = 0; PostP < postfix.Count; PostP++)
				{
					if (postfix.get_Operand(PostP).IsOperand)
					{
						argstack.Push(postfix.get_Operand(PostP));
					} 
					else 
					{
                        // The operator text is looked up in EkMathIDs to get its id, and that id
                        // is looked up in EkSysIDs to get the emitted name.
                        EkRtfBase.EkIdentToInt(postfix.get_Operand(PostP).Text, ref kwdtype, FEkRules.EkMathIDs);
                        EkRtfBase.EkIntToIdent(kwdtype, ref ident, FEkRules.EkSysIDs);
						nextfunction = nextfunction + ident + '(';

						for (k = 1; k <= postfix.get_Operand(PostP).ArgsNeed; k++)
						{
							nextfunction += argstack.Pop().Text; 
							
							if (k < postfix.get_Operand(PostP).ArgsNeed) nextfunction = nextfunction + ',';
						}

						nextfunction = nextfunction + ')';
						ekop.Text = nextfunction; 
						ekop.IsOperand = true; 
						ekop.ArgsNeed = 0; 
						ekop.ReqBoolArg = false;
						ekop.AllowBoolArg = false; 
						ekop.RetBoolRes = false; 
						ekop.Priority = 0; 
						ekop.Fldnum = 0;
						argstack.Push(ekop);

                        nextfunction = "";
					}
				}

				// The single remaining operand holds the whole converted expression.
				nextfunction = argstack.Pop().Text;
				result = nextfunction;
			}
			finally
			{
				opstack.Free();
				argstack.Free();
				infix.Free();
				postfix.Free();
			}

			return result;
		}

		/// <summary>
		/// Loads the whole template file into FPFile and sets FLent to the byte count. FPnt is
		/// reset to 1 first, even when a template is already loaded and the method returns early. A
		/// missing file, an IOException or a short read throws. FileShare.ReadWrite lets the file
		/// be read while another handle has it open for writing.
		/// </summary>
		protected internal void ReadFileBody()
		{
			int bytesread = 0;
			FPnt = 1;
			if (FTmLoaded) return;
			FileInfo F = new FileInfo(FInFile);
            if (!File.Exists(FInFile))
            {
                throw new Exception("Can't read file " + FInFile);
            }
			int FileSize = (int)F.Length;
			Array.Resize<byte>(ref FPFile,FileSize);
			try
			{
				FileStream fs = F.Open(FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
                bytesread = fs.Read(FPFile,0,FileSize);
                fs.Close();
				FLent = bytesread;
			} 
			catch (IOException ex)
			{
				throw new Exception("Can't read report template from file: " + FInFile + " Error: " + ex.Message);
			}
			if (bytesread < FileSize) 
				throw new Exception("Can't read report template from file: " + FInFile);
		}

		protected internal void FreePFile()
		{
			Array.Resize<byte>(ref FPFile, 0);
			FPFile = null;
        }

		/// <summary>
		/// Encodes s with FWriteEncoding and writes it to the current output FOutf; null or empty
		/// text writes nothing.
		/// </summary>
		protected internal void wr(string s)
        {   
			int cnt = (s != null ? s.Length : 0);
            
			if (cnt == 0) return;
                
			byte[] B=FWriteEncoding.GetBytes(s);
            FOutf.Write(B, 0, B.Length);
		}
        
        protected internal void wrBlock(byte[] Arb, int index, int ln)
        {
            FOutf.Write(Arb, index, ln);
        }

		/// <summary>
		/// FPnt is 1-based, so the template is exhausted once FPnt passes FLent.
		/// </summary>
		protected internal bool FileEof()
        {
			return FPnt > FLent;
		}

		/// <summary>
		/// Looks the name up in the user function list first, where any index of 0 or more is a
		/// user function, then among built-in functions by uppercased, trimmed name. Built-in ids
		/// are negative, matching the -1 - id indexing in GetArgMinCount. Returns true only for a
		/// user match or a negative built-in id; an unknown name leaves udfnumber 0 and returns
		/// false.
		/// </summary>
		protected internal bool GetUDFNumber(string s, out int udfnumber)
		{
			udfnumber = -1;
			bool result = false; 

			if (UDFList != null && UDFList.Count > 0)
			{
				udfnumber = UDFList.FindFunction(s);
				if (udfnumber > -1) 
				{ 
					return true; 
				}
			}
		
			udfnumber = 0; 
			s = s.ToUpper().Trim();

			foreach (EKBaseFunctionIDs ef in FEkRules.EkBaseFunctionsArr)
			{
				if (String.Compare(s, ef.Name) == 0)
				{
					udfnumber = ef.Id; break;
				}
			}

			if (udfnumber < 0) result = true; 

			return result;
		}

		protected internal int GetArgMinCount(int udfnumber)
		{
			int result = 0;
			if (UDFList != null && udfnumber > -1) result = UDFList.Functions[udfnumber].ArgMinCount;
			// Id -1 maps to entry 0 of EkBaseFunctionsArr, -2 to entry 1, and so on. A user index
			// with no UDFList gives 0.
			if (udfnumber < 0) result = FEkRules.EkBaseFunctionsArr[-1 - udfnumber].ArgMin;
			return result;
		}

		protected internal int GetArgMaxCount(int udfnumber)
		{
			int result = 0;
			if (UDFList != null && udfnumber > -1) result = UDFList.Functions[udfnumber].ArgMaxCount;
			if (udfnumber < 0) result = FEkRules.EkBaseFunctionsArr[-1 - udfnumber].ArgMax;
			return result;
		}

		/// <summary>
		/// Built-in ids are searched by id, and user indexes read their list entry; an unknown id
		/// keeps udfrNil.
		/// </summary>
		protected internal EkUDFResultType GetUDFResultType(int udfnumber)
		{
			EkUDFResultType result = EkUDFResultType.udfrNil;
			if (udfnumber < 0)
			{
				foreach (EKBaseFunctionIDs ef in FEkRules.EkBaseFunctionsArr)
				{
					if (ef.Id == udfnumber)
					{
						result = ef.ResultType;
						break;
					}
				}
			
            }

			if (UDFList != null && udfnumber > -1) result = UDFList.Functions[udfnumber].ResultType;
			return result;
		}

		protected internal bool ResultTypeInFormatsArgType(ref EkUDFResultType[] ArrayToCheck, EkUDFResultType Element)
		{
			bool result = false;
			foreach (EkUDFResultType udfr in ArrayToCheck)
			{
				if (udfr == Element)
				{
					result = true;
					break;
				}
			}
			return result;
		}


        /// <summary>
        /// Returns true when no format applies (FmtNumber 0) or when the function's result type is
        /// among the argument types the chosen format accepts. A user index with no UDFList returns
        /// false.
        /// </summary>
        protected internal bool CheckUdfFormat(ref int udfnumber, ref EkFieldFormat infmtvar)
        {
            bool result = false;

            EkUDFResultType udfrt = EkUDFResultType.udfrNil;

            if (udfnumber<0)
            {
                foreach (EKBaseFunctionIDs ef in FEkRules.EkBaseFunctionsArr)
                {
                    if (ef.Id == udfnumber)
                    {
                        udfrt = ef.ResultType;
                        break;
                    }
                }

                if (infmtvar.FmtNumber>0 && !ResultTypeInFormatsArgType(ref FEkFormats.EkBaseFormatsArr[infmtvar.FmtNumber].ArgType, udfrt))
                {
                    result = false;
                } 
                else
                {
                    result = true;
                }
            }

            if (UDFList!= null && udfnumber > -1)
            {
                EkUDFResultType rt = UDFList.Functions[udfnumber].ResultType;
				if (infmtvar.FmtNumber > 0 && !ResultTypeInFormatsArgType(ref FEkFormats.EkBaseFormatsArr[infmtvar.FmtNumber].ArgType, rt))
                {
                    result = false;
                } 
                else
                {
                    result = true;
                }
            }

            return result;
        }



        /// <summary>
        /// Splits "NAME(args)" into a function lookup and its arguments. Text wrapped entirely in
        /// brackets is treated as a call with an empty name. Returns false when there is no '(' or
        /// the text does not end with ')', and also when GetUDFNumber rejects the name. On a match
        /// the arguments are added to udfargs and their count is checked against the function's
        /// limits, throwing on a violation.
        /// </summary>
        protected internal bool ProcessUDFName(string fname, ArrayList udfargs, out int udfnumber)
        {
            bool flexec = false; 
			string s = fname;
			int cnt = (s != null ? s.Length : 0);

			int b = 1; 
			string ls = "";
			int c = cnt;
			udfnumber = 0;

			int d;
			if (cnt > 2 && s[0] == '(' && s[cnt - 1] == ')')
			{
				d = 1;
			} 
			else 
			{
				// b ends as the 1-based position of the first '(', or cnt if there is none.
				while (b < cnt && !(s[b - 1] == '('))
				{
					b++;
				}
				if (s[b - 1] != '(' || b >= cnt || s[cnt - 1] != ')') return flexec;
				d = b; ls = EkRtfBase.Copy(s, 1, d - 1).ToUpper().Trim();
			}

			if (GetUDFNumber(ls, out udfnumber))
			{
				if (SplitArgs(EkRtfBase.Copy(s, d + 1, c - d - 1), ref udfargs))
				{
					int j = udfargs.Count;
			    	if (j < GetArgMinCount(udfnumber)) throw new Exception("Illegal function use: " + s + " - number of arguments is less than minimum required");
                    if (j > GetArgMaxCount(udfnumber)) throw new Exception("Illegal function use: " + s + " - number of arguments is more than maximum allowed");
				} 
				else 
				{
					throw new Exception("Wrong number of brackets in function " + s);
				}
		 
			    flexec = true;
			}

			return flexec; 
        }


        /// <summary>
        /// Float formatting with the report's separators and currency settings applied to a clone
        /// of the current culture.
        /// </summary>
        protected internal string FloatToStrF(double Value, 
                                    EkFloatFormat Format, 
                                    int Precision, 
                                    int Digits)
        {
            NumberFormatInfo CurrFormat = Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as NumberFormatInfo;
            AdjustFormatProvider(CurrFormat, true);
            return FloatToStrF(Value, Format, Precision, Digits, CurrFormat);
        }

        /// <summary>
        /// Builds a .NET custom format from Format, Precision (significant digits) and Digits
        /// (decimals), then formats Value with Provider. ffExponent always uses "0.&lt;Precision-1
        /// zeros&gt;E+&lt;Digits zeros&gt;". The other formats switch to "0.###E-0" style when
        /// |log10(Value)| reaches Precision, meaning too many integer digits or too many leading
        /// zeros in the fraction; otherwise they print fixed-point.
        /// </summary>
        protected internal string FloatToStrF(double Value, 
                                    EkFloatFormat Format, 
                                    int Precision, 
                                    int Digits, 
                                    IFormatProvider Provider)
        {
			bool FmtFlag = true;
			int DigNum = Digits;
			string s;
			double d;
			if (Format == EkFloatFormat.ffExponent)
			{
				// At least one exponent digit is always written.
				if (!(Digits > 0)) Digits = 1;
				s = "0." + EkRtfBase.StringOfChar('0', Precision - 1) + "E+" + EkRtfBase.StringOfChar('0', Digits);
			} 
			else
			{
				if (Value == 0.0) d = 0; else
				d = Math.Log10(Math.Abs(Value));

                // Taking the fixed-point path only when |d| < Precision also keeps DigNum at zero
                // or above.
                if (Math.Abs(d) >= Precision)
				{
					s = "0." + EkRtfBase.StringOfChar('#', Precision - 1) + "E-0";
				}
				else
				{
					FmtFlag = false; 
					// The digits left for the fraction come from Precision minus the integer
					// digits. For example, Precision 5 with value 123.4 gives 5-2-1 = 2 decimals.
					// Below 1 the zeros after the point are added: 0.0125 at Precision 4 gives
					// 4+2-1 = 5.
					DigNum = (int)(Precision - System.Math.Floor(d) - 1);

					if ((Format == EkFloatFormat.ffGeneral))
					{
						// General format uses '#', so trailing zeros are dropped, and setting
						// Digits to DigNum turns off the zero padding below.
						s = EkRtfBase.StringOfChar('#', DigNum); 
						Digits = DigNum;
					}
					else
					{
						// Fixed, number and currency show min(Digits, DigNum) decimals, and any
						// shortfall is padded with zeros after formatting.
						if (Digits < DigNum) DigNum = Digits;
						s = EkRtfBase.StringOfChar('0', DigNum);
					}

					// Number and currency add grouping through "#,0."; the others use "0.".
					if (Format == EkFloatFormat.ffNumber || Format == EkFloatFormat.ffCurrency) s = "#,0." + s; else s = "0." + s;
				}
			}
			
			string result;
			// Negative currency is formatted as its absolute value because AddNegCurrencySymbol
			// adds the sign itself.
			if (!FmtFlag && Value < 0 && Format == EkFloatFormat.ffCurrency) 
                result = (-Value).ToString(s, Provider); 
            else 
                result = Value.ToString(s, Provider);

            if (!FmtFlag)
            {
                // Pads to Digits decimals. Value 123.4 with Precision 5 and Digits 4 gives DigNum
                // 2, so "0.00" prints 123.40 and two zeros make 123.4000. With DigNum 0 the text
                // has no fraction yet, so the decimal separator is added before the zeros.
                if (Digits > DigNum)
                {
                    if (DigNum == 0) result = result + DecimalSeparator + EkRtfBase.StringOfChar('0', Digits - DigNum); else result = result + EkRtfBase.StringOfChar('0', Digits - DigNum);
                }
                
                // Currency symbols are added only on the fixed-point path; the exponent paths
                // return the bare number.
                if (Format == EkFloatFormat.ffCurrency)
                {
                    if (Value >= 0) result = AddCurrencySymbol(result, Provider); else result = AddNegCurrencySymbol(result, Provider);   
                }
            }

			return result;		  
		}

        /// <summary>
        /// Applies only the separators, not the currency settings, before handing the format to
        /// AdjustCommaInFormat.
        /// </summary>
        protected internal string FormatFloat(string Format, double Value)
        {
			NumberFormatInfo CurrFormat = Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as NumberFormatInfo;
			AdjustFormatProvider(CurrFormat, false);

			return FormatFloat(Format, Value, CurrFormat);
		}

		protected internal string FormatFloat(string Format, double Value, IFormatProvider Provider)
		{
			return Value.ToString(AdjustCommaInFormat(Format), Provider);
		}

        protected internal void IncPnt(int delta)
        {
            FPnt += delta;
        }

        #endregion
	}
}
