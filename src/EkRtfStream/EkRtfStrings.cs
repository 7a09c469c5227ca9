using System;
using System.Collections;
using System.Text;
using EkRtfBase;

namespace EkRtfStream
{
	/// <summary>
	/// The fonts of an inserted RTF fragment: each joins the report's font table (an equal font
	/// is shared) and its old number maps to the report's number.
	/// </summary>
	public class EKFontStrings : EKReplTable
	{
		internal EkStream FOwnerStream;

		public EKFontStrings(EkStream Owner)
		{
			FOwnerStream = Owner;
		}

		public bool AddNew(string Entry)
		{
			int old;
			EkFontStringList.SplitEntry(Entry, out old);
			if (old < 0) return false;
			AddRepl(old, FOwnerStream.FOwner.RTFFont.UseFont(Entry));
			return true;
		}
	}

	/// <summary>
	/// The colours of an inserted RTF fragment, mapped to the report's colour table; the
	/// fragment's automatic colour stays the automatic colour.
	/// </summary>
	public class EKColorStrings : EKReplTable
	{
		internal EkStream FOwnerStream;

		public EKColorStrings(EkStream Owner)
		{
			FOwnerStream = Owner;
		}

		public bool AddNew(int N, string Entry)
		{
			string s = EkColorStringList.Normalize(Entry);
			AddRepl(N, s.Length == 0 ? 0 : FOwnerStream.FOwner.RTFColor.UseColor(s));
			return true;
		}
	}

	/// <summary>
	/// The styles of an inserted RTF fragment: a style whose name the report has maps to the
	/// report's style, any other joins the stylesheet under a new number.
	/// </summary>
	public class EKStyleStrings : EKReplTable
	{
		internal EkStream FOwnerStream;
		internal ArrayList FAdded = new ArrayList();

		public EKStyleStrings(EkStream Owner)
		{
			FOwnerStream = Owner;
		}

		static readonly string[] StyleWords = { "\\s", "\\cs", "\\ds", "\\ts" };

		/// <summary>
		/// The style number of an entry (0 for a paragraph style with no \s), and where the number
		/// stands in it (-1 when it has none).
		/// </summary>
		internal static int StyleNumber(string Entry, out int Pos, out int Len)
		{
			Pos = -1;
			Len = 0;
			foreach (string w in StyleWords)
			{
				int p = 0;
				while ((p = Entry.IndexOf(w, p, StringComparison.Ordinal)) > -1)
				{
					int e = p + w.Length;
					if (e < Entry.Length && Char.IsDigit(Entry[e]))
					{
						int s = e;
						while (e < Entry.Length && Char.IsDigit(Entry[e])) e++;
						Pos = s;
						Len = e - s;
						return Convert.ToInt32(Entry.Substring(s, e - s));
					}
					p = e;
				}
			}
			return 0;
		}

		/// <summary>
		/// The style's name: its text outside control words and inner groups, before the ';'.
		/// </summary>
		internal static string StyleName(string Entry)
		{
			StringBuilder sb = new StringBuilder();
			int level = 0;
			for (int i = 0; i < Entry.Length; i++)
			{
				char c = Entry[i];
				if (c == '{') { level++; continue; }
				if (c == '}') { level--; continue; }
				if (c == '\\')
				{
					i++;
					while (i < Entry.Length && (Char.IsLetterOrDigit(Entry[i]) || Entry[i] == '-')) i++;
					if (i < Entry.Length && Entry[i] != ' ') i--;
					continue;
				}
				if (level == 1) sb.Append(c);
			}
			return sb.ToString().Trim().TrimEnd(';').Trim();
		}

		public bool AddNew(string Entry)
		{
			ArrayList styles = FOwnerStream.FOwner.RTFStyle;
			int pos, len;
			int old = StyleNumber(Entry, out pos, out len);
			string name = StyleName(Entry);
			int max = 0;
			foreach (string s in styles)
			{
				int p, l;
				int n = StyleNumber(s, out p, out l);
				if (String.Compare(StyleName(s), name, true) == 0)
				{
					AddRepl(old, n);
					return true;
				}
				if (n > max) max = n;
			}
			if (pos < 0) return true;
			string newEntry = Renumber(Entry.Substring(0, pos) + (max + 1).ToString() + Entry.Substring(pos + len));
			AddRepl(old, max + 1);
			FAdded.Add(styles.Add(newEntry));
			return true;
		}

		static readonly string[] FontWords = { "f", "af", "pnf" };
		static readonly string[] ColorWords = { "cf", "cb", "highlight", "chcbpat", "chcfpat", "cbpat", "cfpat",
			"brdrcf", "ulc", "pncf", "clcbpat", "clcfpat", "trcbpat", "trcfpat", "tscellcbpat", "tscellcfpat" };

		/// <summary>
		/// A style entry with its font and colour numbers turned into the report's.
		/// </summary>
		internal string Renumber(string Entry)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < Entry.Length)
			{
				int b = i + 1, e = b;
				if (Entry[i] != '\\' || b >= Entry.Length || !Char.IsLetter(Entry[b]))
				{
					int n = (Entry[i] == '\\' && b < Entry.Length) ? 2 : 1;
					sb.Append(Entry, i, n);
					i += n;
					continue;
				}
				while (e < Entry.Length && Char.IsLetter(Entry[e])) e++;
				string w = Entry.Substring(b, e - b);
				int d = e;
				while (d < Entry.Length && Char.IsDigit(Entry[d])) d++;
				sb.Append(Entry, i, e - i);
				if (d > e && Array.IndexOf(FontWords, w) > -1)
					sb.Append(FOwnerStream.FontTable.Old2New(Convert.ToInt32(Entry.Substring(e, d - e))));
				else if (d > e && Array.IndexOf(ColorWords, w) > -1)
					sb.Append(FOwnerStream.ColorTable.Old2New(Convert.ToInt32(Entry.Substring(e, d - e))));
				else
					sb.Append(Entry, e, d - e);
				i = d;
			}
			return sb.ToString();
		}

		static readonly string[] LinkWords = { "\\sbasedon", "\\snext", "\\slink" };

		/// <summary>
		/// Points the styles added from the fragment at the report's numbers of the styles they
		/// are based on, follow or link to.
		/// </summary>
		public void CorrectNewStyles()
		{
			ArrayList styles = FOwnerStream.FOwner.RTFStyle;
			foreach (int i in FAdded)
			{
				string s = (string)styles[i];
				foreach (string w in LinkWords)
				{
					int p = s.IndexOf(w, StringComparison.Ordinal);
					if (p < 0) continue;
					int b = p + w.Length, e = b;
					while (e < s.Length && Char.IsDigit(s[e])) e++;
					if (e == b) continue;
					s = s.Substring(0, b) + Old2New(Convert.ToInt32(s.Substring(b, e - b))).ToString() + s.Substring(e);
				}
				styles[i] = s;
			}
		}
	}
}
