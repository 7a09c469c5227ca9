using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using EkRtfCons;

namespace EkRtfBase
{
	/// <summary>
	/// The RTF side of a report: reads the template's fields, header tables and table rows,
	/// writes text as RTF, and writes the merged font, colour and style tables in the last pass.
	/// </summary>
	[ToolboxItem(false)]
	public abstract class EkBaseRTFReport : EkBaseReport
	{
		internal int FLang;
		internal bool FInTable;
		internal bool FCmInTable;
		// Text or a field stands before the current field in its paragraph (FLineText); the last
		// field read counts once the next is read, unless it was a block command (FFieldPending).
		internal bool FLineText, FFieldPending;
		internal int FNoTextEnd;
		internal int FUnicodeSkipCount;
		internal Stack<int> FUcStack;
		internal Encoding FTemplateEncoding;

		internal bool FeoClearMissedFields;
		internal bool FeoDotAsColon;
		internal bool FeoGraphicsWmfCompatible;
		internal bool FeoKeepFrtfPar;
		internal bool FeoNumericFormatClearZero;

		internal EkFontStringList FRTFFont;
		internal EkColorStringList FRTFColor;
		internal ArrayList FRTFStyle;
		internal ArrayList FRTFDocInfo;
		internal bool FIsFontTable, FIsColorTable, FIsStyle, FIsDocInfo;
		internal string[] FDocColorTable;
		internal int FDocColorCount;
		internal EkOutTabRec[] FOutTab;

		/// <summary>
		/// The colours an image border may take, by its ColorIndex.
		/// </summary>
		public static readonly EkRGBColor[] ColorTable = new EkRGBColor[] {
			new EkRGBColor(0, 0, 0), new EkRGBColor(0, 0, 255), new EkRGBColor(0, 255, 255),
			new EkRGBColor(0, 255, 0), new EkRGBColor(255, 0, 255), new EkRGBColor(255, 0, 0),
			new EkRGBColor(255, 255, 0), new EkRGBColor(255, 255, 255), new EkRGBColor(0, 0, 128),
			new EkRGBColor(0, 128, 128), new EkRGBColor(0, 128, 0), new EkRGBColor(128, 0, 128),
			new EkRGBColor(128, 0, 0), new EkRGBColor(128, 128, 0), new EkRGBColor(128, 128, 128),
			new EkRGBColor(192, 192, 192)
		};

		public EkBaseRTFReport(IContainer Container)
			: base(Container)
		{
			FLang = 1033;
			FUnicodeSkipCount = 1;
			FUcStack = new Stack<int>();
			FTemplateEncoding = null;
		}

		public virtual void Destroy()
		{
			Dispose();
		}

		#region Properties
		public int Lang { get { return FLang; } set { FLang = value; } }
		public bool eoClearMissedFields { get { return FeoClearMissedFields; } set { FeoClearMissedFields = value; } }
		public bool eoDotAsColon { get { return FeoDotAsColon; } set { FeoDotAsColon = value; } }
		public bool eoGraphicsWmfCompatible { get { return FeoGraphicsWmfCompatible; } set { FeoGraphicsWmfCompatible = value; } }
		public bool eoKeepFrtfPar { get { return FeoKeepFrtfPar; } set { FeoKeepFrtfPar = value; } }
		public bool eoNumericFormatClearZero { get { return FeoNumericFormatClearZero; } set { FeoNumericFormatClearZero = value; } }

		protected internal bool InTable { get { return FInTable; } set { FInTable = value; } }
		protected internal int UnicodeSkipCount { get { return FUnicodeSkipCount; } set { FUnicodeSkipCount = value; } }
		protected internal Stack<int> UcStack { get { return FUcStack; } }
		protected internal EkFontStringList RTFFont { get { return FRTFFont; } set { FRTFFont = value; } }
		protected internal EkColorStringList RTFColor { get { return FRTFColor; } set { FRTFColor = value; } }
		protected internal ArrayList RTFStyle { get { return FRTFStyle; } set { FRTFStyle = value; } }
		protected internal ArrayList RTFDocInfo { get { return FRTFDocInfo; } set { FRTFDocInfo = value; } }
		protected internal bool IsFontTable { get { return FIsFontTable; } set { FIsFontTable = value; } }
		protected internal bool IsColorTable { get { return FIsColorTable; } set { FIsColorTable = value; } }
		protected internal bool IsStyle { get { return FIsStyle; } set { FIsStyle = value; } }
		protected internal bool IsDocInfo { get { return FIsDocInfo; } set { FIsDocInfo = value; } }
		protected internal string[] DocColorTable { get { return FDocColorTable; } set { FDocColorTable = value; } }
		protected internal int DocColorCount { get { return FDocColorCount; } set { FDocColorCount = value; } }
		protected internal EkOutTabRec[] OutTab { get { return FOutTab; } set { FOutTab = value; } }
		protected internal int ColorCount { get { return ColorTable.Length; } }
		#endregion

		#region Quotes
		/// <summary>
		/// Straight quotes and the typographic quotes word processors write.
		/// </summary>
		protected internal override bool LeftQuote(char c)
		{
			return c == '"' || c == '\'' || c == '\u201C' || c == '\u2018' || c == '\u201E';
		}

		protected internal override bool RightQuote(char lc, char rc)
		{
			switch (lc)
			{
				case '"': return rc == '"';
				case '\'': return rc == '\'';
				case '\u201C': return rc == '\u201D';
				case '\u2018': return rc == '\u2019';
				case '\u201E': return rc == '\u201C' || rc == '\u201D';
			}
			return false;
		}

		protected internal override bool IsQuoted(string s)
		{
			return s != null && s.Length > 1 && LeftQuote(s[0]) && RightQuote(s[0], s[s.Length - 1]);
		}
		#endregion

		#region Template reader
		internal bool IsLetterAt(int p)
		{
			return p <= Lent && EkRtfBase.Letter((char)PFile[p - 1]);
		}

		/// <summary>
		/// Reads the control word at p (p is its backslash): its name, its parameter and the
		/// position after it and its delimiter. Returns false for a control symbol.
		/// </summary>
		internal bool ReadControlWord(int p, out string word, out string param, out int next)
		{
			word = "";
			param = "";
			next = p + 1;
			if (!IsLetterAt(p + 1)) return false;
			int e = p + 1;
			while (IsLetterAt(e)) e++;
			word = Encoding.ASCII.GetString(PFile, p, e - p - 1);
			int s = e;
			if (e <= Lent && PFile[e - 1] == '-') e++;
			while (e <= Lent && EkRtfBase.Digit((char)PFile[e - 1])) e++;
			param = Encoding.ASCII.GetString(PFile, s - 1, e - s);
			if (e <= Lent && PFile[e - 1] == ' ') e++;
			next = e;
			return true;
		}

		/// <summary>
		/// The position after a token that starts with a backslash at p.
		/// </summary>
		internal int SkipControl(int p)
		{
			string w, prm;
			int next;
			if (ReadControlWord(p, out w, out prm, out next)) return next;
			if (p < Lent && PFile[p] == '\'') return p + 4;
			return p + 2;
		}

		/// <summary>
		/// The position after the group that opens at p.
		/// </summary>
		internal int GroupEnd(int p)
		{
			int level = 0;
			while (p <= Lent)
			{
				byte c = PFile[p - 1];
				if (c == '\\') { p = SkipControl(p); continue; }
				if (c == '{') level++;
				if (c == '}') { level--; if (level == 0) return p + 1; }
				p++;
			}
			return p;
		}

		/// <summary>
		/// The position of the backslash pair that closes a field whose text starts at p, or -1
		/// when the paragraph or the document ends first.
		/// </summary>
		internal int FindFieldEnd(int p)
		{
			string w, prm;
			int next;
			while (p <= Lent)
			{
				if (PFile[p - 1] == '\\')
				{
					if (p < Lent && PFile[p] == '\\') return p;
					if (ReadControlWord(p, out w, out prm, out next))
					{
						if (w == "par" || w == "cell" || w == "row" || w == "sect") return -1;
						p = next;
					}
					else p = SkipControl(p);
					continue;
				}
				p++;
			}
			return -1;
		}

		internal string Latin1(int p, int len)
		{
			StringBuilder sb = new StringBuilder(len);
			for (int i = 0; i < len; i++) sb.Append((char)PFile[p - 1 + i]);
			return sb.ToString();
		}

		internal Encoding TemplateEncoding
		{
			get
			{
				if (FTemplateEncoding == null)
				{
					try { FTemplateEncoding = Encoding.GetEncoding(FWriteCodePage > 0 ? FWriteCodePage : 1252); }
					catch { FTemplateEncoding = Encoding.GetEncoding(28591); }
				}
				return FTemplateEncoding;
			}
		}

		/// <summary>
		/// Reads the template from Pnt to the next field. The text before the field is saved as a
		/// block item and the font table, colour table, stylesheet and info group as their own
		/// items; table rows are marked. Returns the field's raw text with Pnt after its closing
		/// delimiter, or "" with Pnt past the end.
		/// </summary>
		protected internal string GetNextReportField()
		{
			int p = Pnt;
			string w, prm;
			int next;
			if (p <= 1) { FCmInTable = false; FFieldPending = false; FLineText = false; FNoTextEnd = 0; }
			if (FFieldPending) FLineText = true;
			while (p <= Lent)
			{
				byte c = PFile[p - 1];
				if (c == '{')
				{
					UcStack.Push(UnicodeSkipCount);
					int kind = 0;
					if (p < Lent && PFile[p] == '\\' && ReadControlWord(p + 1, out w, out prm, out next))
					{
						if (w == "fonttbl") kind = -17;
						else if (w == "colortbl") kind = -18;
						else if (w == "stylesheet") kind = -19;
						else if (w == "info") kind = -20;
						else if (w == "listtext" || w == "pntext") FNoTextEnd = GroupEnd(p);
					}
					else if (p + 1 < Lent && PFile[p] == '\\' && PFile[p + 1] == '*') FNoTextEnd = GroupEnd(p);
					if (kind != 0)
					{
						int end = GroupEnd(p);
						Pnt = p;
						CmSaveBlocItem();
						ReadHeaderGroup(kind, Latin1(p, end - p));
						Pnt = end;
						CmSaveItemInfo(kind, 0, Pnt);
						CmSaveItemPos();
						UnicodeSkipCount = UcStack.Pop();
						p = end;
						continue;
					}
					p++;
					continue;
				}
				if (c == '}')
				{
					if (UcStack.Count > 0) UnicodeSkipCount = UcStack.Pop();
					p++;
					continue;
				}
				if (c == '\\')
				{
					if (p < Lent && PFile[p] == '\\')
					{
						int q = FindFieldEnd(p + 2);
						if (q > 0)
						{
							Pnt = p;
							KwdPnt = p;
							CmSaveBlocItem();
							Pnt = q + 2;
							FFieldPending = true;
							return Latin1(p + 2, q - p - 2);
						}
						p += 2;
						continue;
					}
					if (ReadControlWord(p, out w, out prm, out next))
					{
						if (w == "par" || w == "pard" || w == "cell" || w == "row" || w == "sect") FLineText = false;
						else if (w == "u" && p >= FNoTextEnd) FLineText = true;
						if (w == "uc" && prm.Length > 0) UnicodeSkipCount = Convert.ToInt32(prm);
						else if (w == "ansicpg" && prm.Length > 0)
						{
							FWriteCodePage = Convert.ToInt32(prm);
							FTemplateEncoding = null;
						}
						else if (w == "intbl" && !FCmInTable)
						{
							Pnt = p;
							CmSaveBlocItem();
							CmSaveTableBegin();
							FCmInTable = true;
						}
						else if (w == "row" && FCmInTable)
						{
							Pnt = next;
							CmSaveBlocItem();
							CmSaveTableEnd();
							FCmInTable = false;
						}
						p = next;
						continue;
					}
					if (p >= FNoTextEnd) FLineText = true;
					p = SkipControl(p);
					continue;
				}
				if (c > ' ' && p >= FNoTextEnd) FLineText = true;
				p++;
			}
			Pnt = Lent + 1;
			return "";
		}

		/// <summary>
		/// Keeps a header group for the last pass: fonts, colours and styles go to the report's
		/// tables, the info group is kept as it is.
		/// </summary>
		internal void ReadHeaderGroup(int kind, string grp)
		{
			string inner = grp.Substring(1, grp.Length - 2);
			int start = inner.IndexOf(kind == -17 ? "\\fonttbl" : kind == -18 ? "\\colortbl" : kind == -19 ? "\\stylesheet" : "\\info", StringComparison.Ordinal);
			switch (kind)
			{
				case -17:
					foreach (string e in SubGroups(inner, start + 8, ';')) RTFFont.Add(e);
					IsFontTable = true;
					break;
				case -18:
					string body = inner.Substring(start + 9);
					string[] parts = body.Split(';');
					DocColorCount = parts.Length - 1;
					DocColorTable = new string[DocColorCount];
					for (int i = 0; i < DocColorCount; i++)
					{
						DocColorTable[i] = parts[i];
						RTFColor.Add(parts[i]);
					}
					IsColorTable = true;
					break;
				case -19:
					foreach (string e in SubGroups(inner, start + 11, ';')) RTFStyle.Add(e);
					IsStyle = true;
					break;
				case -20:
					RTFDocInfo.Add(grp);
					IsDocInfo = true;
					break;
			}
		}

		/// <summary>
		/// The entries of a table: each group "{...}", or text ended by the separator outside a
		/// group, from position start of s.
		/// </summary>
		internal static List<string> SubGroups(string s, int start, char sep)
		{
			List<string> res = new List<string>();
			int i = start;
			StringBuilder cur = new StringBuilder();
			while (i < s.Length)
			{
				char c = s[i];
				if (c == '{')
				{
					int level = 0, j = i;
					for (; j < s.Length; j++)
					{
						if (s[j] == '\\') { j++; continue; }
						if (s[j] == '{') level++;
						if (s[j] == '}' && --level == 0) break;
					}
					res.Add(s.Substring(i, Math.Min(j + 1, s.Length) - i));
					i = j + 1;
					cur.Length = 0;
					continue;
				}
				cur.Append(c);
				if (c == sep)
				{
					string e = cur.ToString().Trim();
					if (e.Length > 1) res.Add("{" + e + "}");
					cur.Length = 0;
				}
				i++;
			}
			return res;
		}

		/// <summary>
		/// Splits a field's raw text into its plain description (escapes, \'hh and \uN decoded)
		/// and the RTF codes it holds, which are written after the field's value.
		/// </summary>
		protected internal void CutRtString(string Text, ref string Description, ref string Format)
		{
			StringBuilder d = new StringBuilder();
			StringBuilder f = new StringBuilder();
			int skip = 0;
			int uc = UnicodeSkipCount;
			int i = 0;
			int n = Text.Length;
			while (i < n)
			{
				char c = Text[i];
				if (c == '\\' && i + 1 < n)
				{
					char c2 = Text[i + 1];
					if (EkRtfBase.Letter(c2))
					{
						int e = i + 1;
						while (e < n && EkRtfBase.Letter(Text[e])) e++;
						string w = Text.Substring(i + 1, e - i - 1);
						int ps = e;
						if (e < n && Text[e] == '-') e++;
						while (e < n && EkRtfBase.Digit(Text[e])) e++;
						string prm = Text.Substring(ps, e - ps);
						if (e < n && Text[e] == ' ') e++;
						i = e;
						switch (w)
						{
							case "u":
								int code = prm.Length > 0 ? Convert.ToInt32(prm) : 0;
								if (code < 0) code += 65536;
								d.Append((char)code);
								skip = uc;
								continue;
							case "uc":
								uc = prm.Length > 0 ? Convert.ToInt32(prm) : 1;
								continue;
							case "ldblquote": d.Append('\u201C'); break;
							case "rdblquote": d.Append('\u201D'); break;
							case "lquote": d.Append('\u2018'); break;
							case "rquote": d.Append('\u2019'); break;
							case "tab": d.Append(' '); break;
							default:
								f.Append("\\" + w + prm + " ");
								break;
						}
						skip = 0;
						continue;
					}
					if (c2 == '\'' && i + 3 < n)
					{
						i += 4;
						if (skip > 0) { skip--; continue; }
						byte b = Convert.ToByte(Text.Substring(i - 2, 2), 16);
						d.Append(TemplateEncoding.GetString(new byte[] { b }));
						continue;
					}
					i += 2;
					if (skip > 0) { skip--; continue; }
					if (c2 == '{' || c2 == '}') d.Append(c2);
					else if (c2 == '~') d.Append(' ');
					else if (c2 == '_') d.Append('-');
					continue;
				}
				i++;
				if (c == '{' || c == '}') { f.Append(c); skip = 0; continue; }
				if (c == '\r' || c == '\n') continue;
				if (skip > 0) { skip--; continue; }
				if (c > 127) d.Append(TemplateEncoding.GetString(new byte[] { (byte)c }));
				else d.Append(c);
			}
			Description = d.ToString();
			Format = f.ToString();
		}

		/// <summary>
		/// Takes the paragraph mark that ends a block command's line, when only RTF codes and
		/// other block commands stand in the paragraph besides the command. Returns the codes
		/// passed over and moves Pnt after the mark; returns "" and leaves Pnt when text or a
		/// value field stands before the command or comes before the mark.
		/// </summary>
		protected internal string KillPar()
		{
			FFieldPending = false;
			if (FLineText) return "";
			int p = Pnt;
			string w, prm;
			int next;
			while (p <= Lent)
			{
				byte c = PFile[p - 1];
				if (c == '\r' || c == '\n' || c == '{' || c == '}') { p++; continue; }
				if (c != '\\' || !ReadControlWord(p, out w, out prm, out next)) break;
				if (w == "par")
				{
					string passed = Latin1(Pnt, p - Pnt);
					Pnt = next;
					return passed;
				}
				if (w == "cell" || w == "row" || w == "sect" || w == "page" || w == "line" || w == "tab") break;
				p = next;
			}
			return "";
		}

		/// <summary>
		/// Text as RTF: backslash and braces escaped, tabs and line breaks as RTF words, and every
		/// other character outside ASCII as \uN.
		/// </summary>
		protected internal string txt2rtf(string s)
		{
			if (s == null) return "";
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '{': sb.Append("\\{"); break;
					case '}': sb.Append("\\}"); break;
					case '\t': sb.Append("\\tab "); break;
					case '\n': sb.Append("\\line "); break;
					case '\r': break;
					default:
						if (c > 127) sb.Append("\\u" + ((short)c).ToString() + "?");
						else sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}
		#endregion

		#region Tables of the last pass
		/// <summary>
		/// Marks the current end of the temporary output: the last pass copies the body up to
		/// here and writes table id there.
		/// </summary>
		protected internal void SaveToOutTable(int id)
		{
			EkOutTabRec r;
			r.id = id;
			r.n1 = (OutTab != null && OutTab.Length > 0) ? OutTab[OutTab.Length - 1].n2 : 0;
			r.n2 = Outf.Position;
			EkOutTabRec[] t = OutTab;
			Array.Resize(ref t, (t != null ? t.Length : 0) + 1);
			t[t.Length - 1] = r;
			OutTab = t;
		}

		protected internal void CmReadFontTable()
		{
			CmReadItemPos();
		}

		protected internal void CmReadColorTable()
		{
			CmReadItemPos();
		}

		protected internal void CmReadStyleSheet()
		{
			CmReadItemPos();
		}

		/// <summary>
		/// The info group is written back where it stood.
		/// </summary>
		protected internal void CmReadDocInfo()
		{
			CmReadItemPos();
			foreach (string s in RTFDocInfo) wr(s);
		}

		/// <summary>
		/// A colour table or stylesheet that the template lacks follows the font table when
		/// inserted RTF or image borders gave it entries.
		/// </summary>
		protected internal void OutFontTable()
		{
			wr(RTFFont.Text);
			if (!IsColorTable) OutColorTable();
		}

		protected internal void OutColorTable()
		{
			if (IsColorTable || RTFColor.Count > 0) wr(RTFColor.Text);
			if (!IsStyle && RTFStyle.Count > 0) OutStyle();
		}

		protected internal void OutStyle()
		{
			StringBuilder sb = new StringBuilder("{\\stylesheet");
			foreach (string s in RTFStyle) sb.Append(s);
			sb.Append("}");
			wr(sb.ToString());
		}

		protected internal void OutRaw()
		{
			string s = "";
			CmReadRawItem(ref s);
			wr(s);
		}
		#endregion
	}
}
