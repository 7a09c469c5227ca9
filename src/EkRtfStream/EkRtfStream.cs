using System;
using EkRtf;
using EkRtfBase;

namespace EkRtfStream {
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

    public class EkGetMem : IDisposable {
        internal byte[] FMem;
        protected internal bool Disposed_;

        public Byte[] Mem {
            get { return FMem; }
        }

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
            // Resizing a null array allocates a new zeroed buffer of Size bytes.
            Array.Resize(ref FMem, Size);
        }

        #region Methods
        /// <summary>
        /// Each byte maps to the character with the same code, 0 to 255.
        /// </summary>
        protected internal char GetItem(Int32 index) {
            return System.Convert.ToChar(FMem[index]);
        }

        protected internal void SetItem(Int32 index, Char Value) {
            // The cast keeps only the low byte, so characters above 255 lose their high bits.
            FMem[index] = (byte)Value;
        }
        #endregion

        public void Dispose() {
            if (Disposed_)
                return;
            // The buffer is shrunk to empty rather than nulled, so Mem stays non-null after
            // disposal.
            Array.Resize(ref FMem, 0);
            Disposed_ = true;
        }

        public virtual void Destroy() {
            Dispose();
        }
    }

    public class EKReplTable : IDisposable {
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
        /// In-place quicksort on the old key over the range l..r inclusive, pivoting on the middle
        /// element's value.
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

        protected internal void SortReplTable() // Sort rpl-table on old values
        {
            // With no entries this is called as (0, -1) and reads FRepl[0].
            SortReplTable_Sort(this, 0, FReplCount - 1);
            FReplSorted = true;
        }

        /// <summary>
        /// The array grows by one on every add and the table is marked unsorted, so the next lookup
        /// sorts it again.
        /// </summary>
        protected internal void AddRepl(Int32 vrepl, Int32 vnew) {
            FReplCount++;
            Array.Resize(ref FRepl, FReplCount);
            FRepl[FReplCount - 1].old = vrepl;
            FRepl[FReplCount - 1].new_ = vnew;
            FReplSorted = false;
        }

        /// <summary>
        /// Maps an old number to its replacement; a number not in the table is returned unchanged.
        /// With duplicate old keys, whichever entry the search lands on wins.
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
                // Rounded midpoint: Lo=0, Hi=3 gives 0+Round(1.5)=2.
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
            if (n == FRepl[Lo].old)
                Result = FRepl[Lo].new_;
            else if (n == FRepl[Hi].old)
                Result = FRepl[Hi].new_;
            return Result;
        }
        #endregion

        public virtual void Dispose() {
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
