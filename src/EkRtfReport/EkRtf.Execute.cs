using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using EkRtfReport;
using EkRtfBase;
using EkRtfCons;
using EkFunc;

namespace EkRtfReport
{
	//     EkRtf element is an EkBaseRtfReport inherited report control element. 
	public partial class EkRtf : EkBaseRTFReport
	{
		public EkRtf(IContainer Container)
			: base(Container)
		{
			CommonCreate();
		}

		//     A procedure inserts data field value in compiled template(RTF) output.
		// 
		// Remarks:
		//     This procedure processes all RTF input fields of a template and also all fields 
		//     inside all scan blocks. This procedure puts firstly all scans and their columns, merged data fields
		//     user defined expressions and various template parameters in output RTF file. This task uses input 
		//     fields from compiled RTF template input and writes output to descriptor "Outf". Formatting of 
		//     all output data fields is done here too. 
		//     Scan blocks are differentiate from normal fields and written to output RTF file with more 
		//     passes of file - on pass for each records of scan dataset. This task is the second task after
		//     template compiling and it compiles temporary data file to output RTF file.

		protected internal virtual void PutField()
		{
			DocColorTable = null;
			DocColorCount = 0;
			SetOutfToNil();
			RTFFont = null;
			IsFontTable = false;
			RTFColor = null;
			IsColorTable = false;
			RTFStyle = null;
			IsStyle = false;
			RTFDocInfo = null;
			IsDocInfo = false;
			LastBoundaryPnt = -1;
			KwdPnt = -1;
			OutTab = null;
			ushort ScId = 0;

			string fldname = "";
			int sp = 0;
			bool ifres = false, firstpass;
			string flddescrip, fldnameformat, fldTxt;
			EkRtfCons.EkFieldFormat Fmt;
			int Found;

			try
			{

				RTFFont = new EkFontStringList();
				RTFColor = new EkColorStringList();
				RTFStyle = new ArrayList();
				RTFDocInfo = new ArrayList();


				flddescrip = "";
				fldnameformat = "";


				PrintRTI("--------- Read template ---------\r\n");

				ReadFileBody();
				// Only the first five bytes are tested, and they must be "{\rtf". Anything else is
				// rejected before the output file is touched, so an existing output survives a
				// wrong template.
				if (chr(PFile[0]) != '{' || chr(PFile[1]) != '\\' || chr(PFile[2]) != 'r' || chr(PFile[3]) != 't' || chr(PFile[4]) != 'f')
				{
					// The template buffer is released here only when it was read for this run. A
					// template loaded beforehand (TmLoaded) stays owned by the caller.
					if (!TmLoaded)
						FreePFile();
					throw new Exception("Template is not RTF file.");
				}

				// An earlier output is deleted before compiling starts. If a later step fails, no
				// stale report remains under the same name.
				if (System.IO.File.Exists(OutFile))
				{
					System.IO.File.Delete(OutFile);
				}

				PrintRTI("--------- Compile template ---------\r\n");

				CreateCmStream();
				CmSaveBegin();

				this.UnicodeSkipCount = 1;
				this.UcStack.Clear();
				while (!FileEof())
				{
					fldTxt = GetNextReportField();
					PrintRTI("testf=" + fldTxt);
					CutRtString(fldTxt, ref flddescrip, ref fldnameformat);
					Fmt = new EkFieldFormat(0, 0, 0, 0, 0);
					Fmt.FmtNumber = 0;
					// fldnum classifies the field. Negative codes are control items (scan, if,
					// else, blocks), 0 is a variable, 1 a user defined function and 2 to 5
					// constants. The switch below depends on that numbering.
					Found = fldnum(ref flddescrip, ref Fmt);
					PrintRTI("Type = " + Found + " Field = " + flddescrip + " Scan level = " + Scs.ScLevel + "\r\n");
					switch (Found)
					{
						case -27:
							ProcessElsIfDefinition(ref flddescrip, ref fldnameformat, ref fldname, ref sp);
							break;
						case -25:
							ProcessElseDefinition(ref flddescrip, ref fldnameformat, ref fldname, ref sp);
							break;
						case ItemEndIf:
							ProcessEndIfDefinition(ref flddescrip, ref fldnameformat, ref fldname, ref sp);
							break;
						case ItemIf:
							ProcessIfDefinition(ref flddescrip, ref fldnameformat, ref fldname, ref sp);
							break;
						case ItemExpression:
							ProcessExpression(ref flddescrip, ref fldnameformat, ref Fmt);
							break;
						case ItemScanFooter:
						case ItemScanEntry:
						case ItemEndScan:
						case ItemScan:
							ProcessScanDefinition(Found, ref flddescrip, ref fldnameformat, ref fldname, ref sp);
							break;
						case -5:
							CmSaveBlocItem();
							break;
						case -2:
						case -1:
							CmSaveField(Found, ProcessField(Found, ref flddescrip, ref fldnameformat, ref fldTxt, ref Fmt));
							break;
						case 0:
							CmSaveField(0, ProcessVar(ref flddescrip, ref fldnameformat, ref fldTxt, ref Fmt));
							break;
						case 1:
							// The field description is passed for both of the first two
							// parameters.
							ProcessUDF(ref flddescrip, ref flddescrip, ref fldnameformat, ref Fmt);
							break;
						case 2:
						case 3:
						case 4:
						case 5:
							CmSaveField(Found, ProcessConst(Found, ref flddescrip, ref fldnameformat, ref fldTxt, ref Fmt));
							break;
					}
				}  // while
				// The compiled stream must be closed before the nesting check, because the run
				// pass reads it back from the start.
				CmSaveEnd();

				// A scan or if still open at the end of the template means a missing endscan or
				// endif. EkLngId 0, 1 and 2 mark scan kinds, and 4, 5 and 7 mark if kinds. Other
				// kinds pass this check silently.
				if (Scs.ScLevel > 0)
				{
					if (Scs.CurrentTopScanInfo.EkLngId == 0
						|| Scs.CurrentTopScanInfo.EkLngId == 1
						|| Scs.CurrentTopScanInfo.EkLngId == 2)
					{
						throw new Exception("Nesting error - endscan expected, but end of document found");
					}
					else if (Scs.CurrentTopScanInfo.EkLngId == 4
						|| Scs.CurrentTopScanInfo.EkLngId == 5
						|| Scs.CurrentTopScanInfo.EkLngId == 7)
					{
						throw new Exception("Endif expected, but end of document found");
					}
				}


				PrintRTI("--------- Run Report ---------\r\n");
				InTable = false;

				CreateTmpStream();
				SetOutfToTmp();
				flddescrip = "";
				fldnameformat = "";
				Pnt = 0;
				SeekToBeginCmStream();
				PrintRTI("Before While Position = " + CmStream.Position + " CmSkip = " + CmSkip + " CmLastID = " + CmLastId + "\r\n");
				// -10000 is the end marker the compiled stream is read up to. Every item must be
				// consumed or skipped, or the loop would stall.
				while (!(CmLastId == -10000))
				{
					CmReadItemInfo();
					PrintRTI("Inside while Position = " + CmStream.Position + " CmSkip = " + CmSkip + " CmLastID = " + CmLastId + "\r\n");
					switch (CmLastId)
					{
						case -20:
							PrintRTI("-20 DocInfo\r\n");
							CmReadDocInfo();
							// Document info, style sheet and color and font tables are only
							// recorded here with their positions. The tables themselves are
							// written in the final copy pass, after the whole body exists in the
							// temporary stream.
							SaveToOutTable(-20);
							break;
						case -19:
							PrintRTI("-19 StyleSheet\r\n");
							CmReadStyleSheet();
							SaveToOutTable(-19);
							break;
						case -18:
							PrintRTI("-18 ColorTable\r\n");
							CmReadColorTable();
							SaveToOutTable(-18);
							break;
						case -17:
							PrintRTI("-17 FontTable\r\n");
							CmReadFontTable();
							SaveToOutTable(-17);
							break;
						case ItemRaw:
							PrintRTI("[-16]");
							OutRaw();
							break;
						case ItemExpression:
							PrintRTI("[-13 UDF]");
							OutUDF();
							break;
						case -10:
							PrintRTI("[-10]");
							CmReadBalancedBlocItem();
							// This copies template bytes straight from PFile. The length is the
							// distance from the item start (CmLastPnt - 1) to the position the
							// read advanced Pnt to.
							wrBlock(PFile, CmLastPnt - 1, Pnt - CmLastPnt);
							break;
						case -7:
							PrintRTI("[-7 EndTableRow]");
							CmReadTableEnd();
							InTable = false;
							break;
						case -6:
							PrintRTI("[-7 BeginTableRow]");
							CmReadTableBegin();
							InTable = true;
							break;
						case ItemBlockStart:
							PrintRTI("[-5]");
							CmReadBlocItem();
							wrBlock(PFile, CmLastPnt - 1, Pnt - CmLastPnt);
							break;
						case ItemScanEntry:
							PrintRTI("-11 ScanEntry\r\n");
							CmReadScanEntryItem(ref fldnameformat, ref fldname, ref ScId);
							wr(fldnameformat);
							wr(fldname);
							Scs.SetCurrentScan(ScId);
							break;
						case -22:
							PrintRTI("-22 Skip scan dataset\r\n");
							CmReadScanSkipItem(ref ScId);
							Scs.SetCurrentScan(ScId);
							// Skipping a dataset row happens only while rows remain, so GoNext is
							// never called past the end.
							if (Scs.NotDataSetEof())
							{
								Scs.GoNext();
							}

							// For a while-scan, a skip forces ManageResult to false, which ends
							// the loop condition.
							if (Scs.CurrentScanInfo.IsWhile)
							{
								ManageResult = false;
							}
							break;
						case ItemEndIf:

							PrintRTI("-24 ENDIF\r\n");
							ScId = 0;
							CmReadEndIfItem(ref fldnameformat, ref fldname, ref ScId);

							Scs.SetCurrentScan(ScId);
							Scs.CurrentScanInfo.FirstPass = false;
							wr(fldnameformat);
							wr(fldname);

							Scs.CurrentScanInfo.IsCompleted = true;
							// After endif, the manage result returns to the value saved when the
							// matching if was entered, so nesting restores the outer state.
							ManageResult = Scs.CurrentScanInfo.ScanManageResult;
							break;
						case ItemScanFooter:
						case ItemEndScan:
							PrintRTI("-12 -4 ScanFooter or EndScan\r\n");
							ScId = 0;
							if (CmLastId == ItemEndScan)
							{
								CmReadEndScanItem(ref fldnameformat, ref fldname, ref ScId);
							}
							else
							{
								CmReadScanFooterItem(ref fldnameformat, ref fldname, ref ScId);
							}
							Scs.SetCurrentScan(ScId);
							Scs.CurrentScanInfo.FirstPass = false;
							wr(fldnameformat);
							// OnScanRecord fires at the footer only while records remain and the
							// scan is not yet completed. It fires once per record that follows the
							// first one.
							if (Scs.NotEof())
							{
								if (!Scs.CurrentScanInfo.IsCompleted)
								{
									if (null != get_OnScanRecord())
									{
										PrintRTI("Call OnScanRecord\r\n");
										get_OnScanRecord()(Scs.CurrentScanInfo);
									}
								}
							}
							if (Scs.NotEof() && !Scs.CurrentScanInfo.IsCompleted)
							{
								PrintRTI("Scs.NotEof\r\n");
								// This balances RTF braces before jumping back to the scan start.
								// A negative FullBalance opens groups and a positive one closes
								// them. For example, -2 writes "{{" and 3 writes "}}}", while 0
								// writes nothing.
								Found = Scs.CurrentScanInfo.FullBalance;
								while (!(Found > -1))
								{
									wr("{");
									Found++;
								}
								Found = 1;
								while (!(Found > Scs.CurrentScanInfo.FullBalance))
								{
									wr("}");
									Found++;
								}
								// The compiled stream is rewound to the scan's entry item, and the
								// template pointer to the scan start, so the same block is emitted
								// again for the next record.
								sp = Scs.CurrentScanInfo.EntryCmPosition;
								CmStream.Position = sp;
								CmReadItemInfo();
								switch (CmLastId)
								{
									case ItemScanWhile:
										CmReadScanWhileItem(ref fldnameformat, ref fldname, ref ScId);
										break;
									case ItemScanEntry:
										CmReadScanEntryItem(ref fldnameformat, ref fldname, ref ScId);
										break;
									case ItemScan:
										CmReadScanItem(ref fldnameformat, ref fldname, ref ScId);
										break;
								}
								// Pnt must be reset after re-reading the entry item, because that
								// read advances it.
								Pnt = Scs.ScanEntryPnt;
								wr(fldname);
								if (Scs.CurrentScanInfo.NewPage)
								{
									wr("\\page ");
								}
							}
							else
							{
								PrintRTI("Eof in ScanFooter or EndScan\r\n");
								wr(fldname);
								// FirstPass is set again so a later re-entry of this scan, for
								// example inside an outer scan, starts as a first pass.
								Scs.CurrentScanInfo.FirstPass = true;
								if (!Scs.CurrentScanInfo.IsCompleted)
								{
									// OnScanEof fires only once per scan run, guarded by
									// IsCompleted.
									if (null != get_OnScanEof())
									{
										get_OnScanEof()(Scs.CurrentScanInfo);
									}
									Scs.CurrentScanInfo.IsCompleted = true;
								}
							}
							break;
						case ItemIf:
							PrintRTI("[-23 IF]");
							ScId = 0;
							CmReadIfItem(ref fldnameformat, ref fldname, ref ScId, ref ifres);
							wr(fldnameformat);

							// Outside any scan the if is always treated as a first pass. Inside a
							// scan it inherits the pass state of the enclosing scan.
							firstpass = true;
							if (Scs.ScLevel > 0)
							{
								firstpass = Scs.CurrentScanInfo.FirstPass;
							}
							Scs.SetCurrentScan(ScId);
							Scs.CurrentScanInfo.FirstPass = firstpass;

							// Brace balance is computed once per scan info and reused on later
							// passes.
							if (!(Scs.CurrentScanInfo.Balance))
							{
								CountIfBalance(ref fldnameformat, ref fldname, ref ScId, ref ifres);
							}

							Scs.CurrentScanInfo.ScanManageResult = Scs.LastManageResult();
							// The block is skipped when the condition result equals the current
							// manage result. Otherwise its content is written and processing
							// continues inside it.
							if (ifres == Scs.LastManageResult())
							{
								SkipIfBlock(ref fldnameformat, ref fldname, ref ScId, ref ifres);
								Scs.CurrentScanInfo.IsCompleted = true;
							}
							else
							{
								wr(fldname);
								Scs.CurrentScanInfo.IsCompleted = false;
							}
							break;
						case ItemScanWhile:
						case ItemScan:
							PrintRTI("-3 -21 Scan or ScanWhile\r\n");
							ScId = 0;
							if (CmLastId == ItemScan)
							{
								CmReadScanItem(ref fldnameformat, ref fldname, ref ScId);
							}
							else
							{
								CmReadScanWhileItem(ref fldnameformat, ref fldname, ref ScId);
							}
							wr(fldnameformat);
							Scs.SetCurrentScan(ScId);

							Scs.CurrentScanInfo.FirstPass = true;
							if (!(Scs.CurrentScanInfo.Balance))
							{
								CountScanBalance(ref fldnameformat, ref fldname, ref ScId, ref ifres);
							}

							if ((null != get_OnScanBefore()))
							{
								get_OnScanBefore()(Scs.CurrentScanInfo);
							}

							// The dataset is positioned on the first record before the NoEof test
							// and OnScanRecord, so the handler sees record one.
							Scs.GoFirst();
							// A scan marked NoEof with no records produces no output at all. The
							// whole block is skipped and only OnScanEof is raised.
							if (Scs.CurrentScanInfo.NoEof && (!Scs.NotEof()))
							{
								SkipScanBlock(ref fldnameformat, ref fldname, ref ScId, ref ifres);
								if (null != get_OnScanEof())
								{
									get_OnScanEof()(Scs.CurrentScanInfo);
								}
								Scs.CurrentScanInfo.IsCompleted = true;
							}
							else
							{
								wr(fldname);
								Scs.CurrentScanInfo.IsCompleted = false;
								if ((null != get_OnScanRecord()))
								{
									get_OnScanRecord()(Scs.CurrentScanInfo);
								}
							}
							break;
						case -2:
						case -1:
							PrintRTI("[-2 -1 Field]\r\n");
							OutAnyField();
							PrintRTI("After OutAnyField Position = " + CmStream.Position + " CmSkip = " + CmSkip + "\r\n");
							break;
						case 0:
							PrintRTI("[0 Var]");
							OutVar();
							break;
						case 1:
							// UDF items are expanded while compiling, so the run pass should never
							// meet id 1.
							PrintRTI("\r\n[1 This is an error]\r\n");
							break;
						case 2:
						case 3:
						case 4:
						case 5:
							PrintRTI("[Const]");
							OutConst(CmLastId);
							break;
						default:
							// Unknown item ids are stepped over by their recorded size (CmSkip),
							// which keeps the stream aligned.
							CmStream.Position = CmStream.Position + CmSkip;
							break;
					}
				}  // while

				// Load remainder
				PrintRTI("[End Template]\r\n");
				// A final entry with id 0 marks the end of the body, so the copy loop below also
				// writes the tail after the last table.
				SaveToOutTable(0);
				SetOutf();
				Outf.Seek(0, SeekOrigin.Begin);
				TmpStream.Seek(0, SeekOrigin.Begin);
				// The temporary body is copied in segments of r.n2 - r.n1 bytes. Each recorded
				// table is regenerated in place between segments, while doc info (-20) writes
				// nothing of its own.
				if (OutTab.Length > 0)
				{
					foreach (EkOutTabRec r in OutTab)
					{
						if (r.n2 - r.n1 > 0)
							EkRtfBase.EkRtfBase.CopyStream(TmpStream, Outf, r.n2 - r.n1);
						switch (r.id)
						{
							case -20:
								break;
							case -19:
								OutStyle();
								break;
							case -18:
								OutColorTable();
								break;
							case -17:
								OutFontTable();
								break;
						}
					}  // for
				} // if
				else
				{
					// just write all to the out file in case of no intermittent streams
					EkRtfBase.EkRtfBase.CopyStream(TmpStream, Outf, 0);
				}
				PrintRTI("[End write to stream]\r\n");
			}  //try
			finally
			{
				// Cleanup runs whether the run succeeded or failed, so per-run tables and streams
				// never carry over into the next Execute.
				for (Found = 0; Found <= DocColorCount - 1; Found++)
				{
					DocColorTable[Found] = null;
				}
				DocColorTable = null;
				DocColorCount = 0;

				if (Scs != null)
				{
					Scs.Dispose();
				}

				// A failure while freeing the temporary stream is swallowed, so the output and
				// compiled streams are still released.
				try { FreeTmpStream(); }
				catch { }
				FreeOutf();
				FreeCmStream();
				// As above, a template loaded by the caller is kept for reuse.
				if (!TmLoaded)
					FreePFile();

				if (RTFFont != null)
				{
					RTFFont = null;
					IsFontTable = false;
				}

				if (RTFColor != null)
				{
					RTFColor = null;
					IsColorTable = false;
				}

				if (RTFStyle != null)
				{
					RTFStyle = null;
					IsStyle = false;
				}

				if (RTFDocInfo != null)
				{
					RTFDocInfo = null;
					IsDocInfo = false;
				}

				if (OutTab != null)
					OutTab = null;

				InTable = false;
				IsExecute = false;

				PrintRTI("[Stop RTI]\r\n");
				StopRTInfo();
			}
		}

		public override void Destroy()
		{
			// This guard makes Destroy repeat-safe, so the base teardown runs once.
			if (Disposed_)
				return;
			base.Destroy();
			Disposed_ = true;
		}

		//*******************************************************

		internal enum EmfToWmfBitsFlags : byte
		{
			EmfToWmfBitsFlagsDefault = 0x00000000,
			EmfToWmfBitsFlagsEmbedEmf = 0x00000001,
			EmfToWmfBitsFlagsIncludePlaceable = 0x00000002,
			EmfToWmfBitsFlagsNoXORClip = 0x00000004
		}

		// Summary:
		//     This is event handler for OnImageFormat event. 
		//
		// Remarks:
		// This event is called when "image" function is processed
		// and scaling based on quality was requested. 
		// EkField.ImgBmp is bitmap and can be formatted, cropped and resized
		// instead of source image file defined in parameter of "image" function.

		public event EkOnImageFormat OnImageFormat
		{
			// Each of these events holds only one handler. Adding a handler replaces the previous
			// one, and removing clears it only when the same delegate is passed.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				set_OnImageFormat(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				if ((get_OnImageFormat() != value))
					return;
				set_OnImageFormat(null);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public EkOnImageFormat get_OnImageFormat()
		{
			return FOnImageFormat;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void set_OnImageFormat(EkOnImageFormat Value)
		{
			FOnImageFormat = Value;
		}

		// Summary:
		//     Event called before a scan block starts processing its records.

		public event EkOnScanBefore OnScanBefore
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				set_OnScanBefore(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				if ((get_OnScanBefore() != value))
					return;
				set_OnScanBefore(null);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public EkOnScanBefore get_OnScanBefore()
		{
			return FOnScanBefore;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void set_OnScanBefore(EkOnScanBefore Value)
		{
			FOnScanBefore = Value;
		}

		// Summary:
		//     Event called for each record of a scan block.

		public event EkOnScanRecord OnScanRecord
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				set_OnScanRecord(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				if ((get_OnScanRecord() != value))
					return;
				set_OnScanRecord(null);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public EkOnScanRecord get_OnScanRecord()
		{
			return FOnScanRecord;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void set_OnScanRecord(EkOnScanRecord Value)
		{
			FOnScanRecord = Value;
		}

		// Summary:
		//     Event called when a scan block reaches the end of its data.

		public event EkOnScanEof OnScanEof
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				set_OnScanEof(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				if ((get_OnScanEof() != value))
					return;
				set_OnScanEof(null);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public EkOnScanEof get_OnScanEof()
		{
			return FOnScanEof;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void set_OnScanEof(EkOnScanEof Value)
		{
			FOnScanEof = Value;
		}

		// Summary:
		//     Generate procedure of ekrtf report.
		//
		// Remarks:
		// Base procedure used to fill data in report template and create output file.

		public virtual void Execute()
		{
			UseStream = false;
			// The status is reset at the start of each run, so ExecuteSuccessful and LastErrMsg
			// always describe the latest run.
			FExecuteSuccessful = true;
			FLastErrMsg = "No errors.";
			try
			{
				ExecReport();
				// OnFinished is raised only after ExecReport returns without an exception.
				if (get_OnFinished() != null)
					get_OnFinished()(this, new EventArgs());
			}
			catch (Exception ex)
			{
				// On failure the status is recorded before the exception is rethrown to the
				// caller.
				FExecuteSuccessful = false;
				FLastErrMsg = ex.Message;
				throw ex;
			}
		}

		// Summary:
		//     Generate procedure of ekrtf report and opens file.
		//
		// Parameters:
		//   ShowCmd:
		//     Defines how output file is show.
		//
		// Remarks:
		// Base procedure used to fill data in report template, create output file
		// and operating system opens file.

		public virtual void ExecuteOpen(ProcessWindowStyle ShowCmd)
		{
			UseStream = false;
			FExecuteSuccessful = true;
			FLastErrMsg = "No errors.";
			try
			{
				ExecReport();

				// The output file is opened with its associated application through the shell
				// "open" verb.
				Process p = new Process();
				ProcessStartInfo s = p.StartInfo;
				s.FileName = OutFile;
				s.UseShellExecute = true;
				s.WindowStyle = ShowCmd;
				s.Verb = "open";
				try
				{
					p.Start();
				}
				catch (Win32Exception ex)
				{
					// A shell failure, such as no associated program, is reported as a general
					// exception carrying the original message.
					throw new Exception("Failed to open report results. Error message: " + ex.Message);
				}
				p.Dispose();

				// OnFinished is raised here only after the file was opened as well.
				if (get_OnFinished() != null)
					get_OnFinished()(this, new EventArgs());
			}
			catch (Exception ex)
			{
				FExecuteSuccessful = false;
				FLastErrMsg = ex.Message;
				throw ex;
			}
		}

		// Summary:
		//     Generate procedure of ekrtf report and opens file.
		//
		// Remarks:
		// Base procedure used to fill data in report template, create output file
		// and operating system opens file.

		public virtual void ExecuteOpen()
		{
			ExecuteOpen(ProcessWindowStyle.Normal);
		}

		// Summary:
		//     Generate procedure of ekrtf report and opens output report stream.
		//
		// Parameters:
		//   OutStream:
		//     .NET output report stream object for example Memory stream.
		//
		// Remarks:
		//     Base procedure used to fill data in report template and save to inherited .NET 
		//     output stream.
		//
		// Example:
		// .NET C# example where EkRtf component is ekrtf1 and output stream ms.
		// 
		// <code>
		//  ekrtf1.Template = richTextBox1.Rtf; //controling richTextBox2 must have templated Rtf property 
		//  MemoryStream ms = new MemoryStream();
		//  ekrtf1.ExecuteStream(ms);
		//  ms.Position = 0;
		//  result = new StreamReader(ms).ReadToEnd();
		//  richTextBox2.Rtf = result;
		// </code>

		public virtual void ExecuteStream(Stream OutStream)
		{
			OutputUserStream = OutStream;
			// UseStream directs output to OutputUserStream instead of OutFile. It is cleared on
			// both the success and failure paths, so a later Execute writes to a file again.
			UseStream = true;
			FExecuteSuccessful = true;
			FLastErrMsg = "No errors.";
			try
			{
				ExecReport();
				UseStream = false;
				if (get_OnFinished() != null)
					get_OnFinished()(this, new EventArgs());
			}
			catch (Exception ex)
			{
				UseStream = false;
				FExecuteSuccessful = false;
				FLastErrMsg = ex.Message;
				throw ex;
			}
		}

		// Summary:
		//     Indicates last Execute... procedure completion.
		//
		// Return Value:
		//     Returns true if successfuly, false if unsuccessful.

		[Browsable(false)]
		public bool ExecuteSuccessful
		{
			get
			{
				return FExecuteSuccessful;
			}
		}

		// Summary:
		//     Getting last error message.
		//
		// Return Value:
		//     Returns error message or empty string.

		[Browsable(false)]
		public string LastErrMsg
		{
			get
			{
				return FLastErrMsg;
			}
		}
	}
}
