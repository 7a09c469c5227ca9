using System;
using System.Collections;
using System.Text;

namespace EkRtfBase
{
	/// <summary>
	/// The report's font table: the template's fonts under their own numbers and the fonts that
	/// inserted RTF adds under new numbers.
	/// </summary>
	public class EkFontStringList
	{
		internal ArrayList FNumbers = new ArrayList();
		internal ArrayList FBodies = new ArrayList();

		public int Count
		{
			get { return FNumbers.Count; }
		}

		/// <summary>
		/// Splits a font entry "{\f2\fswiss Arial;}" into its number and its body without the
		/// number; an entry with no \f number gives -1.
		/// </summary>
		public static string SplitEntry(string Entry, out int Number)
		{
			Number = -1;
			string s = Entry.Trim();
			int p = s.IndexOf("\\f", StringComparison.Ordinal);
			while (p > -1 && !(p + 2 < s.Length && Char.IsDigit(s[p + 2])))
				p = s.IndexOf("\\f", p + 2, StringComparison.Ordinal);
			if (p < 0) return s;
			int e = p + 2;
			while (e < s.Length && Char.IsDigit(s[e])) e++;
			Number = Convert.ToInt32(s.Substring(p + 2, e - p - 2));
			if (e < s.Length && s[e] == ' ') e++;
			return s.Substring(0, p) + s.Substring(e);
		}

		/// <summary>
		/// Adds a font entry of the template, keeping its number.
		/// </summary>
		public void Add(string Entry)
		{
			int n;
			string body = SplitEntry(Entry, out n);
			if (n < 0) return;
			FNumbers.Add(n);
			FBodies.Add(body);
		}

		/// <summary>
		/// The number of a font with the same definition, or the number given to it as a new
		/// font.
		/// </summary>
		public int UseFont(string Entry)
		{
			int n;
			string body = SplitEntry(Entry, out n);
			int i = FBodies.IndexOf(body);
			if (i > -1) return (int)FNumbers[i];
			int max = -1;
			foreach (int k in FNumbers) if (k > max) max = k;
			FNumbers.Add(max + 1);
			FBodies.Add(body);
			return max + 1;
		}

		public string Text
		{
			get
			{
				StringBuilder sb = new StringBuilder("{\\fonttbl");
				for (int i = 0; i < FNumbers.Count; i++)
				{
					string body = (string)FBodies[i];
					sb.Append("{\\f" + FNumbers[i].ToString() + (body.StartsWith("{\\") ? "" : " ") + body.Substring(1));
				}
				sb.Append("}");
				return sb.ToString();
			}
		}
	}

	/// <summary>
	/// The report's colour table; entry 0 is the automatic colour of the template.
	/// </summary>
	public class EkColorStringList
	{
		internal ArrayList FEntries = new ArrayList();

		public int Count
		{
			get { return FEntries.Count; }
		}

		internal static string Normalize(string Entry)
		{
			return Entry.Replace(" ", "").Replace("\r", "").Replace("\n", "").TrimEnd(';');
		}

		public void Add(string Entry)
		{
			FEntries.Add(Normalize(Entry));
		}

		/// <summary>
		/// The index of an equal colour, or of the colour added for it.
		/// </summary>
		public int UseColor(string Entry)
		{
			string s = Normalize(Entry);
			int i = FEntries.IndexOf(s);
			if (i > -1) return i;
			// A table begun here starts with the automatic colour, as a template's does.
			if (FEntries.Count == 0) FEntries.Add("");
			return FEntries.Add(s);
		}

		public string Text
		{
			get
			{
				StringBuilder sb = new StringBuilder("{\\colortbl");
				foreach (string s in FEntries) sb.Append(s + ";");
				sb.Append("}");
				return sb.ToString();
			}
		}
	}

	public struct EkRGBColor
	{
		public byte r, g, b;

		public EkRGBColor(byte r, byte g, byte b)
		{
			this.r = r;
			this.g = g;
			this.b = b;
		}
	}
}
