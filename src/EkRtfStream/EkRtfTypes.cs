/*
 * Declares the RTF token kinds, the actions a keyword can carry, and a cell pairing an old and a
 * new Int32 value.
 */
using System;

namespace EkRtfStream
{
	public enum EKkwType { kwNone, kwOpen, kwClose, kwKeyWord, kwKeyChar, kwHexChar, kwKeyDest, kwChar }

	public enum EKkwActionMethod { amSkip, amSave, amSaveChange, amSaveRun, amSkipRun, amSkipBlock, amSaveBlock, amReadBlockRun, amSkipInTable }

	public struct EKReplCell
	{
		public Int32 old;
		public Int32 new_;
	}
}
