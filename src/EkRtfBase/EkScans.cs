using System;
using System.Collections;

namespace EkRtfBase
{
	/// <summary>
	/// One scan or if/else block: where it starts in the compiled template and in the template
	/// text, its data source or while condition, and its state while the report runs. EkLngId is
	/// the kind: 0 scan, 1 after scanentry, 2 after scanfooter, 4 if, 5 else, 7 elsif.
	/// </summary>
	public class EkScanInfo
	{
		internal int FNumber;
		internal int FLevel;
		internal int FEkLngId;
		internal EkReportDataItem FDataItem;
		internal bool FIsEntry, FIsFooter, FIsWhile, FNewPage, FNoEof;
		internal string FWhileString;
		internal bool FFirstPass, FIsCompleted, FBalance, FScanManageResult;
		internal int FFullBalance;
		internal string FEmptyBalance = "";
		internal int FCmPosition, FEntryCmPosition;
		internal int FPnt, FEntryPnt;
		internal bool FFromElsIf;

		public int Number { get { return FNumber; } }
		public int EkLngId { get { return FEkLngId; } set { FEkLngId = value; } }
		public EkReportDataItem DataItem { get { return FDataItem; } }
		public bool IsEntry { get { return FIsEntry; } set { FIsEntry = value; } }
		public bool IsFooter { get { return FIsFooter; } set { FIsFooter = value; } }
		public bool IsWhile { get { return FIsWhile; } set { FIsWhile = value; } }
		public string WhileString { get { return FWhileString; } set { FWhileString = value; } }
		public bool NewPage { get { return FNewPage; } set { FNewPage = value; } }
		public bool NoEof { get { return FNoEof; } set { FNoEof = value; } }
		public bool FirstPass { get { return FFirstPass; } set { FFirstPass = value; } }
		public bool IsCompleted { get { return FIsCompleted; } set { FIsCompleted = value; } }
		public bool Balance { get { return FBalance; } set { FBalance = value; } }
		public int FullBalance { get { return FFullBalance; } set { FFullBalance = value; } }
		public string EmptyBalance { get { return FEmptyBalance; } set { FEmptyBalance = value; } }
		public int CmPosition { get { return FCmPosition; } set { FCmPosition = value; } }
		public int EntryCmPosition { get { return FEntryCmPosition; } set { FEntryCmPosition = value; } }
		public bool ScanManageResult { get { return FScanManageResult; } set { FScanManageResult = value; } }
	}

	/// <summary>
	/// The blocks of a report run. While the template compiles, EnterScan and ExitScan keep the
	/// open blocks; while it runs, SetCurrentScan selects the block an item belongs to.
	/// </summary>
	public class EkScans : IDisposable
	{
		internal EkRtfReport.EkRtf FReport;
		internal ArrayList FScans = new ArrayList();
		internal ArrayList FOpen = new ArrayList();
		internal EkScanInfo FCurrentScanInfo;

		public EkScans(EkRtfReport.EkRtf Report)
		{
			FReport = Report;
		}

		public int ScCount
		{
			get { return FScans.Count; }
		}

		/// <summary>
		/// The depth of open blocks while compiling; while running, the depth of the current block
		/// (0 when there is none).
		/// </summary>
		public int ScLevel
		{
			get
			{
				if (FOpen.Count > 0) return FOpen.Count;
				return (FCurrentScanInfo != null) ? FCurrentScanInfo.FLevel : 0;
			}
		}

		public EkScanInfo CurrentTopScanInfo
		{
			get { return (FOpen.Count > 0) ? (EkScanInfo)FOpen[FOpen.Count - 1] : null; }
		}

		public int CurrentScanNum
		{
			get { return (FOpen.Count > 0) ? CurrentTopScanInfo.FNumber : 0; }
		}

		/// <summary>
		/// How many else scopes that elsif commands opened are still open in the innermost if
		/// chain: the elsif scopes just below the top block. Raising it marks the scope that the
		/// last elsif opened; lowering it is done by ExitScan.
		/// </summary>
		public int ScElsIfCount
		{
			get
			{
				int n = 0;
				for (int i = FOpen.Count - 2; i >= 0 && ((EkScanInfo)FOpen[i]).FFromElsIf; i--) n++;
				return n;
			}
			set
			{
				if (value > ScElsIfCount && FOpen.Count > 1)
					((EkScanInfo)FOpen[FOpen.Count - 2]).FFromElsIf = true;
			}
		}

		public EkScanInfo CurrentScanInfo
		{
			get { return FCurrentScanInfo; }
		}

		public void EnterScan(int CmPos, int Pnt, EkReportDataItem DataItem, bool NewPage, bool NoEof, bool IsWhile, string WhileText, int LngId)
		{
			EkScanInfo si = new EkScanInfo();
			si.FNumber = FScans.Count + 1;
			si.FLevel = FOpen.Count + 1;
			si.FEkLngId = LngId;
			si.FDataItem = DataItem;
			si.FNewPage = NewPage;
			si.FNoEof = NoEof;
			si.FIsWhile = IsWhile;
			si.FWhileString = WhileText;
			si.FCmPosition = CmPos;
			si.FEntryCmPosition = CmPos;
			si.FPnt = Pnt;
			si.FEntryPnt = Pnt;
			si.FFirstPass = true;
			FScans.Add(si);
			FOpen.Add(si);
		}

		public void ExitScan()
		{
			if (FOpen.Count > 0) FOpen.RemoveAt(FOpen.Count - 1);
		}

		/// <summary>
		/// A scanentry section: the records repeat from here, the lines before it run once.
		/// </summary>
		public void SetScanEntry(int CmPos, int Pnt)
		{
			EkScanInfo si = CurrentTopScanInfo;
			si.FIsEntry = true;
			si.FEkLngId = 1;
			si.FEntryCmPosition = CmPos;
			si.FEntryPnt = Pnt;
		}

		/// <summary>
		/// A scanfooter section: it runs once after the last record.
		/// </summary>
		public void SetScanFooter(int CmPos, int Pnt)
		{
			EkScanInfo si = CurrentTopScanInfo;
			si.FIsFooter = true;
			si.FEkLngId = 2;
		}

		/// <summary>
		/// Selects block n (1-based) for the items that follow; 0 selects none.
		/// </summary>
		public void SetCurrentScan(int n)
		{
			FCurrentScanInfo = (n > 0 && n <= FScans.Count) ? (EkScanInfo)FScans[n - 1] : null;
		}

		public int ScanPnt
		{
			get { return FCurrentScanInfo.FPnt; }
		}

		public int ScanEntryPnt
		{
			get { return FCurrentScanInfo.FEntryPnt; }
		}

		public bool LastManageResult()
		{
			return FReport.ManageResult;
		}

		public bool NotDataSetEof()
		{
			return FCurrentScanInfo.FDataItem != null && !FCurrentScanInfo.FDataItem.Eof();
		}

		/// <summary>
		/// Whether the current scan has another pass: its data source is not at its end, and a
		/// while condition still holds.
		/// </summary>
		public bool NotEof()
		{
			EkScanInfo si = FCurrentScanInfo;
			if (si.FDataItem != null && si.FDataItem.Eof()) return false;
			if (si.FIsWhile) return FReport.ManageResult;
			return si.FDataItem != null;
		}

		public void GoFirst()
		{
			if (FCurrentScanInfo.FDataItem != null) FCurrentScanInfo.FDataItem.First();
		}

		public void GoNext()
		{
			if (FCurrentScanInfo.FDataItem != null) FCurrentScanInfo.FDataItem.Next();
		}

		public void Dispose()
		{
			FScans.Clear();
			FOpen.Clear();
			FCurrentScanInfo = null;
		}
	}
}
