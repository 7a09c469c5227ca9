using System;
using System.Windows.Forms;
using EkRtfBase;

namespace EkRtfReport
{
	public partial class EkRtf : EkBaseRTFReport
	{
		/// <summary>
		/// Item ids read from the compiled template stream by CmReadItemInfo. Non-negative ids and
		/// -1, -2 are field items, handled as fields in the switches below.
		/// </summary>
		private const int ItemScan = -3;
		private const int ItemEndScan = -4;
		private const int ItemBlockStart = -5;
		private const int ItemScanEntry = -11;
		private const int ItemScanFooter = -12;
		private const int ItemExpression = -13;
		private const int ItemEndExpression = -14;
		private const int ItemExecuteUdf = -15;
		private const int ItemRaw = -16;
		private const int ItemScanWhile = -21;
		private const int ItemIf = -23;
		private const int ItemEndIf = -24;

		/// <summary>
		/// Drops every adjacent "{}" pair from a string of braces. Example: "{{}}{" becomes "{}{"
		/// because the inner pair goes and the outer braces survive, since only direct neighbours
		/// are checked. One pass only.
		/// </summary>
		protected internal string RemoveEmptyBrackets(string s)
		{
			int i;
			int ln = s.Length;
			char c, p, n;
			string tmpRes = "";
			p = ' ';
			// A trailing space lets s[i] be read for the last character without an index check. It
			// is never copied to the result.
			s += ' ';
			for (i = 1; i <= ln; i++) {
				c = s[i - 1]; n = s[i];
				// An opening brace is kept only when the next character does not close it.
				if (c == '{' && n != '}') tmpRes += '{';
				// A closing brace is kept only when the previous character did not open it. p
				// holds the raw previous character, not the last one kept.
				if (c == '}' && p != '{') tmpRes += '}';
				p = c;
			}
			return tmpRes;
		}

		/// <summary>
		/// Walks forward from an if item to its matching end-if and collects the brace text that
		/// would be written if the block produced no output. The result goes to EmptyBalance. It
		/// leaves the stream after the end-if.
		/// </summary>
		protected internal void CountIfBalanceEmp(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{ 
			bool indocument = false;
			bool ismanage = false;
			EkRowContent rc;
			int tmpLevel;
			string tmpBalance;
			rc = new EkRowContent();
			tmpBalance = CountStringBalanceEmp(MPar);
			// The opening if has already been read, so the walk starts one level deep. Nested ifs
			// raise the level and end-ifs lower it.
			tmpLevel = 1;
			while (tmpLevel > 0) {
				CmReadItemInfo();
				switch (CmLastId) {
					case ItemBlockStart:
						CmReadBlocItem();
						// A literal block is taken from PFile between CmLastPnt and Pnt as it
						// stands after CmReadBlocItem.
						tmpBalance += CountBlockBalanceEmp(PFile, CmLastPnt - 1, Pnt - CmLastPnt);
						break;
					case ItemScanFooter:
						CmReadScanFooterItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemScanEntry:
						CmReadScanEntryItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemEndIf:
						if (tmpLevel > 1) {
							CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
							tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
							tmpLevel--;
						}
						else {
							CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
							tmpLevel--;
						}
						break;
					case ItemEndScan:
						CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemIf:
						CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						tmpLevel++;
						break;
					case ItemScanWhile:
					case ItemScan:
						if (CmLastId == ItemScan) CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
						else CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case -2:
					case -1:
					case 0:
					case 2:
					case 3:
					case 4:
					case 5:
						CmReadField(ref rc);
						tmpBalance += CountStringBalanceEmp(rc.sout);
						break;
					case ItemExpression:
						CmReadExprBeginItem(ref rc, ref indocument, ref ismanage, ref Mn);
						tmpBalance += CountStringBalanceEmp(rc.sout);
						// Only the opening text of an expression counts. The items up to the
						// end-expression item are stepped over unread.
						while (CmLastId != ItemEndExpression) { CmReadItemInfo(); CmStream.Position += CmSkip; }
						break;
					case ItemRaw:
						string s = "";
						CmReadRawItem(ref s);
						tmpBalance += CountStringBalanceEmp(s);
						break;
					default:
						CmStream.Position += CmSkip;
						break;
				}
			}
			// Adjacent "{}" pairs are removed, so an empty block leaves only the braces that are
			// still open or closed.
			Scs.CurrentScanInfo.EmptyBalance = RemoveEmptyBrackets(tmpBalance);
		}

		/// <summary>
		/// Records the empty balance first and then rewinds the stream to the start of the if. This
		/// way normal processing reads the block again from its first item.
		/// </summary>
		protected internal void CountIfBalance(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{
			this.CountIfBalanceEmp(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
			// The read position comes back to the stored scan position, and Pnt comes back to the
			// stored output pointer. Both must be restored, or output resumes past the block.
			CmStream.Position = Scs.CurrentScanInfo.CmPosition;
			CmReadItemInfo();
			CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
			Pnt = Scs.ScanPnt;
			Scs.CurrentScanInfo.FullBalance = 0;
			Scs.CurrentScanInfo.Balance = true;
}

		/// <summary>
		/// Net brace depth of ln raw bytes starting at index. A brace that follows a backslash is
		/// escaped and does not count. Example: "{\{}" gives 1 - 1 = 0.
		/// </summary>
		protected internal int CountBlockBalance(byte[] pnt, int index, int ln)
		{
			int i;
			char c, p;
			int tmpBalance = 0;
			p = ' ';
			for (i = 1; i <= ln; i++)
			{
				c = (char)pnt[index + i - 1];
				if (c == '{' && p != '\\') tmpBalance++;
				if (c == '}' && p != '\\') tmpBalance--;
				p = c;
			}
			return tmpBalance;
		}

		/// <summary>
		/// Same count as CountBlockBalance, taken over a string.
		/// </summary>
		protected internal int CountStringBalance(string s)
		{
			int i, ln;
			char c, p;
			int tmpBalance = 0;
			p = ' ';
			ln = s.Length;
			for (i = 1; i <= ln; i++)
			{
				c = s[i - 1];
				if (c == '{' && p != '\\') tmpBalance++;
				if (c == '}' && p != '\\') tmpBalance--;
				p = c;
			}
			return tmpBalance;
		}

		/// <summary>
		/// Totals the net brace depth of a whole scan body, from its start up to the footer or,
		/// with no footer, up to the end-scan. The result is stored in FullBalance.
		/// </summary>
		protected internal void CountScanBalanceFull(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
{ 
			bool indocument = false, ismanage = false; 
			EkRowContent rc;
			int stopId, tmpBalance, tmpLevel;
			bool Break;
			string s = "";
			rc = new EkRowContent();
			// With an entry section, the walk steps over everything, including nested scans, up to
			// the entry item, so the count starts after it.
			if (Scs.CurrentScanInfo.IsEntry) {
				while (CmLastId != ItemScanEntry) {
					CmReadItemInfo(); 
					switch (CmLastId) {
						case ItemScanWhile:
						case ItemScan:
							if (CmLastId == ItemScan) CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
							else CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
							tmpLevel = 1;
							while (tmpLevel > 0) {
								CmReadItemInfo();
								if (CmLastId == ItemScan || CmLastId == ItemScanWhile) tmpLevel++;
								if (CmLastId == ItemEndScan) tmpLevel--;
								CmStream.Position += CmSkip;
							}
							break;
						case ItemScanEntry:
							CmReadScanEntryItem(ref fldoutstr, ref MPar, ref Mn);
							break;
						default:
							CmStream.Position += CmSkip;
							break;
					}
				}
			}
			tmpBalance = CountStringBalance(MPar);
			// The stop item depends on whether the scan has a footer.
			if (Scs.CurrentScanInfo.IsFooter) stopId = ItemScanFooter; else stopId = ItemEndScan;
			Break = false;
			while (!Break) {
				CmReadItemInfo();
				switch (CmLastId) {
					case ItemBlockStart:
						CmReadBlocItem();
						tmpBalance += CountBlockBalance(PFile, CmLastPnt - 1, Pnt - CmLastPnt);
						break;
					case ItemScanFooter:
						CmReadScanFooterItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalance(fldoutstr);
						if (stopId == ItemScanFooter) Break = true;
						break;
					case ItemEndScan:
						CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalance(fldoutstr);
						if (stopId == ItemEndScan)Break = true;
						break;
					case ItemEndIf:
						CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalance(fldoutstr + MPar);
						break;
					case ItemIf:
						CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
						tmpBalance += CountStringBalance(fldoutstr + MPar);
						break;
					case ItemScanWhile:
					case ItemScan:
						if (CmLastId == ItemScan) CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
						else CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalance(fldoutstr);
						tmpLevel = 1;
						// A nested scan is stepped over as a unit. Only its opening text and final
						// parameters add to the count.
						while (tmpLevel > 0) {
							CmReadItemInfo();
							if (CmLastId == ItemScan || CmLastId == ItemScanWhile) tmpLevel++;
							if (CmLastId == ItemEndScan) tmpLevel--;
							if (CmLastId == ItemEndScan)
								CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
							else
								CmStream.Position += CmSkip;
						}
						tmpBalance += CountStringBalance(MPar);
						break;
					case -2:
					case -1:
					case 0:
					case 2:
					case 3:
					case 4:
					case 5:
						CmReadField(ref rc);
						tmpBalance += CountStringBalance(rc.sout);
						break;
					case ItemExpression:
						CmReadExprBeginItem(ref rc, ref indocument, ref ismanage, ref Mn);
						tmpBalance += CountStringBalance(rc.sout);
						while (CmLastId != ItemEndExpression) { CmReadItemInfo(); CmStream.Position += CmSkip; }
						break;
					case ItemRaw:
						s = "";
						CmReadRawItem(ref s);
						tmpBalance += CountStringBalance(s);
						break;
					default:
						CmStream.Position += CmSkip;
						break;
				}
			}
			Scs.CurrentScanInfo.FullBalance = tmpBalance;
}

		/// <summary>
		/// Runs the empty-balance pass and then the full-balance pass, rewinding between them and
		/// after them. The scan is then read again from its first item. The order matters because
		/// each pass consumes the stream.
		/// </summary>
		protected internal void CountScanBalance(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{
			this.CountScanBalanceEmp(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
			CmStream.Position = Scs.CurrentScanInfo.CmPosition;
			CmReadItemInfo();
			CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
			Pnt = Scs.ScanPnt;
			this.CountScanBalanceFull(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
			Scs.CurrentScanInfo.Balance = true;
			CmStream.Position = Scs.CurrentScanInfo.CmPosition;
			CmReadItemInfo();
			CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
			Pnt = Scs.ScanPnt;
		}

		/// <summary>
		/// Like CountIfBalanceEmp, but for a scan block. Nested scans raise the level and end-scans
		/// lower it.
		/// </summary>
		protected internal void CountScanBalanceEmp(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{
			bool indocument = false; 
			bool ismanage = false; 
			EkRowContent rc;
			int tmpLevel = 0;
			string s = "", tmpBalance = "";
			rc = new EkRowContent();
			tmpBalance = CountStringBalanceEmp(MPar);
			tmpLevel = 1;
			while (tmpLevel > 0) {
				CmReadItemInfo();
				switch (CmLastId) {
					case ItemBlockStart:
						CmReadBlocItem();
						tmpBalance += CountBlockBalanceEmp(PFile, CmLastPnt - 1, Pnt - CmLastPnt);
						break;
					case ItemScanFooter:
						CmReadScanFooterItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemScanEntry:
						CmReadScanEntryItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemEndIf:
						CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemEndScan:
						// Only end-scans of nested scans add their text. The closing end-scan of
						// this block adds nothing.
						if (tmpLevel > 1) {
							CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
							tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
							tmpLevel--;
						}
						else {
							CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
							tmpLevel--;
						}
						break;
					case ItemIf:
						CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						break;
					case ItemScanWhile:
					case ItemScan:
						if (CmLastId == ItemScan) CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
						else CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
						tmpBalance += CountStringBalanceEmp(fldoutstr + MPar);
						tmpLevel++;
						break;
					case -2:
					case -1:
					case 0:
					case 2:
					case 3:
					case 4:
					case 5:
						CmReadField(ref rc);
						tmpBalance += CountStringBalanceEmp(rc.sout);
						break;
					case ItemExpression:
						CmReadExprBeginItem(ref rc, ref indocument, ref ismanage, ref Mn);
						tmpBalance += CountStringBalanceEmp(rc.sout);
						while (CmLastId != ItemEndExpression) { CmReadItemInfo(); CmStream.Position += CmSkip; }
						break;
					case ItemRaw:
						s = "";
						CmReadRawItem(ref s);
						tmpBalance += CountStringBalanceEmp(s);
						break;
					default:
						CmStream.Position += CmSkip;
						break;
				}
			}
			Scs.CurrentScanInfo.EmptyBalance = RemoveEmptyBrackets(tmpBalance);
		}

		/// <summary>
		/// Steps over a false if block up to its matching end-if and writes the empty balance so
		/// the braces stay paired. The closing text of the end-if is written after it.
		/// </summary>
		protected internal void SkipIfBlock(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{
			int tmpLevel = 1;
			while (tmpLevel > 0) {
				CmReadItemInfo();
				// Structural items reset the current scan by Mn. Plain items and expressions,
				// which clear resetScan, do not.
				bool resetScan = true;
				switch (CmLastId) {
					case ItemScan:
						CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanWhile:
						CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanEntry:
						CmReadScanEntryItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanFooter:
						CmReadScanFooterItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemExpression:
						// The expression body is stepped over without evaluation.
						CmStream.Position += CmSkip;
						while (CmLastId != ItemEndExpression) { CmReadItemInfo(); CmStream.Position += CmSkip; }
						resetScan = false;
						break;
					case ItemEndScan:
						CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemEndIf:
						tmpLevel--;
						CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemIf:
						tmpLevel++;
						CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
						break;
					default:
						CmStream.Position += CmSkip;
						resetScan = false;
						break;
				}

				if (resetScan) {
					Scs.CurrentScanInfo.FirstPass = true;
					Scs.SetCurrentScan(Mn);
				}
			}
			wr(Scs.CurrentScanInfo.EmptyBalance);
			wr(fldoutstr);
			wr(MPar);
		}

		/// <summary>
		/// Reads an expression inside a skipped block without producing output. A simulated
		/// parameter stack is kept so function calls still receive their argument count.
		/// InitFunctions runs only for functions with a negative number.
		/// </summary>
		protected internal void InitSkipUDF()
		{
			bool indocument = false;
			bool ismanage = false;
			EkRowContent rc, tmpResult;
			rc = new EkRowContent();
			tmpResult = new EkRowContent();
			object[] localsArray = new object[] { };
			int localsSize = 0;
			ushort Mn = 0;
			object[] tmpParamsArray = new object[] { };
			object[] tmpArgsArray = new object[] { };
			int i, regTop, argNum, sSize, fNum, ln, iifNum, mainNum;
			regTop = -1; sSize = 0;
			Array.Resize(ref tmpParamsArray, 0);
			Array.Resize(ref tmpArgsArray, 0);
			localsSize = 0;
			Array.Resize(ref localsArray, 0);
			indocument = false;
			Mn = 0;
			CmReadExprBeginItem(ref rc, ref indocument, ref ismanage, ref Mn);
			Scs.SetCurrentScan(Mn);
			try {
				do {
					CmReadItemInfo();
					switch (CmLastId) {
						case -2:
						case -1:
							CmReadField(ref tmpResult);
							// regTop is the top index of the parameter stack. The array grows by
							// one when a push would pass its size.
							regTop++;
							if (sSize < regTop + 1) {
								sSize++;
								Array.Resize(ref tmpParamsArray, sSize);
							}
							tmpParamsArray[regTop] = null;
							break;
						case 0:
							CmReadField(ref tmpResult);
							regTop++;
							if (sSize < regTop + 1) {
								sSize++;
								Array.Resize(ref tmpParamsArray, sSize);
							}
							tmpParamsArray[regTop] = tmpResult.Field;
							break;
						case 2:
						case 3:
						case 4:
						case 5:
							CmReadField(ref tmpResult);
							regTop++;
							if (sSize < regTop + 1) {
								sSize++;
								Array.Resize(ref tmpParamsArray, sSize);
							}
							tmpParamsArray[regTop] = new EkReportVariable(this);
							((EkReportVariable)tmpParamsArray[regTop]).Local = true;
							localsSize++;
							Array.Resize(ref localsArray, localsSize);
							localsArray[localsSize - 1] = tmpParamsArray[regTop];
							break;
						case ItemEndExpression:
							CmReadExprEndItem();
							break;
						case ItemExecuteUdf:
							CmReadExecuteUDFItem(out fNum, out ln, out iifNum, out argNum, out mainNum);
							Array.Resize(ref tmpArgsArray, ln);
							// Takes the top ln entries as arguments in their original order. The
							// call result replaces them as one null slot.
							for (i = ln - 1; i >= 0; i--)
								tmpArgsArray[i] = tmpParamsArray[regTop - ln + i + 1];
							if (fNum < 0) InitFunctions(fNum, tmpArgsArray, ln, ref rc.Field);
							tmpArgsArray = null;
							regTop = regTop - ln;
							regTop++;
							if (sSize < regTop + 1) {
								sSize++;
								Array.Resize(ref tmpParamsArray, sSize);
							}
							tmpParamsArray[regTop] = null;
							break;
						default:
							CmStream.Position += CmSkip;
							break;
					}
				}
				while (!(CmLastId == ItemEndExpression));
			}
			finally {
				i = 0;
				while (i <= localsSize - 1) {
					localsArray[i] = null;
					i++;
				}
				tmpParamsArray = null;
				tmpArgsArray = null;
				localsArray = null;
			}
		}

		/// <summary>
		/// Like SkipIfBlock, but counts scan nesting and sends expressions through InitSkipUDF
		/// rather than stepping over them raw.
		/// </summary>
		protected internal void SkipScanBlock(ref string fldoutstr, ref string MPar, ref ushort Mn, ref bool MElseFlag)
		{
			int tmpLevel = 1;
			while (tmpLevel > 0) {
				CmReadItemInfo();
				bool resetScan = true;
				switch (CmLastId) {
					case ItemScan:
						tmpLevel++;
						CmReadScanItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanWhile:
						tmpLevel++;
						CmReadScanWhileItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanEntry:
						CmReadScanEntryItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemScanFooter:
						CmReadScanFooterItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemExpression:
						InitSkipUDF();
						resetScan = false;
						break;
					case ItemEndScan:
						tmpLevel--;
						CmReadEndScanItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemEndIf:
						CmReadEndIfItem(ref fldoutstr, ref MPar, ref Mn);
						break;
					case ItemIf:
						CmReadIfItem(ref fldoutstr, ref MPar, ref Mn, ref MElseFlag);
						break;
					default:
						CmStream.Position += CmSkip;
						resetScan = false;
						break;
				}
				if (resetScan) {
					Scs.CurrentScanInfo.FirstPass = true;
					Scs.SetCurrentScan(Mn);
				}
			}
			wr(Scs.CurrentScanInfo.EmptyBalance);
			wr(fldoutstr);
			wr(MPar);
		}
	}
}
