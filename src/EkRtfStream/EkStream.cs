/*
 * Copies an RTF byte stream to an output stream token by token, renumbering font, color and style
 * references through tables built from the source's own font table, color table and stylesheet.
 * Process drives a loop over ReadNext, which classifies the next token, fills the FLast* fields
 * and advances the source just past it. Keywords are looked up in the sorted kwtable by
 * FindKeyWord, and the table's action decides whether the keyword is copied, rewritten, dropped,
 * or whether its whole group is read, skipped or copied. Every "{" pushes its source position and
 * is held back in FPreWrite. A group-level action can therefore Pop back to that brace and consume
 * the whole group without the brace having been written. OutStream must be set before Process
 * runs.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using EkRtfBase;

namespace EkRtfStream
{
	public class EkStream: IDisposable
	{
		/// <summary>
		/// Source RTF; it must support Length and setting Position, since every scan rewinds or
		/// repositions it.
		/// </summary>
		internal Stream FStream;
		internal Stream FOutStream;
		/// <summary>
		/// Supplies the output encoding (FWriteEncoding) and the InTable flag that several keyword
		/// rewrites depend on.
		/// </summary>
		internal EkBaseRTFReport FOwner;
		/// <summary>
		/// Source length captured once in the constructor; every read loop stops at this offset.
		/// </summary>
		internal int FSize;
		internal EKkwType Fkw;
		/// <summary>
		/// Output held back until the next write: a "{" and any "\*" that follows it, discarded
		/// when the whole group is handled as a block.
		/// </summary>
		internal string FPreWrite;
		/// <summary>
		/// FLastRead, FLastKey, FLastParam and FLastDelimeter describe the token most recently
		/// parsed by ReadNext and are what the Process* methods write or rewrite.
		/// </summary>
		internal string FLastRead;
		internal string FLastKey;
		internal string FLastParam;
		internal string FLastDelimeter;
		/// <summary>
		/// Output offset where the most recent "\par" written by ProcessSaveRun begins.
		/// </summary>
		internal long FLastParPosition;
		internal string FLastParDelimeter;
		/// <summary>
		/// Stack of source offsets of open "{" tokens; FStackCur indexes the top (-1 when empty)
		/// and FStackSize is the allocated length, grown one slot at a time.
		/// </summary>
		internal int[] FPositionStack;
		internal int FStackSize;
		internal int FStackCur;
		/// <summary>
		/// Source default font number taken from a keyword parameter by ProcessSkipRun; FNewDefFont
		/// is its renumbered value once the font table has been read.
		/// </summary>
		internal string FDefFont;
		internal string FNewDefFont;
		internal EKStyleStrings FStyleTable;
		internal EKFontStrings FFontTable;
		internal EKColorStrings FColorTable;

		protected internal bool Disposed_;

		protected internal void SetOutStream(Stream Value)
		{
			FOutStream = Value;
		}

		/// <summary>
		/// Called right after ReadNext has consumed a "{", so Position - 1 is the brace's own
		/// offset. Any exception leaves the method returning false.
		/// </summary>
		protected internal bool Push() //save last read position for "{"
		{
			bool result = true;
			try 
			{ 
				if (FStackSize <= (FStackCur + 1))
				{
					Array.Resize<int>(ref FPositionStack, FStackSize + 1);
					FStackSize++;
				}
				FStackCur++;
				FPositionStack[FStackCur] = (int)FStream.Position - 1;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Returns -1 when the stack is empty, which callers use to refuse group rewinding.
		/// </summary>
		protected internal Int32 Pop() //get last read position for "{"
		{
			Int32 result;
			if (FStackCur > -1) 
			{
				result = FPositionStack[FStackCur];
				FStackCur--;
			}
			else
				result = -1;
			return result;
		}

		/// <summary>
		/// Parses at most one token from a 100-byte window and then sets Position to the token's
		/// start plus its length. The next call therefore starts right after the token however many
		/// bytes were read. A keyword and parameter longer than the window are cut at its end.
		/// </summary>
		protected internal EKkwType ReadNext() //read next pice of rtf-code
		{
			EKkwType result = EKkwType.kwNone;
			FLastRead = "";
			FLastKey = "";
			FLastParam = "";
			FLastDelimeter = "";
			EkGetMem FBuffer = null;
			// At or past the end of data the result is kwNone with all token fields empty, which
			// ends Process.
			if (!(FStream.Position < FSize)) 
				return result; 
			try
			{
				FBuffer = new EkGetMem(100);
				int FStreamPos = (int)FStream.Position;
				UInt16 FBytesRead = (UInt16)FStream.Read(FBuffer.Mem, 0, 100);
				if (FBytesRead > 0)
				{
					Char FChar = FBuffer[0];
					Char FTempChar;
					switch (FChar) 
					{
						case '{':
							result = EKkwType.kwOpen;
							FLastRead = "{";
							break;
						case '}':
							result = EKkwType.kwClose;
							FLastRead = "}";
							break;
						case '\\':
							if (FBytesRead > 1)
							{
								FTempChar = FBuffer[1];
								if (EkRtfBase.EkRtfBase.Letter(FTempChar))
								{
									// FCount counts bytes up to and including FTempChar. For "\b0
									// x", the letter loop ends with FLastKey "\b", the digit loop
									// with FLastParam "0", and the trailing space gives FLastRead
									// "\b0 ", four bytes in all.
									int FCount = 2;
									FLastRead = "\\";
									while (EkRtfBase.EkRtfBase.Letter(FTempChar) && (FCount <= FBytesRead)) 
									{
										FLastRead += FTempChar;
										FCount++;
										if (FCount <= FBytesRead)
											FTempChar = FBuffer[FCount - 1];
										else 
											FTempChar = (Char)0;
									}
									FLastKey = FLastRead;
									// Only one leading minus sign is taken into the parameter,
									// before the digits.
									if (FTempChar == '-'  && (FCount <= FBytesRead)) 
									{
										FLastParam += '-';
										FCount++;
										if (FCount <= FBytesRead)
											FTempChar = FBuffer[FCount - 1];
										else 
											FTempChar = (Char)0;
									}
									while (EkRtfBase.EkRtfBase.Digit(FTempChar) && (FCount <= FBytesRead)) 
									{
										FLastParam += FTempChar;
										FCount++;
										if (FCount <= FBytesRead)
											FTempChar = FBuffer[FCount - 1];
										else 
											FTempChar = (Char)0;
									}
									FLastRead += FLastParam;
									// As in RTF, a single space ending a keyword belongs to it.
									// Any other terminator is left for the next call.
									if (FTempChar == ' ')
									{
										FLastRead += ' ';
										FLastDelimeter = " ";
									}
									result = EKkwType.kwKeyWord;
								}
								else
								{
									switch (FTempChar) 
									{
										case '\'':   
											// "\'" plus two hex digits needs four bytes in the
											// window. With fewer bytes the token is returned as
											// kwNone, which stops Process.
											if (FBytesRead > 3) 
											{
												result = EKkwType.kwHexChar;
												FLastRead = "\\'" + FBuffer[2] + FBuffer[3];
											}
											else
											{
												result = EKkwType.kwNone;
												FLastRead = "\\'";
												if (FBytesRead == 3)
												{
													FLastRead += FBuffer[2];
												}
											}
											break;
										// Control symbols and any other backslash plus non-letter
										// are passed through as exactly two characters.
										case '-':   
										case '\\':   
										case '_':   
										case '{':   
										case '}':   
										case '~':   
											result = EKkwType.kwKeyChar;
											FLastRead = "" + FChar + FTempChar;
											break;
										// "\*" marks an optional destination; Process attaches it
										// to the pending brace.
										case '*':   
											result = EKkwType.kwKeyDest;
											FLastRead = "\\*";
											break;
										default:    
											result = EKkwType.kwKeyChar;
											FLastRead = "" + FChar + FTempChar;
											break;
									}
								}
							}
							else
							{
								result = EKkwType.kwNone;
								FLastRead = "\\";
							}
							break;
						// A zero byte yields kwNone, so Process stops there even if data follows.
						case (char)0: 
							result = EKkwType.kwNone;
							FLastRead = "";
							break;
						default:
							result = EKkwType.kwChar;
							FLastRead = "" + FChar;
							break;
					}
					FStream.Position = FStreamPos + FLastRead.Length;
				}
			}
			finally
			{
				if (null != FBuffer) FBuffer.Destroy();
			}
			return result;
		}

		/// <summary>
		/// Searches forward for Pattern; on success it leaves the stream at the match start, and
		/// otherwise it restores the start position. An empty or too-long pattern returns false
		/// without moving.
		/// </summary>
		protected internal bool SeekStr(string Pattern) // go to the next portion of text
		{
			Int32 FBlockNum = -1;
			Int32 FStrLen = (null != Pattern ) ? Pattern.Length : 0;
			bool FFound = false;
			int FStreamPos = (int)FStream.Position;
			if (!(FStrLen == 0 || FSize < FStrLen))
			{
				const int FBlockSize = 1000;
				// Each read takes a block plus Pattern.Length - 1 overlap bytes, so a match
				// crossing a block boundary is still seen whole.
				EkGetMem FBuffer = new EkGetMem(FBlockSize + FStrLen - 1);
				int FIndex = 0;
				while( !FFound &&  (FStream.Position < FSize) )
				{
					FBlockNum ++;
					int FBytesRead = FStream.Read(FBuffer.Mem, 0, FBlockSize + FStrLen - 1);
					// The bound keeps the whole pattern inside the bytes actually read.
					for(FIndex = 0; ( (FIndex + (FStrLen - 1)) < FBytesRead ); FIndex ++)
					{
						if (Pattern[0] == FBuffer[FIndex])
						{
							FFound = true;
							for (int FTestIndex = 1; ( FTestIndex <= (FStrLen - 1) ); FTestIndex++) 
							{
								if (Pattern[1 + (FTestIndex - 1)] != FBuffer[FIndex + FTestIndex])
								{
									FFound = false;
									break;
								}
							}
							if (FFound)
							{
								break;
							}
						}
					}
					if (FStream.Position < FSize)
					{
						// Stepping back by the overlap makes each block start FBlockSize bytes
						// after the last. With a 3-character pattern, 1002 bytes are read and the
						// position backs up 2.
						FStream.Position = FStream.Position - (FStrLen - 1);
					}
				}
				FBuffer.Dispose();
				if (FFound)
				{
					// Each block starts FBlockSize bytes after the one before, counted from where
					// the search started.
					FStream.Position = FStreamPos + FBlockNum * FBlockSize + FIndex ;
				}
				else
				{
					FStream.Position = FStreamPos;
				}
				return FFound;
			}
			return false;
		}

		/// <summary>
		/// Expects the stream at a "{". It collects 500-byte blocks until the braces balance, then
		/// joins them into one zero-terminated Buffer of Count bytes. On success the stream sits
		/// just after the closing "}". A byte other than a brace in first place forms a one-byte
		/// group, and a leading "}" fails.
		/// </summary>
		protected internal bool ReadGroup(ref EkGetMem Buffer, ref int Count) // read all "{" "}" block
		{
			const int FBlockSize = 500; //readblock size
			bool FFound = false;
			int FBlockNum = -1;
			int FLevel = 0;
			int FBytesReadByGroup = 0;
			char FPreChar = (char)(32);
			int FIndex = 0;
			Count = 0;
			Buffer = null;
			EkGetMem[] FBufArray = null;
			if (FStream.Position < FSize)
			{
				int FStreamPos = (int)FStream.Position;
				try
				{
					while(FStream.Position < FSize)
					{
						FIndex = 0;
						EkGetMem Block = new EkGetMem(FBlockSize);
						FBlockNum ++;
						Array.Resize<EkGetMem>(ref FBufArray, FBlockNum + 1);
						FBufArray[FBlockNum] = Block;
						FBytesReadByGroup = FStream.Read(FBufArray[FBlockNum].Mem, 0, FBlockSize);
						do 
						{
							char FChar = FBufArray[FBlockNum][FIndex];
							// A brace preceded by a backslash is an escaped literal and does not
							// change the nesting level; an escaped backslash escapes nothing after it.
							if (FChar == '{' && FPreChar != '\\') FLevel ++;
							if (FChar == '}' && FPreChar != '\\') FLevel --;
							FIndex ++;
							FPreChar = (FPreChar == '\\' && FChar == '\\') ? (char)32 : FChar;
						}
						while( (FLevel > 0) && (FIndex != FBlockSize) && (FIndex != FBytesReadByGroup) );
						// Level zero ends the scan; otherwise the next block is read and scanning
						// resumes at its index 0.
						if ( !(FLevel > 0) )
						{
							break;
						}
					}
					if( FLevel == 0 && FBytesReadByGroup > 0 )
					{
						// Moves back over the read but unscanned bytes of the last block, so the
						// stream lands just past the closing brace.
						FStream.Position = FStream.Position - (FBytesReadByGroup - FIndex);
						// Full earlier blocks plus the bytes scanned in the last one. A 1234-byte
						// group spans blocks 0 to 2 and gives Count = 2 * 500 + 234.
						Count = FBlockNum * FBlockSize + FIndex;
						Buffer = new EkGetMem(Count + 1);
						for(int FCount = 0; FCount <= FBlockNum - 1; FCount++)
						{
							Array.Copy(FBufArray[FCount].Mem, 0, Buffer.Mem, FCount * FBlockSize, FBlockSize);
						}
						Array.Copy(FBufArray[FBlockNum].Mem, 0, Buffer.Mem, FBlockNum * FBlockSize, FIndex);
						Buffer[Count] = (char)0;
						FFound = true;
					}
					else
					{
						// An unbalanced group (end of data reached, or a leading "}") leaves
						// Buffer null, Count zero and the position unchanged.
						FStream.Position = FStreamPos;
					}
				}
				finally
				{
					foreach(EkGetMem FMem in FBufArray)
					{
						FMem.Dispose();
					}
				}
			}
			return FFound;
		}

		/// <summary>
		/// Same brace scan as ReadGroup with one reused buffer and no copying. On success the
		/// stream is left just after the closing brace. On failure it stays where the scan stopped.
		/// </summary>
		protected internal bool SkipGroup() // skip a "{" "}" block
		{
			bool FFound = false;
			int FLevel = 0;
			int FBytesReadByGroup = 0;
			char FPreChar = (char)(32);
			int FIndex = 0;
			const int FBlockSize = 1000; //readblock size
			if (FStream.Position < FSize)
			{
				EkGetMem Block = null;
				try
				{
					Block = new EkGetMem(FBlockSize);
					while(FStream.Position < FSize) 
					{
						FIndex = 0;
						FBytesReadByGroup = FStream.Read(Block.Mem, 0, FBlockSize);
						do 
						{
							char FChar = Block[FIndex];
							if (FChar == '{' && FPreChar != '\\') FLevel ++;
							if (FChar == '}' && FPreChar != '\\') FLevel --;
							FIndex ++;
							FPreChar = (FPreChar == '\\' && FChar == '\\') ? (char)32 : FChar;
						}
						while( (FLevel > 0) && (FIndex != FBlockSize) && (FIndex != FBytesReadByGroup) );
						if ( !(FLevel > 0) ) 
						{
							break;
						}
					}
					if( FLevel == 0 )
					{
						if (FBytesReadByGroup > 0)
						{
							FStream.Position = FStream.Position - (FBytesReadByGroup - FIndex);
							FFound = true;
						}
					}
				}
				finally
				{
					if (null != Block) Block.Dispose();
				}
			}
			return FFound;
		}

		/// <summary>
		/// Scans the group only to measure it, then rewinds to its start and has CopyStream copy
		/// that many bytes verbatim to FOutStream. The braces and any "\*" inside therefore reach
		/// the output unchanged.
		/// </summary>
		protected internal bool SaveGroup() // save a "{" "}" block to destination stream
		{
			bool FFound = false;
			const int FBlockSize = 1000; //readblock size
			int FLevel = 0;
			int FBytesReadByGroup = 0;
			char FPreChar = (char)32;
			int FBlockNum = -1;
			int FBytesReadByBlock = 0;
			if (FStream.Position < FSize)
			{
				int FStreamPos = (int)FStream.Position;
				EkGetMem Block = null;
				try
				{
					Block = new EkGetMem(FBlockSize);
					while(FStream.Position < FSize) 
					{
						FBytesReadByBlock = 0;
						FBlockNum ++;
						FBytesReadByGroup = FStream.Read(Block.Mem, 0, FBlockSize);
						do 
						{
							char FChar = Block[FBytesReadByBlock];
							if (FChar == '{' && FPreChar != '\\') FLevel ++;
							if (FChar == '}' && FPreChar != '\\') FLevel --;
							FBytesReadByBlock ++;
							FPreChar = (FPreChar == '\\' && FChar == '\\') ? (char)32 : FChar;
						} 
						while( (FLevel > 0) && (FBytesReadByBlock != FBlockSize) && (FBytesReadByBlock != FBytesReadByGroup) );
						if ( !(FLevel > 0) ) 
						{
							break;
						}
					}
					// The rewind happens whether or not the group balanced, so a failed scan
					// leaves the source where it started.
					FStream.Position = FStreamPos;
					if( FLevel == 0 )
					{
						if (FBytesReadByGroup > 0)
						{
							// FBlockNum counts the blocks read minus one, so the length equals the
							// full blocks before the last one plus the bytes scanned in that last
							// block.
							EkRtfBase.EkRtfBase.CopyStream(FStream, FOutStream, FBlockNum * FBlockSize + FBytesReadByBlock);
							FFound = true;
						}
					}
				}
				finally
				{
					if (null != Block) Block.Dispose();
				}
			}
			return FFound;
		}

		/// <summary>
		/// Binary search over kwtable by lowercased FLastKey (backslash included). The table must
		/// be sorted ascending as string.Compare orders names. The loop narrows Low and High until
		/// they are at most one apart, then tests both ends. Returns -1 when neither matches.
		/// </summary>
		protected internal int FindKeyWord() // find the keyword in internal keywordtable
		{
			int FResult = -1;
			string FName = FLastKey.ToLower();
			int FIndexLow = 0; // low bound is zero
			int FIndexHigh = EkRtfStream.kwtable.Length - 1;
			do
			{
				// Math.Round rounds halves to even, so Low 0 and High 3 give middle 2, while Low 0
				// and High 1 give middle 0.
				int FIndexMiddle = (int) (FIndexLow + Math.Round(
					((double)(FIndexHigh - FIndexLow)) / 2, 0));
				string FMiddleName = EkRtfStream.kwtable[FIndexMiddle].n;
				if (string.Compare(FName, FMiddleName) == 0)
				{
					FIndexLow = FIndexMiddle;
					break;
				}
				else if (string.Compare(FName, FMiddleName) < 0)
					FIndexHigh = FIndexMiddle;
				else
					FIndexLow = FIndexMiddle;
			} 
			while( (FIndexHigh - FIndexLow) >= 2 );
			if(string.Compare(FName, EkRtfStream.kwtable[FIndexLow].n) == 0)
			{
				FResult = FIndexLow;
			}
			else
			{
				if (string.Compare(FName, EkRtfStream.kwtable[FIndexHigh].n) == 0)
				{
					FResult = FIndexHigh;
				}
			}
			return FResult;
		}

		/// <summary>
		/// Runs with the stream rewound to the font-table "{". Each nested "{...}" subgroup found
		/// from offset 1 becomes one FontTable entry. The returned value is whatever the last pass
		/// set: AddNew's result, or false when a pass found no further "{".
		/// </summary>
		protected internal bool ReadFontTable() // read font table
		{
			EkGetMem Buffer = null;
			int Count = 0;
			bool FResult = ReadGroup(ref Buffer, ref Count);
			// A group shorter than 17 bytes is rejected without parsing, and the stream is already
			// past it.
			if (!FResult || Count < 17) return false; 
			try
			{
				//fonttable
				int FIndex = 1;
				if (FIndex < Count)
				{
					do
					{
						Char c = ' '; // search the next "{"
						while( !(c == '{' || FIndex >= Count) ) c = Buffer[FIndex++];
						if (c == '{') 
						{
							string FTemp = "{";
							int FDepth = 1;
							while( !(FDepth <= 0 || FIndex >= Count ) )
							{
								c = Buffer[FIndex++];
								FTemp += c;
								if (c == '{') FDepth ++; 
								if (c == '}') FDepth --;
							}
							FResult = FontTable.AddNew(FTemp);
						}
						else
						{
							FResult = false;
						}
					}
					while( FIndex < Count );
				}
				// FDefFont must already be known here, so a default-font keyword only takes effect
				// if it precedes the font table. Without one, font 0 is assumed. A non-numeric
				// value makes Convert.ToInt32 throw.
				if (string.Compare(FDefFont, "") == 0) FDefFont = "0";
				FNewDefFont = FontTable.Old2New(Convert.ToInt32(FDefFont)).ToString().Trim();
			}
			finally
			{
				if (null != Buffer) Buffer.Dispose();
			}
			return FResult;
		}

		/// <summary>
		/// Splits the group, from offset 10, into ";"-terminated runs, each kept with its ";" and
		/// numbered from 0. If the text from offset 10 is ";\red255;}", entry 0 is ";", entry 1 is
		/// "\red255;", and the trailing "}" is dropped.
		/// </summary>
		protected internal bool ReadColorTable() // read color table
		{
			EkGetMem Buffer = null;
			Int32 Count = 0;
			bool FResult = ReadGroup(ref Buffer, ref Count);
			if (!FResult || Count < 12) return false;
			try
			{
				//colortable
				string FTemp = "";
				int FIndex = 10;
				int N = 0;
				while (FIndex < Count)
				{
					Char c = ' ';// search the next ";"
					FTemp = "";
					while( !(c == ';' || FIndex >= Count) ) 
					{
						c = Buffer[FIndex++];
						FTemp += c;
					}
					if (c == ';')
					{
						FResult = ColorTable.AddNew(N, FTemp);
						N ++;
					}
				}
			}
			finally
			{
				if (null != Buffer) Buffer.Dispose();
			}
			return FResult;
		}
	
		/// <summary>
		/// Parsed like the font table: each nested "{...}" subgroup becomes a StyleTable entry.
		/// </summary>
		protected internal bool ReadStyleSheet() // read stylesheet
		{
			EkGetMem Buffer = null;
			Int32 Count = 0;
			bool FResult = ReadGroup(ref Buffer, ref Count);
			// A group shorter than 18 bytes returns ReadGroup's result without adding entries or
			// calling CorrectNewStyles.
			if (!FResult || Count < 18) return FResult;
			try
			{
				//stylesheet table
				int FIndex = 1;
				if (FIndex < Count)
				{
					do
					{
						Char c = ' ';// search next "{"
						while( !(c == '{' || FIndex >= Count) ) c = Buffer[FIndex++];
						if (c == '{') 
						{
							string FTemp = "{";
							int FDepth = 1;
							while( !(FDepth <= 0 || FIndex >= Count ) )
							{
								c = Buffer[FIndex++];
								FTemp += c;
								if (c == '{') FDepth ++; 
								if (c == '}') FDepth --;
							}
							FResult = StyleTable.AddNew(FTemp);
						}
						else
						{
							FResult = false;
						}
					}
					while( FIndex < Count );
				}
			}
			finally
			{
				if (null != Buffer) Buffer.Dispose();
			}
			StyleTable.CorrectNewStyles();
			return FResult;
		}

		/// <summary>
		/// Flushes the held-back FPreWrite before s. This is how a deferred "{" reaches the output
		/// once the group is known not to be consumed as a block. Write("") only flushes.
		/// </summary>
		protected internal void Write(string s) // write a text to destination
		{
			Byte[] Bytes;
			int Length = (null != FPreWrite) ? FPreWrite.Length : 0;
			if (Length > 0) 
			{
				Bytes = FOwner.FWriteEncoding.GetBytes(FPreWrite);
				FOutStream.Write(Bytes, 0, Bytes.Length);
				FPreWrite = "";
			}
			Length = (null != s) ? s.Length : 0;
			if(Length > 0)
			{
				Bytes = FOwner.FWriteEncoding.GetBytes(s);
				FOutStream.Write(Bytes, 0, Bytes.Length);
			}
		}

		protected internal bool ProcessSkipRun(UInt16 proc) // amSkipRun action makes
		{
			bool result = true;
			// Proc 1 records the keyword's parameter as the source default font; nothing is
			// written.
			if (proc == 1) FDefFont = FLastParam;
			return result;
		}

		/// <summary>
		/// Writes the keyword back with its numeric parameter renumbered through the matching
		/// table, keeping the terminating space from FLastDelimeter. The parameter must be numeric,
		/// since Convert.ToInt32 throws on an empty string. Proc values without a case write
		/// nothing, so the keyword is dropped.
		/// </summary>
		protected internal bool ProcessSaveChange(UInt16 proc) // amSaveChange action makes
		{
			bool result = true;
			switch (proc) 
			{
				case 6:		Write("\\f" + FontTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 7:		Write("\\cb" + ColorTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 8:		Write(FLastKey + ColorTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 9:		Write("\\s" + StyleTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 10:	Write("\\cs" + StyleTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 11:	Write("\\ds" + StyleTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				// "\plain" is written with the renumbered default font appended.
				case 12:	Write("\\plain\\f" + FNewDefFont + FLastDelimeter);
						break;
				case 13:	Write("\\highlight" + ColorTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				// Inside a table, "\line" is written in place of "\row".
				case 14:	if (FOwner.InTable)
						{
							Write("\\line" + FLastDelimeter);
						}
						else
						{
							Write("\\row" + FLastDelimeter);
						}
						break;
				case 15:	Write("\\pnf" + FontTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 16:	if (FOwner.InTable) 
						{
							Write("\\pard\\intbl" + FLastDelimeter);
						}
						else 
						{
							Write("\\pard" + FLastDelimeter);
						}
						break;
				case 17:	if (!FOwner.InTable)
							Write(FLastKey + ColorTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
				case 19:	Write("\\ts" + StyleTable.Old2New(Convert.ToInt32(FLastParam)).ToString().Trim() + FLastDelimeter);
						break;
			}
			return result;
		}

		protected internal bool ProcessSaveRun(UInt16 proc) // amSaveRun action makes
		{
			bool result = true;
			// Proc 18: the Write("") flush runs first so that FLastParPosition is the output
			// offset where "\par" itself starts.
			if (proc == 18)
			{
				Write("");
				FLastParPosition = FOutStream.Position;
				FLastParDelimeter = FLastDelimeter;
				Write("\\par" + FLastDelimeter);
			}
			return result;
		}

		/// <summary>
		/// Pops the innermost open brace, which belongs to the group this keyword opened. It
		/// rewinds there and drops FPreWrite so neither the brace nor "\*" is written, then reads
		/// the whole group into a table. Because the group's "}" is consumed here, this Pop stands
		/// in for the one Process would do at kwClose.
		/// </summary>
		protected internal bool ProcessReadBlockRun(UInt16 proc) //amReadBlockRun action makes
		{
			Int32 FStreamPos = Pop();
			if (FStreamPos > -1)
			{
				FStream.Position = FStreamPos;
				FPreWrite = "";
				switch (proc)
				{
					case 2:		return ReadFontTable();
					case 4:		return ReadColorTable();
					case 5:		return ReadStyleSheet();
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Same rewind as ProcessReadBlockRun, but the whole group is left out of the output.
		/// </summary>
		protected internal bool ProcessSkipBlock() // amSkipBlock action makes 
		{
			Int32 FDestStreamPos;
			FDestStreamPos = Pop();
			if (FDestStreamPos > -1)
			{
				FStream.Position = FDestStreamPos;
				FPreWrite = "";
				return SkipGroup();
			}
			return false;
		}

		/// <summary>
		/// Same rewind, then the group is copied unchanged by SaveGroup.
		/// </summary>
		protected internal bool ProcessSaveBlock() // amSaveBlock action makes
		{
			Int32 FDestStreamPos;
			FDestStreamPos = Pop();
			if (FDestStreamPos > -1)
			{
				FStream.Position = FDestStreamPos;
				FPreWrite = "";
				return SaveGroup();
			}
			return false;
		}

		/// <summary>
		/// Unknown keywords fall back to amSkip. The result is always true; the results of the
		/// individual actions are not passed on.
		/// </summary>
		protected internal bool ProcessKeyWord() // process a keyword
		{
			bool result = true;
			int FKwIndex;
			EKkwActionMethod FAction;
			UInt16 FProc;
			FKwIndex = FindKeyWord();
			if (FKwIndex == -1) 
			{
				FAction = EKkwActionMethod.amSkip;
				FProc = 0;
			}
			else
			{
				FAction = EkRtfStream.kwtable[FKwIndex].a;
				FProc = EkRtfStream.kwtable[FKwIndex].proc;
			}
			switch(FAction)
			{
				case EKkwActionMethod.amSkip:
					// A dropped keyword loses its delimiting space with it; a carriage return is
					// written in its place.
					if (string.Compare(FLastDelimeter, " ") == 0)
					{
						Write("\r");
					}
					break; 
				case EKkwActionMethod.amSave: // write last read without changes on destination
					Write(FLastRead);
					break;
				case EKkwActionMethod.amSaveChange: // write last read with changes on destination
					ProcessSaveChange(FProc);
					break;
				case EKkwActionMethod.amSaveRun:
					ProcessSaveRun(FProc);
					break;
				case EKkwActionMethod.amSkipRun: 
					ProcessSkipRun(FProc);
					break;
				case EKkwActionMethod.amSkipBlock:
					ProcessSkipBlock();
					break;
				case EKkwActionMethod.amSaveBlock: // write "{" "}" block to destination
					ProcessSaveBlock();
					break;
				case EKkwActionMethod.amReadBlockRun:
					ProcessReadBlockRun(FProc);
					break;
				// Written only outside a table.
				case EKkwActionMethod.amSkipInTable:
					if (!FOwner.InTable)
					{
						Write(FLastRead);
					}
	// else skipped
					break;
			}
			return result;
		}

		public Stream OutStream 
		{
			get 
			{
				return FOutStream;
			}
			set 
			{
				SetOutStream(value);
			}
		}

		public EKStyleStrings StyleTable 
		{
			get
			{
				return FStyleTable;
			}
		}

		public EKColorStrings ColorTable 
		{
			get
			{
				return FColorTable;
			}
		}

		public EKFontStrings FontTable 
		{
			get
			{
				return FFontTable;
			}
		}

		/// <summary>
		/// Captures the source length and resets all token and stack state. It creates the three
		/// tables with this stream as their owner; OutStream is still unset.
		/// </summary>
		public EkStream(EkBaseRTFReport Owner, Stream Source)
		{
			FStream = Source;
			FOwner = Owner;
			FOutStream = null;
			FSize = (int)FStream.Length;
			Fkw = EKkwType.kwNone;
			FPreWrite = "";
			FLastRead = "";
			FLastKey = "";
			FLastParam = "";
			FLastDelimeter = "";
			FPositionStack = null;
			FStackSize = 0;
			FStackCur = -1;
			FLastParPosition = -1;
			FLastParDelimeter = "";
			FDefFont = "";
			FNewDefFont = "";
			// create strings and proz objects for tables of stylesheets, colors and fonts
			FFontTable = new EKFontStrings(this);
			FColorTable = new EKColorStrings(this);
			FStyleTable = new EKStyleStrings(this);
		}

		/// <summary>
		/// Returns false without reading when no output stream is set, otherwise true. The loop
		/// ends at the first kwNone: end of data, a zero byte, or a truncated "\'" or "\" at the
		/// end.
		/// </summary>
		public bool Process()
		{
			if (null == FOutStream) return false;
			bool Result = true;
			EKkwType FKwType;
			do
			{
				FKwType = ReadNext(); // read next pice of text
				switch(FKwType)
				{
					// Any earlier pending text is written straight out, bypassing Write, and this
					// brace becomes the new pending text. In "{{", the first brace is therefore
					// emitted when the second arrives.
					case EKkwType.kwOpen: // write before this "{" and set "{"
						Push();
						if ((null != FPreWrite ? FPreWrite.Length : 0) > 0)
						{
							Byte[] Bytes = FOwner.FWriteEncoding.GetBytes(FPreWrite);
							FOutStream.Write(Bytes, 0, Bytes.Length);
						}
						FPreWrite = "{";
						break;
					// Write flushes any pending "{" first, so an empty group "{}" is copied as is.
					case EKkwType.kwClose: // write "}" to destination
						Pop();
						Write(FLastRead);
						break;
					// Appended to the pending brace so it is discarded together with it when the
					// group is skipped or read.
					case EKkwType.kwKeyDest: // for this program now meens writing "\*"
						FPreWrite += FLastRead;
						break;
					case EKkwType.kwKeyWord:
						ProcessKeyWord();
						break;
					case EKkwType.kwKeyChar: // write like this without changes
						Write(FLastRead);
						break;
					case EKkwType.kwHexChar: // write like this without changes
						Write(FLastRead);
						break;
					case EKkwType.kwChar: // write like this without changes
						Write(FLastRead);
						break;
				}
			}
			while( FKwType != EKkwType.kwNone);
			return Result;
		}

		/// <summary>
		/// Repeated calls do nothing. It destroys the three tables but does not touch the source or
		/// output streams.
		/// </summary>
		public void Dispose() 
		{
			if (Disposed_) return;
			FPositionStack = null;
			FFontTable.Destroy();
			FColorTable.Destroy();
			FStyleTable.Destroy();
			Disposed_ = true;
		}

		public virtual void Destroy()
		{
			Dispose();
		}
	}
}
