using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using EkRtfCons;

namespace EkRtfBase
{
    public sealed class EkRtfBase
    {
        /// <summary>
        /// Maps the four data types to 0..3. Any other value gives -1.
        /// </summary>
        internal static int DataType2Int(EkDataType Dt)
        {
            int Result = -1;
            if (Dt == EkDataType.ekdtString) Result = 0;
                else if (Dt == EkDataType.ekdtNumber) Result = 1;
                    else if (Dt == EkDataType.ekdtBoolean) Result = 2;
                        else if (Dt == EkDataType.ekdtDateTime) Result = 3;
            return Result;
        }

        /// <summary>
        /// Copies one stream to another.
        /// 
        /// If Count is 0, all datum is copied from the beginning of Source; 
        /// otherwise Count bytes are copied.
        /// The current position in Source is advanced by the number of bytes copied; 
        /// upon return it is the appropriate read position in Source.
        /// </summary>
        /// <param name="Source">
        /// Stream datum to be copied, originating at the current position in the stream.
        /// </param>
        /// <param name="Destination">
        /// Target to receive the copied data, written beginning at its current position.
        /// </param>
        /// <param name="Count">
        /// Number of bytes copied from Source to Dest. If Count is 0, all data is copied.
        /// </param>
        public static void CopyStream
            (Stream Source, Stream Destination, long Count)
        {
            // If Count is 0, copy all data.
            if (Count == 0)
            {
                // A Count of 0 rewinds Source and copies all of it, ignoring the current position,
                // so Source must be seekable.
                Source.Position = 0;
                Count = Source.Length;
            }
            // Read buffer size.
            int BufferSize = Count <= 60 * 1024 ? (int)Count : 60 * 1024;
            // The buffer holds at most 61440 bytes. A Count of 100000 is copied as 61440 bytes and
            // then 38560.
            byte[] Buffer = new byte[BufferSize];
            int ReadBytes = 0;
            while (Count != 0)
            {
                if (Count > BufferSize)
                {
                    ReadBytes = BufferSize;
                }
                else
                {
                    ReadBytes = (int)Count;
                }
                ReadBytes = Source.Read(Buffer, 0, ReadBytes);
                // Stops quietly when Source ends before Count bytes have been read.
                if (ReadBytes <= 0) break;
                Destination.Write(Buffer, 0, ReadBytes);
                Count -= ReadBytes;
            }
        }

        /// <summary>
        /// Converts a DateTime value to a IANT DATE format literal. 
        /// Removes the time part of the literal. 
        /// Use DateTimeToVarStr to get both parts.
        /// </summary>
        /// <param name="Date">DateTime value</param>
        /// <returns>a string that contains a IANT DATE type literal</returns>
        public static string DateToVarStr(DateTime Date)
        {
            // Doubled braces are literal, giving "{YYYY-MM-DD}" with 12 characters.
            return String.Format("{{{0:0000}-{1:00}-{2:00}}}", Date.Year, Date.Month, Date.Day);
        }

        /// <summary>
        /// Replaces a character at the given position in a string
        /// </summary>
        /// <param name="source">source string</param>
        /// <param name="index">index of a character to update</param>
        /// <param name="newSymb">new char value</param>
        public static void StrReplace(ref string source, int index, char newSymb)
        {
            // Strings are immutable, so the string is rebuilt. An index outside the string throws.
            char[] s = source.ToCharArray();
            s[index] = newSymb;
            source = new string(s);
        }

        /// <summary>
        /// n1 is 1-based, and len is cut at the end of the string. Copy("abcdef", 5, 4) gives "ef".
        /// Null or empty input, a start past the end or a count below 1 gives "".
        /// </summary>
        public static string Copy(string s, int n1, int len)
        {
            int l = s != null ? s.Length : 0;
            if (n1 < 1) n1 = 1;
            if (l == 0 || n1 > l || len < 1) return "";
            if ((n1 - 1 + len) > l)
            {
                len = l - (n1 - 1);
            }
            return s.Substring(n1 - 1, len);
        }

        /// <summary>
        /// Returns a 1-based position, or 0 when Str is not found.
        /// </summary>
        public static int Pos(string Str, string Source)
        {
            int Result = Source.IndexOf(Str);
            ++Result;
            return Result;
        }

        /// <summary>
        /// converts IANT DATE literal to a DateTime value
        /// </summary>
        /// <param name="s">literal to convert</param>
        /// <returns>DateTime value</returns>
        public static DateTime VarStrToDate(string s)
        {
            // Needs at least "{YYYY-MM-DD}". The 1-based positions 2, 7 and 10 skip the brace and
            // the dashes.
            if ((s != null ? s.Length : 0) < 12)
                throw new Exception(s + " is not a valid date value");
            return new DateTime(Convert.ToInt32(Copy(s, 2, 4)), Convert.ToInt32(Copy(s, 7, 2)),
                Convert.ToInt32(Copy(s, 10, 2)), 0, 0, 0, 0);
        }

        /// <summary>
        /// Converts a DateTime value to a IANT DATETIME literal.
        /// </summary>
        /// <param name="Date">DateTime value</param>
        /// <returns>a string that contains a IANT DATETIME type literal</returns>
        public static string DateTimeToVarStr(DateTime Date)
        {
            // Builds "{YYYY-MM-DD,hh:mm:ss:fff}", which is 25 characters long.
            string Result = String.Format("{{{0:0000}-{1:00}-{2:00}",
                Date.Year, Date.Month, Date.Day);
            Result += ",";
            Result += String.Format("{0:00}:{1:00}:{2:00}:{3:000}}}",
                Date.Hour, Date.Minute, Date.Second, Date.Millisecond);
            return Result;
        }

        /// <summary>
        /// converts IANT DATETIME literal to a DateTime value
        /// </summary>
        /// <param name="s">literal to convert</param>
        /// <returns>DateTime value</returns>
        public static DateTime VarStrToDateTime(string s)
        {
            if ((s != null ? s.Length : 0) < 12)
                throw new Exception(s + " is not a valid datetime value");
            int Year = Convert.ToInt32(Copy(s, 2, 4));
            int Month = Convert.ToInt32(Copy(s, 7, 2));
            int Day = Convert.ToInt32(Copy(s, 10, 2));
            int h = 0;
            int m = 0;
            int sec = 0;
            int msec = 0;
            // The time is read only from the exact 25-character form with a comma at index 11.
            // Otherwise the result is midnight.
            if (s != null && s.Length == 25 && s[11] == ',')
            {
                h = Convert.ToInt32(Copy(s, 13, 2));
                m = Convert.ToInt32(Copy(s, 16, 2));
                sec = Convert.ToInt32(Copy(s, 19, 2));
                msec = Convert.ToInt32(Copy(s, 22, 3));
            }
            return new DateTime(Year, Month, Day, h, m, sec, msec);
        }

        /// <summary>
        /// Every numeric type yields a boxed int 0, and Char yields a string. Any type not listed
        /// yields null.
        /// </summary>
        internal static object EmptyValue(Type ft)
        {
            object v = null;
            if (ft == Type.GetType("System.String") || ft == Type.GetType("System.Char"))
            {
                v = "";
            }
            else if (ft == Type.GetType("System.Byte") || ft == Type.GetType("System.SByte") ||
                ft == Type.GetType("System.Decimal") || ft == Type.GetType("System.Double") ||
                ft == Type.GetType("System.Int16") || ft == Type.GetType("System.Int32") ||
                ft == Type.GetType("System.Int64") || ft == Type.GetType("System.UInt16") ||
                ft == Type.GetType("System.UInt32") || ft == Type.GetType("System.UInt64") ||
                ft == Type.GetType("System.Single"))
            {
                v = 0;
            }
            else if (ft == Type.GetType("System.Boolean"))
            {
                v = false;
            }
            else if (ft == Type.GetType("System.DateTime"))
            {
                v = new DateTime(0);
            }
            return v;
        }

        /// <summary>
        /// Unknown values give 0, which int2rctypes turns into rcsimple, so only 1..3 round-trip.
        /// </summary>
        public static int rctypes2int(EkRcTypes r)
        {
            int Result = 0;
            if (r == EkRcTypes.rcdata) Result = 1;
                else if (r == EkRcTypes.rcsimple) Result = 2;
                    else if (r == EkRcTypes.rcnottext) Result = 3;
            return Result;
        }

        public static EkRcTypes int2rctypes(int i)
        {
            EkRcTypes Result = EkRcTypes.rcsimple;
            if (i == 1) Result = EkRcTypes.rcdata;
                else if (i == 2) Result = EkRcTypes.rcsimple;
                    else if (i == 3) Result = EkRcTypes.rcnottext;
            return Result;
        }

        /// <summary>
        /// Checks ASCII letters only.
        /// </summary>
        public static bool Letter(char ch)
        {
            Boolean Result = false;
            if (((ch >= 'a') && (ch <= 'z')) || ((ch >= 'A') && (ch <= 'Z'))) Result = true;
            return Result;
        }

        public static bool Digit(char ch)
        {
            Boolean Result = false;
            if ((ch == '0') || (ch == '1') || (ch == '2') || (ch == '3') || (ch == '4')
                || (ch == '5') || (ch == '6') || (ch == '7') || (ch == '8') || ch == '9') Result = true;
            return Result;
        }

        /// <summary>
        /// True when s contains no digit other than '0', ignoring non-digits. "-0.00" gives true,
        /// "a1" gives false, and null or empty gives true.
        /// </summary>
        public static bool ZeroOut(string s)
        {
            bool Result = true;
            int l = s != null ? s.Length : 0;
            for (int n = 0; n <= l - 1; n++)
            {
                if (Digit(s[n]) && (s[n] != '0'))
                {
                    Result = false;
                    break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Matching ignores case by comparing ToUpper forms, and the first match wins. Int is left
        /// unchanged when false is returned.
        /// </summary>
        internal static bool EkIdentToInt(string Ident, ref int Int, params EkIdentMapEntry[] Map)
        {
            foreach (EkIdentMapEntry a in Map)
                if (String.Compare(a.Name.ToUpper(), Ident.ToUpper()) == 0)
                {
                    Int = a.Value;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// With duplicate values, the first entry's name is returned.
        /// </summary>
        internal static bool EkIntToIdent(int Int, ref string Ident, params EkIdentMapEntry[] Map)
        {
            foreach (EkIdentMapEntry a in Map)
                if (a.Value == Int)
                {
                    Ident = a.Name;
                    return true;
                }
            return false;
        }

        public static string StringOfChar(char ch, int Len)
        {
            return new string(ch, Len);
        }

        /// <summary>
        /// Width &lt; 1 means 18. The number is padded on the left with blanks to Width, so Width 8
        /// with Decimals 2 turns 3.14159 into "    3.14". Always returns 0.
        /// </summary>
        internal static int ProcStr(double X, int Width, int Decimals, ref string S)
        {
            if (Width < 1) Width = 18;
            if (Decimals < 0) Decimals = 0;

            string sF = "0";
            if (Decimals > 0)
            {
                sF = sF + '.' + StringOfChar('0', Decimals);
            }
            S = X.ToString(sF).PadLeft(Width);

            return 0;
        }

        /// <summary>
        /// A logical right shift: vacated high bits are zero, unlike &gt;&gt; on int. -8 shifted by
        /// 1 gives 0x7FFFFFFC. The offset is taken mod 32. The loop runs upward so each bit is read
        /// before it is overwritten.
        /// </summary>
        internal static int DelphiShr(int value, int offset)
        {
            BitArray ba = new BitArray(new int[] { value });
            offset %= ba.Count;
            for (int i = 0; i < ba.Count; i++)
            {
                ba[i] = i < ba.Count - offset ? ba[i + offset] : false;
            }
            int[] result = new int[1];
            ba.CopyTo(result, 0);
            return result[0];
        }

        /// <summary>
        /// The loop runs downward so each lower bit is read before it is overwritten.
        /// </summary>
        internal static int DelphiShl(int value, int offset)
        {
            BitArray ba = new BitArray(new int[] { value });
            offset %= ba.Count;
            for (int i = ba.Count - 1; i >= 0; i--)
            {
                ba[i] = i >= offset ? ba[i - offset] : false;
            }
            int[] result = new int[1];
            ba.CopyTo(result, 0);
            return result[0];
        }

        /// <summary>Raises a floating-point value to an integer power</summary>
        public static double ipwr(double Base, int Exponent)
        {
            // Square-and-multiply. For Base 3 and Exponent 5: Result becomes 3, Base2 squares to 9
            // and then 81, and Result becomes 243. Exponent 0 gives 1.0, and int.MinValue makes
            // Math.Abs throw.
            int i = Math.Abs(Exponent);
            Double Base2 = Base;
            Double Result = 1.0;
            while (i > 0)
            {
                while ((i % 2) == 0)
                {
                    i = DelphiShr(i, 1);
                    Base2 *= Base2;
                }
                i--;
                Result *= Base2;
            }
            // A negative exponent takes the reciprocal, so Base 0 gives infinity.
            if (Exponent < 0) Result = 1.0 / Result;
            return Result;
        }

    }
}
