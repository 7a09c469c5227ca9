using System;
using System.Collections.Generic;
using EkRtfCons;

namespace EkRtfBase
{
	public enum EkRcTypes { rcdata, rcsimple, rcnottext }

	/// <summary>
	/// A compiled template field: the original text, data alias and field name or value, the
	/// RTF codes written after it, its format and how it resolved.
	/// </summary>
	public struct EkRowContent
	{
		public string stestf;
		public string Dalias;
		public string Field;
		public string sout;
		public EkFieldFormat fmt;
		public EkRcTypes ftype;
		public int NField;
		public EkRcTypes DefinedType;
		public bool Defined;
	}

	/// <summary>
	/// The compiled template: a list of integers read and written at Position. Writing before
	/// the end overwrites.
	/// </summary>
	public class EkCmArrayList
	{
		internal List<int> FItems = new List<int>();
		internal int FPosition;

		public int Position
		{
			get { return FPosition; }
			set { FPosition = value; }
		}

		public void Write(int Value)
		{
			if (FPosition < FItems.Count) FItems[FPosition] = Value;
			else FItems.Add(Value);
			FPosition++;
		}

		public int Read()
		{
			return FItems[FPosition++];
		}

		public void Free()
		{
			FItems.Clear();
			FPosition = 0;
		}
	}
}
