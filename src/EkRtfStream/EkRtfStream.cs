/*
 * Merges an RTF document into a report's output stream. EkRtfStream.Insert turns the string into
 * bytes and hands them to an EkStream that processes them into Out. Afterwards it can cut the
 * final paragraph mark when only braces, blanks and control words follow it. kwtable is sorted by
 * name once, during type initialisation, and each entry carries an action and a proc number for
 * that keyword. EKReplTable holds old-to-new number pairs and sorts them lazily before the first
 * lookup after any addition. EkGetMem is a byte buffer read and written as chars.
 */
using System;
using EkRtfBase;

namespace EkRtfStream {
    /// <summary>
    /// One keyword entry: n is the control word including its backslash, a is the action, and proc
    /// is a handler number. In kwtable, entries that are only saved, kept outside rows or dropped
    /// with their group carry proc 0; the others carry the numbers listed there.
    /// </summary>
    public struct TEKkwAction {
        public string n;
        public EKkwActionMethod a;
        public UInt16 proc;

        /// public
        public TEKkwAction(String n, EKkwActionMethod a, UInt16 proc) {
            this.n = n;
            this.a = a;
            this.proc = proc;
        }
    }

    /// <summary>
    /// A fixed-size byte buffer whose indexer reads and writes chars, one byte per position.
    /// </summary>
    public class EkGetMem : IDisposable {
        internal byte[] FMem;
        protected internal bool Disposed_;

        public Byte[] Mem {
            get { return FMem; }
        }

        /// <summary>
        /// Example: writing 'A' stores byte 65, and reading that position returns 'A' again.
        /// </summary>
        public char this[int index] {
            get {
                return GetItem(index);
            }
            set {
                SetItem(index, value);
            }
        }

        /// public
        public EkGetMem(Int32 Size) {
            // Array.Resize on the still-null field allocates Size zeroed bytes. A negative Size
            // throws.
            Array.Resize(ref FMem, Size);
        }

        #region Methods
        protected internal char GetItem(Int32 index) {
            // Every byte maps to a char in the range 0 to 255.
            return System.Convert.ToChar(FMem[index]);
        }

        protected internal void SetItem(Int32 index, Char Value) {
            FMem[index] = (byte)Value;
        }
        #endregion

        public void Dispose() {
            if (Disposed_)
                return;
            // After disposal, Mem returns an empty array rather than null. A second call returns
            // at once.
            Array.Resize(ref FMem, 0);
            Disposed_ = true;
        }

        public virtual void Destroy() {
            Dispose();
        }
    }

    /// <summary>
    /// A list of (old, new) number pairs. Old2New maps a number through it and leaves unknown
    /// numbers unchanged.
    /// </summary>
    public class EKReplTable : IDisposable {
        /// <summary>
        /// AddRepl resizes FRepl to exactly FReplCount, so the array length and the count stay
        /// equal.
        /// </summary>
        internal EKReplCell[] FRepl;
        internal Int32 FReplCount;
        internal bool FReplSorted;
        protected internal bool Disposed_;

        /// public
        public EKReplTable() {
            FRepl = null;
            FReplCount = 0;
            FReplSorted = false;
        }

        #region Methods
        /// <summary>
        /// In-place quicksort ascending on old, using the middle element's value as the pivot and
        /// recursing into both sides. Entries with equal old values may change their relative
        /// order.
        /// </summary>
        static private void SortReplTable_Sort(EKReplTable Self, Int32 l, Int32 r) {
            Int32 i = l, j = r;
            Int32 Middle = Self.FRepl[(l + r) / 2].old;
            do {
                while (Self.FRepl[i].old < Middle)
                    i++;
                while (Middle < Self.FRepl[j].old)
                    j--;
                if (i <= j) {
                    EKReplCell T = Self.FRepl[i];
                    Self.FRepl[i] = Self.FRepl[j];
                    Self.FRepl[j] = T;
                    i++;
                    j--;
                }
            } while (i <= j);
            if (l < j)
                SortReplTable_Sort(Self, l, j);
            if (i < r)
                SortReplTable_Sort(Self, i, r);
        }

        /// <summary>
        /// Reads the middle element, so it needs at least one entry. Old2New calls it only when
        /// FReplCount is above zero.
        /// </summary>
        protected internal void SortReplTable() // Sort rpl-table on old values
        {
            SortReplTable_Sort(this, 0, FReplCount - 1);
            FReplSorted = true;
        }

        /// <summary>
        /// Grows the array by one on every call. Duplicate old values are not merged. Clearing
        /// FReplSorted makes the next Old2New sort the table again.
        /// </summary>
        protected internal void AddRepl(Int32 vrepl, Int32 vnew) {
            FReplCount++;
            Array.Resize(ref FRepl, FReplCount);
            FRepl[FReplCount - 1].old = vrepl;
            FRepl[FReplCount - 1].new_ = vnew;
            FReplSorted = false;
        }

        /// <summary>
        /// Binary search on the sorted old values; returns n itself when no entry matches. Example
        /// with old values 3, 7, 9, 12: n=9 gives Curr=2, a match, so the result is that entry's
        /// new value. n=8 gives Curr=2 and Hi=2, then Curr=1 and Lo=1. The loop then stops, neither
        /// 7 nor 9 equals 8, and 8 is returned.
        /// </summary>
        protected internal Int32 Old2New(Int32 n) {
            Int32 Result;
            Int32 Lo, Hi, Curr;

            Result = n;
            if (FReplCount == 0)
                return Result;
            if (!FReplSorted)
                SortReplTable();
            Lo = 0;
            Hi = (FRepl != null ? FRepl.Length : 0) - 1;
            do {
                // Math.Round rounds halves to even. A gap of 1 gives Curr=Lo, and a gap of 3 gives
                // Lo+2.
                Curr = Lo + System.Convert.ToInt32(Math.Round((Hi - Lo) / 2.0));
                if (n == FRepl[Curr].old) {
                    Lo = Curr;
                    break;
                }
                else if (n < FRepl[Curr].old)
                    Hi = Curr;
                else
                    Lo = Curr;
            } while (Hi - Lo >= 2);
            // The loop ends with Lo and Hi equal or adjacent without having tested both of them,
            // so both ends are checked here. A single-entry table is handled here too.
            if (n == FRepl[Lo].old)
                Result = FRepl[Lo].new_;
            else if (n == FRepl[Hi].old)
                Result = FRepl[Hi].new_;
            return Result;
        }
        #endregion

        public virtual void Dispose() {
            // A second call returns at once.
            if (Disposed_)
                return;
            FRepl = null;
            Disposed_ = true;
        }

        public virtual void Destroy() {
            Dispose();
        }
    }
}

namespace EkRtfStream {
    /// <summary>
    /// Inserts an RTF document into the report's output: its body is copied keyword by keyword
    /// (kwtable says what each keyword does), its fonts, colours and styles join the report's
    /// tables and its references are renumbered.
    /// </summary>
    public class EkRtfStream {
        /// <summary>
        /// Short aliases keep the kwtable rows compact.
        /// </summary>
        const EKkwActionMethod S = EKkwActionMethod.amSave;
        const EKkwActionMethod C = EKkwActionMethod.amSaveChange;
        const EKkwActionMethod T = EKkwActionMethod.amSkipInTable;
        const EKkwActionMethod B = EKkwActionMethod.amSkipBlock;

        /// <summary>
        /// The keywords the fragment keeps, renumbers (C, by the proc numbers of
        /// EkStream.ProcessSaveChange), keeps outside a report's table row only (T: the
        /// fragment's own table rows, section and page breaks) or drops with their group (B:
        /// what belongs in a document header or is not shown). A keyword not listed is dropped
        /// and the text after it kept: the document's and section's settings, \ls and \af whose
        /// tables are not merged, revision marks.
        /// </summary>
        public static readonly TEKkwAction[] kwtable = SortTable(new TEKkwAction[] {
            new TEKkwAction("\\deff", EKkwActionMethod.amSkipRun, 1),
            new TEKkwAction("\\fonttbl", EKkwActionMethod.amReadBlockRun, 2),
            new TEKkwAction("\\colortbl", EKkwActionMethod.amReadBlockRun, 4),
            new TEKkwAction("\\stylesheet", EKkwActionMethod.amReadBlockRun, 5),
            new TEKkwAction("\\par", EKkwActionMethod.amSaveRun, 18),
            new TEKkwAction("\\f", C, 6), new TEKkwAction("\\cb", C, 7),
            new TEKkwAction("\\cf", C, 8), new TEKkwAction("\\chcbpat", C, 8),
            new TEKkwAction("\\chcfpat", C, 8), new TEKkwAction("\\brdrcf", C, 8),
            new TEKkwAction("\\cbpat", C, 8), new TEKkwAction("\\cfpat", C, 8),
            new TEKkwAction("\\ulc", C, 8), new TEKkwAction("\\pncf", C, 8),
            new TEKkwAction("\\s", C, 9), new TEKkwAction("\\cs", C, 10),
            new TEKkwAction("\\ds", C, 11), new TEKkwAction("\\plain", C, 12),
            new TEKkwAction("\\highlight", C, 13), new TEKkwAction("\\row", C, 14),
            new TEKkwAction("\\pnf", C, 15), new TEKkwAction("\\pard", C, 16),
            new TEKkwAction("\\clcbpat", C, 17), new TEKkwAction("\\clcfpat", C, 17),
            new TEKkwAction("\\clcbpatraw", C, 17), new TEKkwAction("\\clcfpatraw", C, 17),
            new TEKkwAction("\\trcbpat", C, 17), new TEKkwAction("\\trcfpat", C, 17),
            new TEKkwAction("\\ts", C, 19),
            new TEKkwAction("\\b", S, 0), new TEKkwAction("\\i", S, 0),
            new TEKkwAction("\\ul", S, 0), new TEKkwAction("\\uld", S, 0),
            new TEKkwAction("\\uldb", S, 0), new TEKkwAction("\\ulw", S, 0),
            new TEKkwAction("\\uldash", S, 0), new TEKkwAction("\\uldashd", S, 0),
            new TEKkwAction("\\uldashdd", S, 0), new TEKkwAction("\\ulhwave", S, 0),
            new TEKkwAction("\\ulldash", S, 0), new TEKkwAction("\\ulth", S, 0),
            new TEKkwAction("\\ulthd", S, 0), new TEKkwAction("\\ulthdash", S, 0),
            new TEKkwAction("\\ulthdashd", S, 0), new TEKkwAction("\\ulthdashdd", S, 0),
            new TEKkwAction("\\ulthldash", S, 0), new TEKkwAction("\\ululdbwave", S, 0),
            new TEKkwAction("\\ulwave", S, 0), new TEKkwAction("\\ulnone", S, 0),
            new TEKkwAction("\\strike", S, 0), new TEKkwAction("\\striked", S, 0),
            new TEKkwAction("\\caps", S, 0), new TEKkwAction("\\scaps", S, 0),
            new TEKkwAction("\\outl", S, 0), new TEKkwAction("\\shad", S, 0),
            new TEKkwAction("\\embo", S, 0), new TEKkwAction("\\impr", S, 0),
            new TEKkwAction("\\v", S, 0), new TEKkwAction("\\sub", S, 0),
            new TEKkwAction("\\super", S, 0), new TEKkwAction("\\nosupersub", S, 0),
            new TEKkwAction("\\up", S, 0), new TEKkwAction("\\dn", S, 0),
            new TEKkwAction("\\fs", S, 0), new TEKkwAction("\\afs", S, 0),
            new TEKkwAction("\\ab", S, 0), new TEKkwAction("\\ai", S, 0),
            new TEKkwAction("\\charscalex", S, 0), new TEKkwAction("\\expnd", S, 0),
            new TEKkwAction("\\expndtw", S, 0), new TEKkwAction("\\kerning", S, 0),
            new TEKkwAction("\\lang", S, 0), new TEKkwAction("\\langfe", S, 0),
            new TEKkwAction("\\langnp", S, 0), new TEKkwAction("\\langfenp", S, 0),
            new TEKkwAction("\\alang", S, 0), new TEKkwAction("\\noproof", S, 0),
            new TEKkwAction("\\loch", S, 0), new TEKkwAction("\\hich", S, 0),
            new TEKkwAction("\\dbch", S, 0), new TEKkwAction("\\fcs", S, 0),
            new TEKkwAction("\\ltrch", S, 0), new TEKkwAction("\\rtlch", S, 0),
            new TEKkwAction("\\chshdng", S, 0), new TEKkwAction("\\chbrdr", S, 0),
            new TEKkwAction("\\u", S, 0), new TEKkwAction("\\uc", S, 0),
            new TEKkwAction("\\tab", S, 0), new TEKkwAction("\\line", S, 0),
            new TEKkwAction("\\emdash", S, 0), new TEKkwAction("\\endash", S, 0),
            new TEKkwAction("\\emspace", S, 0), new TEKkwAction("\\enspace", S, 0),
            new TEKkwAction("\\qmspace", S, 0), new TEKkwAction("\\bullet", S, 0),
            new TEKkwAction("\\lquote", S, 0), new TEKkwAction("\\rquote", S, 0),
            new TEKkwAction("\\ldblquote", S, 0), new TEKkwAction("\\rdblquote", S, 0),
            new TEKkwAction("\\ltrmark", S, 0), new TEKkwAction("\\rtlmark", S, 0),
            new TEKkwAction("\\zwj", S, 0), new TEKkwAction("\\zwnj", S, 0),
            new TEKkwAction("\\chpgn", S, 0), new TEKkwAction("\\chdate", S, 0),
            new TEKkwAction("\\chftn", S, 0), new TEKkwAction("\\ql", S, 0),
            new TEKkwAction("\\qr", S, 0), new TEKkwAction("\\qc", S, 0),
            new TEKkwAction("\\qj", S, 0), new TEKkwAction("\\qd", S, 0),
            new TEKkwAction("\\li", S, 0), new TEKkwAction("\\ri", S, 0),
            new TEKkwAction("\\fi", S, 0), new TEKkwAction("\\lin", S, 0),
            new TEKkwAction("\\rin", S, 0), new TEKkwAction("\\sb", S, 0),
            new TEKkwAction("\\sa", S, 0), new TEKkwAction("\\sl", S, 0),
            new TEKkwAction("\\slmult", S, 0), new TEKkwAction("\\sbauto", S, 0),
            new TEKkwAction("\\saauto", S, 0), new TEKkwAction("\\keep", S, 0),
            new TEKkwAction("\\keepn", S, 0), new TEKkwAction("\\widctlpar", S, 0),
            new TEKkwAction("\\nowidctlpar", S, 0), new TEKkwAction("\\pagebb", S, 0),
            new TEKkwAction("\\hyphpar", S, 0), new TEKkwAction("\\noline", S, 0),
            new TEKkwAction("\\contextualspace", S, 0), new TEKkwAction("\\ltrpar", S, 0),
            new TEKkwAction("\\rtlpar", S, 0), new TEKkwAction("\\aspalpha", S, 0),
            new TEKkwAction("\\aspnum", S, 0), new TEKkwAction("\\faauto", S, 0),
            new TEKkwAction("\\adjustright", S, 0), new TEKkwAction("\\wrapdefault", S, 0),
            new TEKkwAction("\\outlinelevel", S, 0), new TEKkwAction("\\tx", S, 0),
            new TEKkwAction("\\tb", S, 0), new TEKkwAction("\\tqr", S, 0),
            new TEKkwAction("\\tqc", S, 0), new TEKkwAction("\\tqdec", S, 0),
            new TEKkwAction("\\tldot", S, 0), new TEKkwAction("\\tlhyph", S, 0),
            new TEKkwAction("\\tlul", S, 0), new TEKkwAction("\\tlth", S, 0),
            new TEKkwAction("\\tleq", S, 0), new TEKkwAction("\\tlmdot", S, 0),
            new TEKkwAction("\\box", S, 0), new TEKkwAction("\\brdrt", S, 0),
            new TEKkwAction("\\brdrb", S, 0), new TEKkwAction("\\brdrl", S, 0),
            new TEKkwAction("\\brdrr", S, 0), new TEKkwAction("\\brdrbtw", S, 0),
            new TEKkwAction("\\brdrbar", S, 0), new TEKkwAction("\\brdrs", S, 0),
            new TEKkwAction("\\brdrdb", S, 0), new TEKkwAction("\\brdrth", S, 0),
            new TEKkwAction("\\brdrsh", S, 0), new TEKkwAction("\\brdrdot", S, 0),
            new TEKkwAction("\\brdrdash", S, 0), new TEKkwAction("\\brdrdashsm", S, 0),
            new TEKkwAction("\\brdrdashd", S, 0), new TEKkwAction("\\brdrdashdd", S, 0),
            new TEKkwAction("\\brdrtriple", S, 0), new TEKkwAction("\\brdrwavy", S, 0),
            new TEKkwAction("\\brdrhair", S, 0), new TEKkwAction("\\brdrnone", S, 0),
            new TEKkwAction("\\brdrw", S, 0), new TEKkwAction("\\brsp", S, 0),
            new TEKkwAction("\\shading", S, 0), new TEKkwAction("\\bghoriz", S, 0),
            new TEKkwAction("\\bgvert", S, 0), new TEKkwAction("\\bgfdiag", S, 0),
            new TEKkwAction("\\bgbdiag", S, 0), new TEKkwAction("\\bgcross", S, 0),
            new TEKkwAction("\\bgdcross", S, 0), new TEKkwAction("\\intbl", S, 0),
            new TEKkwAction("\\nonesttables", S, 0), new TEKkwAction("\\pict", S, 0),
            new TEKkwAction("\\picw", S, 0), new TEKkwAction("\\pich", S, 0),
            new TEKkwAction("\\picwgoal", S, 0), new TEKkwAction("\\pichgoal", S, 0),
            new TEKkwAction("\\picscalex", S, 0), new TEKkwAction("\\picscaley", S, 0),
            new TEKkwAction("\\piccropl", S, 0), new TEKkwAction("\\piccropr", S, 0),
            new TEKkwAction("\\piccropt", S, 0), new TEKkwAction("\\piccropb", S, 0),
            new TEKkwAction("\\pngblip", S, 0), new TEKkwAction("\\jpegblip", S, 0),
            new TEKkwAction("\\emfblip", S, 0), new TEKkwAction("\\wmetafile", S, 0),
            new TEKkwAction("\\pmmetafile", S, 0), new TEKkwAction("\\macpict", S, 0),
            new TEKkwAction("\\dibitmap", S, 0), new TEKkwAction("\\wbitmap", S, 0),
            new TEKkwAction("\\wbmbitspixel", S, 0), new TEKkwAction("\\wbmplanes", S, 0),
            new TEKkwAction("\\wbmwidthbytes", S, 0), new TEKkwAction("\\picbmp", S, 0),
            new TEKkwAction("\\picbpp", S, 0), new TEKkwAction("\\blipuid", S, 0),
            new TEKkwAction("\\bliptag", S, 0), new TEKkwAction("\\bin", S, 0),
            new TEKkwAction("\\shppict", S, 0), new TEKkwAction("\\field", S, 0),
            new TEKkwAction("\\fldinst", S, 0), new TEKkwAction("\\fldrslt", S, 0),
            new TEKkwAction("\\fldlock", S, 0), new TEKkwAction("\\flddirty", S, 0),
            new TEKkwAction("\\fldedit", S, 0), new TEKkwAction("\\fldpriv", S, 0),
            new TEKkwAction("\\footnote", S, 0), new TEKkwAction("\\pntext", S, 0),
            new TEKkwAction("\\listtext", S, 0), new TEKkwAction("\\pn", S, 0),
            new TEKkwAction("\\pnlvl", S, 0), new TEKkwAction("\\pnlvlblt", S, 0),
            new TEKkwAction("\\pnlvlbody", S, 0), new TEKkwAction("\\pnlvlcont", S, 0),
            new TEKkwAction("\\pnindent", S, 0), new TEKkwAction("\\pnsp", S, 0),
            new TEKkwAction("\\pnhang", S, 0), new TEKkwAction("\\pntxtb", S, 0),
            new TEKkwAction("\\pntxta", S, 0), new TEKkwAction("\\pndec", S, 0),
            new TEKkwAction("\\pnucrm", S, 0), new TEKkwAction("\\pnlcrm", S, 0),
            new TEKkwAction("\\pnucltr", S, 0), new TEKkwAction("\\pnlcltr", S, 0),
            new TEKkwAction("\\pncard", S, 0), new TEKkwAction("\\pnord", S, 0),
            new TEKkwAction("\\pnordt", S, 0), new TEKkwAction("\\pnstart", S, 0),
            new TEKkwAction("\\pnql", S, 0), new TEKkwAction("\\pnqc", S, 0),
            new TEKkwAction("\\pnqr", S, 0), new TEKkwAction("\\pnb", S, 0),
            new TEKkwAction("\\pni", S, 0), new TEKkwAction("\\pnfs", S, 0),
            new TEKkwAction("\\trowd", T, 0), new TEKkwAction("\\trgaph", T, 0),
            new TEKkwAction("\\trleft", T, 0), new TEKkwAction("\\trrh", T, 0),
            new TEKkwAction("\\trql", T, 0), new TEKkwAction("\\trqc", T, 0),
            new TEKkwAction("\\trqr", T, 0), new TEKkwAction("\\trhdr", T, 0),
            new TEKkwAction("\\trkeep", T, 0), new TEKkwAction("\\trkeepfollow", T, 0),
            new TEKkwAction("\\trautofit", T, 0), new TEKkwAction("\\trftswidth", T, 0),
            new TEKkwAction("\\trwwidth", T, 0), new TEKkwAction("\\trftswidtha", T, 0),
            new TEKkwAction("\\trwwidtha", T, 0), new TEKkwAction("\\trftswidthb", T, 0),
            new TEKkwAction("\\trwwidthb", T, 0), new TEKkwAction("\\trpaddl", T, 0),
            new TEKkwAction("\\trpaddr", T, 0), new TEKkwAction("\\trpaddt", T, 0),
            new TEKkwAction("\\trpaddb", T, 0), new TEKkwAction("\\trpaddfl", T, 0),
            new TEKkwAction("\\trpaddfr", T, 0), new TEKkwAction("\\trpaddft", T, 0),
            new TEKkwAction("\\trpaddfb", T, 0), new TEKkwAction("\\tblind", T, 0),
            new TEKkwAction("\\tblindtype", T, 0), new TEKkwAction("\\trbrdrt", T, 0),
            new TEKkwAction("\\trbrdrb", T, 0), new TEKkwAction("\\trbrdrl", T, 0),
            new TEKkwAction("\\trbrdrr", T, 0), new TEKkwAction("\\trbrdrh", T, 0),
            new TEKkwAction("\\trbrdrv", T, 0), new TEKkwAction("\\irow", T, 0),
            new TEKkwAction("\\irowband", T, 0), new TEKkwAction("\\lastrow", T, 0),
            new TEKkwAction("\\ltrrow", T, 0), new TEKkwAction("\\rtlrow", T, 0),
            new TEKkwAction("\\cellx", T, 0), new TEKkwAction("\\cell", T, 0),
            new TEKkwAction("\\clvertalt", T, 0), new TEKkwAction("\\clvertalc", T, 0),
            new TEKkwAction("\\clvertalb", T, 0), new TEKkwAction("\\clbrdrt", T, 0),
            new TEKkwAction("\\clbrdrb", T, 0), new TEKkwAction("\\clbrdrl", T, 0),
            new TEKkwAction("\\clbrdrr", T, 0), new TEKkwAction("\\clftswidth", T, 0),
            new TEKkwAction("\\clwwidth", T, 0), new TEKkwAction("\\clpadl", T, 0),
            new TEKkwAction("\\clpadt", T, 0), new TEKkwAction("\\clpadr", T, 0),
            new TEKkwAction("\\clpadb", T, 0), new TEKkwAction("\\clpadfl", T, 0),
            new TEKkwAction("\\clpadft", T, 0), new TEKkwAction("\\clpadfr", T, 0),
            new TEKkwAction("\\clpadfb", T, 0), new TEKkwAction("\\clmgf", T, 0),
            new TEKkwAction("\\clmrg", T, 0), new TEKkwAction("\\clvmgf", T, 0),
            new TEKkwAction("\\clvmrg", T, 0), new TEKkwAction("\\clshdng", T, 0),
            new TEKkwAction("\\cltxlrtb", T, 0), new TEKkwAction("\\cltxtbrl", T, 0),
            new TEKkwAction("\\clnowrap", T, 0), new TEKkwAction("\\sect", T, 0),
            new TEKkwAction("\\page", T, 0), new TEKkwAction("\\column", T, 0),
            new TEKkwAction("\\info", B, 0), new TEKkwAction("\\header", B, 0),
            new TEKkwAction("\\headerl", B, 0), new TEKkwAction("\\headerr", B, 0),
            new TEKkwAction("\\headerf", B, 0), new TEKkwAction("\\footer", B, 0),
            new TEKkwAction("\\footerl", B, 0), new TEKkwAction("\\footerr", B, 0),
            new TEKkwAction("\\footerf", B, 0), new TEKkwAction("\\listtable", B, 0),
            new TEKkwAction("\\listoverridetable", B, 0), new TEKkwAction("\\rsidtbl", B, 0),
            new TEKkwAction("\\generator", B, 0), new TEKkwAction("\\xmlnstbl", B, 0),
            new TEKkwAction("\\latentstyles", B, 0), new TEKkwAction("\\themedata", B, 0),
            new TEKkwAction("\\colorschememapping", B, 0), new TEKkwAction("\\datastore", B, 0),
            new TEKkwAction("\\mmathpr", B, 0), new TEKkwAction("\\pgdsctbl", B, 0),
            new TEKkwAction("\\pgptbl", B, 0), new TEKkwAction("\\revtbl", B, 0),
            new TEKkwAction("\\filetbl", B, 0), new TEKkwAction("\\protusertbl", B, 0),
            new TEKkwAction("\\userprops", B, 0), new TEKkwAction("\\docvar", B, 0),
            new TEKkwAction("\\wgrffmtfilter", B, 0), new TEKkwAction("\\defchp", B, 0),
            new TEKkwAction("\\defpap", B, 0), new TEKkwAction("\\fchars", B, 0),
            new TEKkwAction("\\lchars", B, 0), new TEKkwAction("\\pnseclvl", B, 0),
            new TEKkwAction("\\ftnsep", B, 0), new TEKkwAction("\\ftnsepc", B, 0),
            new TEKkwAction("\\ftncn", B, 0), new TEKkwAction("\\aftnsep", B, 0),
            new TEKkwAction("\\aftnsepc", B, 0), new TEKkwAction("\\aftncn", B, 0),
            new TEKkwAction("\\background", B, 0), new TEKkwAction("\\template", B, 0),
            new TEKkwAction("\\password", B, 0), new TEKkwAction("\\passwordhash", B, 0),
            new TEKkwAction("\\hlinkbase", B, 0), new TEKkwAction("\\oldcprops", B, 0),
            new TEKkwAction("\\oldpprops", B, 0), new TEKkwAction("\\oldsprops", B, 0),
            new TEKkwAction("\\oldtprops", B, 0), new TEKkwAction("\\xmlopen", B, 0),
            new TEKkwAction("\\xmlclose", B, 0), new TEKkwAction("\\bkmkstart", B, 0),
            new TEKkwAction("\\bkmkend", B, 0), new TEKkwAction("\\panose", B, 0),
            new TEKkwAction("\\falt", B, 0), new TEKkwAction("\\nonshppict", B, 0),
            new TEKkwAction("\\picprop", B, 0), new TEKkwAction("\\shpinst", B, 0),
            new TEKkwAction("\\do", B, 0), new TEKkwAction("\\objdata", B, 0),
            new TEKkwAction("\\objclass", B, 0), new TEKkwAction("\\objname", B, 0),
            new TEKkwAction("\\objalias", B, 0), new TEKkwAction("\\objsect", B, 0),
            new TEKkwAction("\\oleclsid", B, 0), new TEKkwAction("\\nesttableprops", B, 0),
            new TEKkwAction("\\ud", B, 0), new TEKkwAction("\\annotation", B, 0),
            new TEKkwAction("\\atnid", B, 0), new TEKkwAction("\\atnauthor", B, 0),
            new TEKkwAction("\\atnref", B, 0), new TEKkwAction("\\atndate", B, 0),
            new TEKkwAction("\\atrfstart", B, 0), new TEKkwAction("\\atrfend", B, 0),
            new TEKkwAction("\\formfield", B, 0), new TEKkwAction("\\datafield", B, 0),
            new TEKkwAction("\\tc", B, 0), new TEKkwAction("\\tcn", B, 0),
            new TEKkwAction("\\xe", B, 0), new TEKkwAction("\\htmltag", B, 0),
            new TEKkwAction("\\mhtmltag", B, 0)
        });

        /// <summary>
        /// Runs once, when kwtable is initialised. string.Compare is culture-sensitive rather than
        /// ordinal, so anything that searches this table by halving must compare names the same
        /// way.
        /// </summary>
        static TEKkwAction[] SortTable(TEKkwAction[] t) {
            Array.Sort(t, (a, b) => string.Compare(a.n, b.n));
            return t;
        }

        /// <summary>
        /// True when bytes hold no text: only braces, blanks and control words.
        /// </summary>
        static bool NoText(byte[] b) {
            // Example: "\par }\r\n" is all markup, so the method returns true. "\b0 x}" returns
            // false at the x.
            for (int i = 0; i < b.Length; i++) {
                char c = (char)b[i];
                // A backslash followed by a letter starts a control word. Its letters, digits and
                // any '-' are skipped, so "\li-360" counts as markup.
                if (c == '\\' && i + 1 < b.Length && EkRtfBase.EkRtfBase.Letter((char)b[i + 1])) {
                    while (i + 1 < b.Length && (EkRtfBase.EkRtfBase.Letter((char)b[i + 1]) || EkRtfBase.EkRtfBase.Digit((char)b[i + 1]) || b[i + 1] == '-'))
                        i++;
                    continue;
                }
                // Any other byte counts as text, including a backslash that does not start a
                // control word, such as "\'e9".
                if (c != '{' && c != '}' && c != ' ' && c != '\r' && c != '\n')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the RTF document in s into Out; with DropLastPar the paragraph mark that ends
        /// the fragment's last paragraph is left out (one that more text follows stays).
        /// </summary>
        static void Insert(EkBaseRTFReport Report, System.IO.Stream Out, string s, bool DropLastPar) {
            // A null string is treated as an empty document. The bytes from code page 28591 are
            // read back through a memory stream.
            byte[] src = System.Text.Encoding.GetEncoding(28591).GetBytes(s ?? "");
            EkStream es = new EkStream(Report, new System.IO.MemoryStream(src));
            try {
                // The output stream must be set before Process runs, so that the processed
                // document is written into Out.
                es.OutStream = Out;
                es.Process();
                es.Write("");
                // A FLastParPosition of -1 means no mark was recorded, so nothing is cut. Out must
                // be readable, seekable and resizable for this step.
                if (DropLastPar && es.FLastParPosition > -1) {
                    long end = Out.Position;
                    // Example: with FLastParPosition 100 and a one-byte delimiter, after is 105.
                    // If Out ends at 107, rest holds bytes 105 and 106.
                    long after = es.FLastParPosition + 4 + es.FLastParDelimeter.Length;
                    byte[] rest = new byte[end - after];
                    Out.Position = after;
                    Out.Read(rest, 0, rest.Length);
                    if (NoText(rest)) {
                        // The trailing markup is moved back over the mark and its delimiter, and
                        // the stream is shortened to end right after it. In the example, the two
                        // bytes land at 100 and 101 and the length becomes 102.
                        Out.Position = es.FLastParPosition;
                        Out.Write(rest, 0, rest.Length);
                        Out.SetLength(Out.Position);
                    }
                    else
                        Out.Position = end;
                }
            }
            finally {
                // The EkStream is disposed even if processing throws. Out itself is left open.
                es.Dispose();
            }
        }

        /// <summary>
        /// Copies the whole fragment, keeping its last paragraph mark. s is only read and is not
        /// reassigned.
        /// </summary>
        public static void InsertRtfMemo(EkBaseRTFReport Report, System.IO.Stream Out, ref string s) {
            Insert(Report, Out, s, false);
        }

        /// <summary>
        /// Copies the fragment but drops the paragraph mark at its very end, so the inserted text
        /// can continue the surrounding paragraph.
        /// </summary>
        public static void InsertRtfMemoPar(EkBaseRTFReport Report, System.IO.Stream Out, ref string s) {
            Insert(Report, Out, s, true);
        }
    }
}
