/*
 * Declares the abstract report component and the state all its partial files share: the template
 * bytes with a 1-based read pointer, the output and temp streams, the command stream and its
 * string table, number and currency settings, report variables and the user function list.
 * Subclasses decide which characters quote text through LeftQuote, RightQuote and IsQuoted. Both
 * constructors end in CommonCreate, which sets every field to its starting value and calls
 * GetFormatSettings. The report's separators therefore start equal to the current culture's until
 * changed through the properties.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Globalization;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms.Design;
using System.Drawing.Design;

using EkRtfBase;
using EkRtfCons;
using EkFunc;


namespace EkRtfBase
{
	[ToolboxItemAttribute(false)]
	public abstract partial class EkBaseReport : Component, IDisposable
	{

        #region Declarations
        private System.ComponentModel.Container Components;

        internal EkFormats FEkFormats;
        internal int FWriteCodePage;
        /// <summary>
        /// wr uses this encoding to turn text into output bytes, and Letter192_255 and chr use it
        /// for byte checks; CommonCreate sets Encoding.Default.
        /// </summary>
        internal Encoding FWriteEncoding;

        internal EkRules FEkRules;
    
        internal EkVarList FVarList;
		internal string FTrueValue;
        internal string FFalseValue;

        internal char FDecimalRTerminator;
        internal char FDecimalRSeparator;

        internal EkUDFList FUDFList;

		internal string FInFile;
		internal string FOutFile;

        internal bool FTmLoaded;
        internal EkReportDataCollection FReportData;

        internal bool FExecute;
		 
        internal EventHandler FOnFinished;

		/// <summary>
		/// FPFile holds the template bytes, FPnt the 1-based read position, and FLent the number of
		/// valid bytes; FLent -1 means nothing is loaded.
		/// </summary>
		internal byte[] FPFile;
        internal int FPnt;
        internal int FLent;
        internal int FLastBoundaryPnt;
        internal int FKwdPnt;
        internal int FSzi;
		

        internal Stream FTmpStream;
		internal string FTmpFileName;
        internal Stream FOutStream;
        internal bool FUseStream;
        /// <summary>
        /// FOutf is the stream wr currently writes to: the caller's stream, an opened OutFile, the
        /// temp stream, or null. FOutfCreated is true only when SetOutf opened a file that FreeOutf
        /// must close.
        /// </summary>
        internal Stream FOutf;
        internal bool FOutfCreated;

		internal int FIifNumber;
		/// <summary>
		/// FCmPos is the stream position just after the last record, written as the next record's
		/// back-link. FCmLastId is the id of the last record saved or read, -9999 after a reset.
		/// FCmLastPnt is the template pointer before the last CmReadItemInfo, and FCmSkip the slot
		/// count of the record just read.
		/// </summary>
		internal int FCmPos;
		internal int FCmLastId;
        internal int FCmLastPnt;
		internal int FCmSkip;

        internal EkCmArrayList FCmStream;
		
        /// <summary>
        /// Strings referenced from the command stream by index; the array grows by one per
        /// CmStoreString.
        /// </summary>
        internal string[] FCmStrings;

		/// <summary>
		/// Report-level number settings; AdjustFormatProvider copies them into each cloned
		/// NumberFormatInfo before formatting.
		/// </summary>
		internal string FCurrencyString;
		internal byte FCurrencyFormat;
		internal byte FNegCurrFormat;
		internal string FThousandSeparator;
		internal string FDecimalSeparator;
		internal byte FCurrencyDecimals;

		internal bool FRTInfo;
		internal StreamWriter FRTIFile;
        internal bool FUnicodeByDefault;
        #endregion


        #region ImplementFields
        
            protected internal bool Disposed_;

            /// <summary>
            /// SplitArgs and GetNextExprField use these rules to keep quoted commas, brackets and
            /// operators inside one token.
            /// </summary>
            protected internal abstract bool LeftQuote(char c);

            protected internal abstract bool RightQuote(char lc, char rc);

            protected internal abstract bool IsQuoted(string s);

        #endregion

        #region ImplementMethods
            /// <summary>
            /// True when the character's first byte in FWriteEncoding is 192 or more; such
            /// characters count as name characters in GetNextExprField. With a multi-byte encoding
            /// only the first byte is tested.
            /// </summary>
            protected internal bool Letter192_255(char ch)
            {
                byte b = FWriteEncoding.GetBytes(new String(ch, 1))[0];
                if (b > 191 && b <= 255) return true;
                else return false;
            }

            /// <summary>
            /// Decodes a single byte with FWriteEncoding and returns the first resulting character.
            /// </summary>
            protected internal char chr(byte n)
            {
                byte[] bytes = null;
                Array.Resize<byte>(ref bytes, 1);
                bytes[0] = n;
                return FWriteEncoding.GetString(bytes)[0];
            }

        #endregion

        #region Properties

        protected internal byte[] PFile
        {
            get
            {
                return FPFile;
            }
        }

        /// <summary>
        /// The template read position; CmReadItemInfo moves it to the pointer stored in a record.
        /// </summary>
        protected internal int Pnt
        {
            get
            {
                return FPnt;
            }
            set
            {
                FPnt = value;
            }
        }

        protected internal int Lent
        {
            get
            {
                return FLent;
            }
            set
            {
                FLent = value;
            }
        }

       

        protected internal int LastBoundaryPnt
        {
            get
            {
                return FLastBoundaryPnt;
            }
            set
            {
                FLastBoundaryPnt = value;
            }
        }

        protected internal int KwdPnt
        {
            get
            {
                return FKwdPnt;
            }
            set
            {
                FKwdPnt = value;
            }
        }

        protected internal int Szi
        {
            get
            {
                return FSzi;
            }
        }

        protected internal bool UseStream
        {
            get
            {
                return FUseStream;
            }
            set
            {
                FUseStream = value;
            }
        }

        protected internal bool TmLoaded
        {
            get
            {
                return FTmLoaded;
            }
        }

        protected internal bool IsExecute
        {
            get
            {
                return FExecute;
            }
            set
            {
                FExecute = value;
            }
        }

        protected internal Stream OutputUserStream
        {
            get
            {
                return FOutStream;
            }
            set
            {
                FOutStream = value;
            }
        }

		protected internal Stream TmpStream
		{
			get
			{
				return FTmpStream;
			}
		}

		protected internal Stream Outf
		{
			get
			{
				return FOutf;
			}
		}

		protected internal bool OutfCreated
		{
			get
			{
				return FOutfCreated;
			}
		}

		protected internal int CmLastId
		{
			get
			{
				return FCmLastId;
			}
		}

		protected internal int CmLastPnt
		{
			get
			{
				return FCmLastPnt;
			}
		}

		protected internal int CmSkip
		{
			get
			{
				return FCmSkip;
			}
		}

		protected internal int CmPos
		{
			get
			{
				return FCmPos;
			}
		}

		protected internal EkCmArrayList CmStream
		{
			get
			{
				return FCmStream;
			}
		}
		


        [Browsable(false)]
        public EkReportDataCollection ReportData
        {
            get
            {
                return FReportData;
            }
        }



		[Browsable(false)]
		public EkVarList VarList
		{
			get
			{
				return FVarList;
			}
			set
			{
				SetVarList(value);
			}
		}
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] 
		public char DecimalRTerminator
		{
			get
			{
				return FDecimalRTerminator;
			}
			set
			{
				FDecimalRTerminator = value;
			}
		}
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public char DecimalRSeparator
		{
			get
			{
				return FDecimalRSeparator;
			}
			set
			{
				FDecimalRSeparator = value;
			}
		}
	
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public string CurrencyString
		{
			get
			{
				return FCurrencyString;
			}
			set
			{
				FCurrencyString = value;
			}
		}
	
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public byte CurrencyFormat
		{
			get
			{
				return FCurrencyFormat;
			}
			set
			{
				FCurrencyFormat = value;
			}
		}
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public byte NegCurrFormat
		{
			get
			{
				return FNegCurrFormat;
			}
			set
			{
				FNegCurrFormat = value;
			}
		}
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public string ThousandSeparator
		{
			get
			{
				return FThousandSeparator;
			}
			set
			{
				FThousandSeparator = value;
			}
		}
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public string DecimalSeparator
		{
			get
			{
				return FDecimalSeparator;
			}
			set
			{
				FDecimalSeparator = value;
			}
		}
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)][Browsable(false)]
		public byte CurrencyDecimals
		{
			get
			{
				return FCurrencyDecimals;
			}
			set
			{
				FCurrencyDecimals = value;
			}
		}
		
		[Browsable(true)][Editor(typeof(FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string InFile
		{
			get
			{
				return FInFile;
			}
			set
			{
				// Goes through SetInFile, which unloads the template when the path changes.
				SetInFile(value);
			}
		}

		[Browsable(true)][Editor(typeof(FileNameEditor),typeof(UITypeEditor))]
		public string OutFile
		{
			get
			{
				return FOutFile;
			}
			set
			{
				SetOutFile(value);
			}
		}

		[Browsable(true)]
		public string TrueValue
		{
			get
			{
				return FTrueValue;
			}
			set
			{
				SetTrueValue(value);
			}
		}
		
		[Browsable(true)]
		public string FalseValue
		{
			get
			{
				return FFalseValue;
			}
			set
			{
				SetFalseValue(value);
			}
		}

		[Browsable(true)]
		public EkUDFList UDFList
		{
			get
			{
				return FUDFList;
			}
			set
			{
				// Goes through SetUDFList, which throws while a report is executing.
				SetUDFList(value);
			}
		}
    
        public bool UnicodeByDefault
		{
			get
			{
				return FUnicodeByDefault;
			}
			set
			{
				FUnicodeByDefault = value;
			}
		}

        /// <summary>
        /// Only one handler is kept: add replaces any earlier handler instead of combining, and
        /// remove clears it only when given that same delegate.
        /// </summary>
        public event EventHandler OnFinished
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.set_OnFinished(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                if (this.get_OnFinished() != value)
                {
                    return;
                }
                this.set_OnFinished(null);
            }
        }
        #endregion

        #region BasicImplementation
            /// <summary>
            /// The template bytes, command strings and variables are released on both dispose
            /// paths. A second call finds VarList already null.
            /// </summary>
            protected override void Dispose(bool Disposing)
            {
                // Components is disposed only on the explicit path; the remaining steps run on
                // both paths.
                if (Disposing && Components != null) Components.Dispose();

                FreePFile();

                FCmStrings = null;

                // FreeTemplate finds FPFile already cleared and resets FTmLoaded, FPnt and FLent.
                FreeTemplate();

                if (VarList != null) VarList.Clear();
                FVarList = null;

                FReportData = null;

                base.Dispose(Disposing);
            }

            /// <summary>
            /// Sets value of the UDFList property.
            /// </summary>
            protected internal void SetUDFList(EkUDFList Value)
            {
                // Assigning the same list does nothing; changing it during a run throws.
                if (Object.Equals(Value, FUDFList)) return;
                if (FExecute) throw new Exception("Can't set UDFList while executing report");
                FUDFList = Value;
            }

            private void InitializeComponent()
            {
                Components = new System.ComponentModel.Container();
            }
        #endregion

        #region HelpingImplementation

            /// <summary>
            /// Captures the current culture's currency symbol, patterns, separators and currency
            /// decimals into the report fields. It is called once from CommonCreate, so later
            /// culture changes do not reach an existing report.
            /// </summary>
            internal void GetFormatSettings() 
            {
                NumberFormatInfo CurrFormat = Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as NumberFormatInfo;
                FCurrencyString = CurrFormat.CurrencySymbol;
                FCurrencyFormat = (byte)CurrFormat.CurrencyPositivePattern;
                FNegCurrFormat = (byte)CurrFormat.CurrencyNegativePattern;
                FThousandSeparator = CurrFormat.NumberGroupSeparator;
                FDecimalSeparator = CurrFormat.NumberDecimalSeparator;
                FCurrencyDecimals = (byte)CurrFormat.CurrencyDecimalDigits;
            }
        #endregion


        //-------------------------------------constructors---------------------------------------------

        internal void CommonCreate()
        {
            FPFile = null;
            FExecute = false;

            FTmLoaded = false;
            
            // FPnt starts at 0; ReadFileBody and FreeTemplate set it to 1.
            FPnt = 0;
            FLent = -1;
            FLastBoundaryPnt = -1;
            FKwdPnt = -1;

            FSzi = 4;

            FInFile = "";
            FOutFile = "";
            
            FTmpStream = null;
            FTmpFileName = "";
              
            FOutStream = null;
            FUseStream = false;
            FOutf = null;
            FOutfCreated = false;

            FIifNumber = 0;

            FCmPos = 0;
            // -9999 matches the id of a begin marker and the reset value used by CreateCmStream
            // and SeekToBeginCmStream.
            FCmLastId = -9999;
            FCmLastPnt = 0;
            FCmSkip = 0;

            FCmStream = null;
            FCmStrings = null;
            
            FReportData = new EkReportDataCollection();
            FEkFormats = new EkFormats();
            FEkRules = new EkRules();
          
            // The new variable list gets this report as its owner.
            FVarList = new EkVarList();
            FVarList.OwnerBaseReport = this;
            FTrueValue = "True";
            FFalseValue = "False";

            FDecimalRTerminator = '=';
            FDecimalRSeparator = '-';

            FUDFList = null;

            GetFormatSettings();

            FWriteCodePage = 0;
            FWriteEncoding = Encoding.Default;

            FRTIFile = null;
            FRTInfo = false;

            FUnicodeByDefault = false;
        }

        public EkBaseReport()
            : base()
        {
            InitializeComponent();
            CommonCreate();
        }

        public EkBaseReport(System.ComponentModel.IContainer Container)
            : base()
        {
            // Registering with the container lets the container dispose this component together
            // with its other members.
            Container.Add(this);
            InitializeComponent();
            CommonCreate();
        }

    }
}
