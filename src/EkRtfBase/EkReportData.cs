using System;
using System.Collections;
using System.Data;

namespace EkRtfBase
{
	/// <summary>
	/// A cursor over the rows of a DataTable, known to the template by its alias.
	/// </summary>
	public class EkReportDataItem
	{
		internal string FAlias;
		internal DataTable FTable;
		internal int FRecNo;
		internal bool FBof;

		public EkReportDataItem(string Alias, DataTable Table)
		{
			FAlias = Alias;
			FTable = Table;
			First();
		}

		public string Alias
		{
			get { return FAlias; }
		}

		public int ColumnsCount()
		{
			return FTable.Columns.Count;
		}

		public int IndexOf(string ColumnName)
		{
			return FTable.Columns.IndexOf(ColumnName);
		}

		public Type GetColumnType(int ColumnIndex)
		{
			return FTable.Columns[ColumnIndex].DataType;
		}

		/// <summary>
		/// The value of the column in the current row; DBNull and a position past the last row
		/// give null.
		/// </summary>
		public object GetItemByIndex(int ColumnIndex)
		{
			if (Eof()) return null;
			object o = FTable.Rows[FRecNo][ColumnIndex];
			return (o is DBNull) ? null : o;
		}

		public bool Eof()
		{
			return FRecNo >= FTable.Rows.Count;
		}

		public bool Bof()
		{
			return FBof;
		}

		public void First()
		{
			FRecNo = 0;
			FBof = true;
		}

		public void Next()
		{
			if (!Eof()) FRecNo++;
			FBof = false;
		}

		public void Prior()
		{
			if (FRecNo > 0) FRecNo--;
			else FBof = true;
		}

		public void Last()
		{
			FRecNo = Math.Max(FTable.Rows.Count - 1, 0);
			FBof = FTable.Rows.Count == 0;
		}
	}

	/// <summary>
	/// The report's data sources. A template names a source by its alias, or by a letter A..Z
	/// for its position.
	/// </summary>
	public class EkReportDataCollection
	{
		internal ArrayList FItems = new ArrayList();

		public int Count
		{
			get { return FItems.Count; }
		}

		public EkReportDataItem this[int Index]
		{
			get { return (EkReportDataItem)FItems[Index]; }
		}

		/// <summary>
		/// Adds a DataTable under an alias and returns its position. An alias already in use is
		/// refused.
		/// </summary>
		public int Add(string Alias, DataTable Table)
		{
			if (FindAlias(Alias) > -1)
				throw new Exception("Data alias " + Alias + " already exists");
			return FItems.Add(new EkReportDataItem(Alias, Table));
		}

		/// <summary>
		/// The position of the source with this alias, compared without regard to case; -1 when
		/// none has it.
		/// </summary>
		public int FindAlias(string Alias)
		{
			for (int i = 0; i < FItems.Count; i++)
				if (String.Compare(((EkReportDataItem)FItems[i]).Alias, Alias, StringComparison.OrdinalIgnoreCase) == 0)
					return i;
			return -1;
		}
	}

	/// <summary>
	/// A column of a data source as a function argument.
	/// </summary>
	public class EkDataField
	{
		public EkReportDataItem Source;
		public int ColumnIndex;

		public object Value
		{
			get { return Source.GetItemByIndex(ColumnIndex); }
		}
	}
}
