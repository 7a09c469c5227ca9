/*
 * Writes report output as RTF. Field values, report variables, inline constants and the results of
 * user-defined function expressions are read from the command stream through the Cm* members,
 * formatted and appended with wr. Text goes through GetFieldString or MakeFloatString and then
 * txt2rtf, behind a \lang keyword. Images are redrawn into an enhanced metafile, optionally
 * converted to WMF bits, hex-encoded and wrapped in a \pict group whose header GetImagePrefix
 * builds. OutUDF evaluates an expression in postfix order on a growing argument stack, and
 * SkipIifPart consumes the items of an IIF branch that is not taken. Most writers end by emitting
 * the row's trailing text (soutrtf or R.sout), so the order of wr calls is the order of the
 * output.
 */
using EkRtfCons;
using EkRtfBase;
using EkRtfStream;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;

namespace EkRtfReport
{
    public partial class EkRtf : EkBaseRTFReport
    {

        /// <summary>
        /// Builds the opening of an RTF \pict group: picture type, native size, goal size in twips
        /// and an optional border. The image resolution is read through a Graphics object. When
        /// FOnImageFormat is assigned, it may replace the format and so resize the picture or add a
        /// border. The returned string ends with a space, so the hex data written next starts a new
        /// token.
        /// </summary>
        protected internal string GetImagePrefix(Image _image, byte ImgType, ref EkFieldFormat fmt) {
            double SizeXmm = 0;
            double SizeYmm = 0;
            double SizeXt = 0;
            double SizeYt = 0;
            double HorzRes = 0;
            double VertRes = 0;
            EkImageFormat _lf;
            EkImageFormatArgs NewLogFormat;
            string _colortable;
            int ct;
            string sout = "";

            Graphics _graphics;
            Bitmap bm = null;
            // Graphics.FromImage throws for some pixel formats, for example indexed images. A
            // 32bpp bitmap with the same resolution then stands in, only to read DpiX and DpiY.
            try {
                _graphics = Graphics.FromImage(_image);
            }
            catch {
                bm = new Bitmap(_image.Width, _image.Height,PixelFormat.Format32bppArgb);
                bm.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

                _graphics = Graphics.FromImage(bm);
            }


            HorzRes = _graphics.DpiX;
            VertRes = _graphics.DpiY;
            _graphics.Dispose();
            if (bm != null) bm.Dispose();

            // Native size in hundredths of a millimetre, at 2540 per inch. A 300 px wide image at
            // 96 dpi gives 300*2540/96 = 7937.5, which Math.Round writes as 7938.
            SizeXmm = _image.Width * 2540 / HorzRes;
            SizeYmm = _image.Height * 2540 / VertRes;

            // Goal size in twips, at 1440 per inch. The same image gives 300*1440/96 = 4500 twips.
            SizeXt = _image.Width * 1440 / HorzRes;
            SizeYt = _image.Height * 1440 / VertRes;

            // The default format carries the pixel size and the measured size. The handler below
            // receives it together with the field's ImgFmt index.
            _lf = new EkImageFormat((ushort)_image.Width, (ushort)_image.Height, SizeXmm, SizeYmm);

            if (FOnImageFormat!=null) {
                NewLogFormat = new EkImageFormatArgs();
                NewLogFormat.FormatIndex = fmt.ImgFmt;
                NewLogFormat.ImageFormat = _lf;
                FOnImageFormat(NewLogFormat);
                // The handler may replace ImageFormat with a new object, so it is read back from
                // the args instead of keeping the old reference.
                _lf = NewLogFormat.ImageFormat;
            }

            // A border colour index past the end of the colour table is reset to entry 0. This
            // keeps the ColorTable lookup below in range.
            if (_lf.Border.ColorIndex>ColorCount-1) {
                _lf.SetBorderType(_lf.Border.BrType, _lf.Border.Width, 0);
            }


            // Only the goal size follows a changed SizeXmm, while \picw keeps the measured value.
            // Example: with 7937.5 measured and the handler setting 5000, the goal becomes
            // 4500*5000/7937.5 ≈ 2834.6, written as 2835. A zero or negative handler size is
            // ignored.
            if ((_lf.SizeXmm!=SizeXmm)&&(_lf.SizeXmm>0)) {
                SizeXt = SizeXt*_lf.SizeXmm/SizeXmm;
            }

            if ((_lf.SizeYmm!=SizeYmm)&&(_lf.SizeYmm>0)) {
                SizeYt = SizeYt*_lf.SizeYmm/SizeYmm;
            }


            // ImgType 0 selects a WMF picture, as passed by WritePictureWMF. Any other value
            // selects an EMF picture.
            if (ImgType==0) {
                sout = "{\\pict\\wmetafile8";
            }
            else {
                sout = "{\\pict\\emfblip";
            }

            sout=sout+@"\picw" + (Math.Round(SizeXmm)).ToString() + @"\pich" + (Math.Round(SizeYmm)).ToString() + @"\picwgoal" + (Math.Round(SizeXt)).ToString() + @"\pichgoal" + (Math.Round(SizeYt)).ToString();
            // brNone, and any type not listed here, adds no border-style keyword.
            switch (_lf.Border.BrType)
            {
                case EkImageBorderType.brSingle:
                    {
                        sout = sout + @"\brdrs";
                        break;
                    }

                case EkImageBorderType.brDouble:
                    {
                        sout = sout + @"\brdrdb";
                        break;
                    }

                case EkImageBorderType.brThick:
                    {
                        sout = sout + @"\brdrth";
                        break;
                    }

                case EkImageBorderType.brShadow:
                    {
                        sout = sout + @"\brdrsh";
                        break;
                    }

                case EkImageBorderType.brDot:
                    {
                        sout = sout + @"\brdrdot";
                        break;
                    }

                case EkImageBorderType.brHair:
                    {
                        sout = sout + @"\brdrhair";
                        break;
                    }

                default:
                    break;
            }
            // The border colour is registered through RTFColor.UseColor, which returns the index
            // that \brdrcf refers to. This registration happens even when no border is written.
            _colortable = @"\red" + (ColorTable[_lf.Border.ColorIndex].r).ToString() + @"\green" + (ColorTable[_lf.Border.ColorIndex].g).ToString() + @"\blue" + (ColorTable[_lf.Border.ColorIndex].b).ToString() + ";";
            ct = RTFColor.UseColor(_colortable);
            // The border width comes from BorderTwips, which is already in twips.
            if (_lf.Border.BrType!=EkImageBorderType.brNone) {
                sout = sout + @"\brdrw" + (_lf.BorderTwips).ToString().Trim() + @"\brdrcf" + (ct).ToString().Trim();
            }
            _lf = null;
            sout = sout + " ";
            return sout;

        }

        /// <summary>
        /// Expands each source byte into two output bytes, high nibble first, each looked up in the
        /// 16-entry hexDigits table. A null source gives an empty array. Example: a byte 0x3C
        /// produces hexDigits[3] followed by hexDigits[12].
        /// </summary>
        protected internal byte[] ByteArr2HexArr(byte[] Source) {


            byte[] hexDigits = new byte[] { 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 65, 66, 67, 68, 69, 70 };

            int NumBytes = (Source != null) ? Source.Length : 0;

            byte[] Dest = new byte[(NumBytes * 2)];

            int count;

            count = 0;
                // count runs from 0 to NumBytes-1, and output positions are 2*count and 2*count+1.
                while (!(count > (NumBytes - 1)))
                {
                    byte InChar = Source[count];

                    Dest[(count + count)] = hexDigits[((InChar & 240) >> 4)];

                    Dest[((count + count) + 1)] = hexDigits[(InChar & 15)];

                    count = count + 1;
                }

            return Dest;

        }

		/// <summary>
		/// Redraws the image, unscaled at the origin, into an in-memory enhanced metafile and
		/// converts it to WMF bits with GdipEmfToWmfBits. The result is returned hex-encoded for
		/// the \pict body. The finally block disposes the current Graphics and any fallback bitmap
		/// on every path.
		/// </summary>
		protected internal unsafe byte[] CreateRtfImageWMF(Image _image) {
			Graphics gr=null;
			Bitmap bm=null;
			IntPtr d,md;
			IntPtr f;

			try {
				// This Graphics comes from the image, or from a same-resolution 32bpp bitmap when
				// the image refuses one. It only supplies the reference device context for the
				// metafile.
				try {
					gr = Graphics.FromImage(_image);
				}
				catch {
					bm = new Bitmap(_image.Width, _image.Height,PixelFormat.Format32bppArgb);
					bm.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

					gr = Graphics.FromImage(bm);
				}

				d = gr.GetHdc();
				// Null file name, bounds and description give a memory-based metafile whose frame
				// is computed from what is drawn.
				md = CreateEnhMetaFile(d, null, null, null);

				// The reference context is released and its Graphics disposed before drawing
				// starts. Drawing then goes through a new Graphics bound to the metafile context.
				gr.ReleaseHdc(d);

				gr.Dispose();

				gr = Graphics.FromHdc(md);

				gr.DrawImageUnscaled(_image, 0, 0);

				// Closing the recording context returns the metafile handle that the conversion
				// reads.
				f = CloseEnhMetaFile(md);

                byte[] dest = null;
				// The first call, with a null buffer, only asks for the required size in bytes.
				// The buffer is then resized and the second call fills it.
				uint num = GdipEmfToWmfBits(f, 0, dest, 8, EkRtf.EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);

				Array.Resize(ref dest, (int)num);

				num = GdipEmfToWmfBits(f, num, dest, 8, EkRtf.EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
				// The metafile handle is released once its bits have been copied out.
				DeleteEnhMetaFile(f);

				return ByteArr2HexArr(dest);
			
			}
			finally {
				if (gr!=null) {
					gr.Dispose();
				}
				if (bm!=null) bm.Dispose();
			}

		
		}

        /// <summary>
        /// Follows the same recording steps as CreateRtfImageWMF. The enhanced metafile bits are
        /// then copied unchanged with GetEnhMetaFileBits instead of being converted to WMF.
        /// </summary>
        protected internal unsafe byte[] CreateRtfImageEMF(Image _image)
        {
            Graphics gr = null;
            Bitmap bm = null;

            IntPtr d, md;
            IntPtr f;

            try
            {
                try
                {
					gr = Graphics.FromImage(_image);
                }
                catch
                {
                    bm = new Bitmap(_image.Width, _image.Height,PixelFormat.Format32bppArgb );
                    bm.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

                    gr = Graphics.FromImage(bm);
                }

                d = gr.GetHdc();
                md = CreateEnhMetaFile(d, null, null, null);

                gr.ReleaseHdc(d);

                gr.Dispose();


                gr = Graphics.FromHdc(md);

                gr.DrawImageUnscaled(_image, 0, 0);

                f = CloseEnhMetaFile(md);

                byte[] dest = null;
                // Called first with a null buffer to learn the size, then again to copy the bits
                // into the resized array.
                uint num = GetEnhMetaFileBits(f, 0, (byte[])null);

				Array.Resize(ref dest, (int)num);

                GetEnhMetaFileBits(f, num, dest);
                DeleteEnhMetaFile(f);

                return ByteArr2HexArr(dest);

            }
            finally
            {
                if (gr != null)
                {
                    gr.Dispose();
                }
                if (bm != null) bm.Dispose();
            }
        }


        /// <summary>
        /// Writes a complete WMF \pict group: the prefix, the hex data and the closing brace. A
        /// zero-width or zero-height image writes nothing at all, not even the prefix.
        /// </summary>
        protected internal void WritePictureWMF(Image img, ref EkFieldFormat fmt) {
			if ((img.Width==0) || (img.Height==0)) {
				return;
			}

			wr(GetImagePrefix(img,0,ref fmt));

			byte[] s = this.CreateRtfImageWMF(img);

			wrBlock(s,0,s!=null ? s.Length : 0);

			wr("}");

			s = null;
			}

		/// <summary>
		/// EMF counterpart of WritePictureWMF. Prefix type 1 selects \emfblip.
		/// </summary>
		protected internal void WritePictureEMF(Image img, ref EkFieldFormat fmt) {
			if ((img.Width==0) || (img.Height==0)) {
				return;
			}

			wr(GetImagePrefix(img,1,ref fmt));

			byte[] s = this.CreateRtfImageEMF(img);

			wrBlock(s,0,s!=null ? s.Length : 0);

			wr("}");

			s = null;
		}

		/// <summary>
		/// Writes a picture stored as a byte array in a data field. The bytes are decoded with
		/// Image.FromStream and written as WMF when eoGraphicsWmfCompatible is set, otherwise as
		/// EMF. A null, empty or non-array value writes no picture, but soutrtf is still written
		/// after the finally block.
		/// </summary>
		protected internal void WriteGraphicRTF(int DataIndex, int FieldIndex, ref EkFieldFormat fmt, ref string soutrtf) {
			Image img=null;
			MemoryStream ms = null;
			byte[] imgb = null;

			
			try {
				// The as cast turns a value of any other type into null, which skips the picture.
				imgb = ReportData[DataIndex].GetItemByIndex(FieldIndex) as byte[];

				if ((imgb!=null ? imgb.Length : 0)>0) {
					
					ms = new System.IO.MemoryStream(imgb);

					img = Image.FromStream(ms);

					if (this.eoGraphicsWmfCompatible)
						WritePictureWMF(img, ref fmt); else WritePictureEMF(img, ref fmt);
				}
			}
			finally {

				// Only the image is disposed; the stream and array references are just dropped.
				if (img != null)
					img.Dispose();
				imgb = null;
				ms = null;
			}

			wr(soutrtf);


		}

		/// <summary>
		/// Dispatches a data-field value by fmt.FmtNumber. Format 5 writes a picture, and 0–4 and
		/// 7–10 write GetFieldString text escaped by txt2rtf. Format 6 writes a link, 11 inserts
		/// the value as RTF, and any other number throws with the format's name.
		/// </summary>
		protected internal void WriteFieldRTF(int DataIndex, int FieldIndex, ref EkFieldFormat fmt, ref string soutrtf) {
			string s;
            // Lang becomes the language number written after \lang, tagging the field text with
            // the report language.
            string fln = Convert.ToString(Lang);

			if (fmt.FmtNumber==5) {
				WriteGraphicRTF(DataIndex, FieldIndex, ref fmt, ref soutrtf);
			}
			else {
				switch (fmt.FmtNumber) {
					case 0:
					case 1:
					case 2:
					case 3:
					case 4:
					case 7:
					case 8:
					case 9: 
					case 10: {
						wr("\\lang" + fln + @" " + txt2rtf(GetFieldString(DataIndex, FieldIndex, fmt))+soutrtf);
						break;
					}
					case 6: {
						// A null field value is passed to WriteLink as an empty string instead of
						// being skipped.
						if (ReportData[DataIndex].GetItemByIndex(FieldIndex) != null)
							WriteLink(ReportData[DataIndex].GetItemByIndex(FieldIndex).ToString(), ref soutrtf);
						else
							WriteLink("", ref soutrtf);
						break;
					}
					case 11: {
						s = Convert.ToString(ReportData[DataIndex].GetItemByIndex(FieldIndex));
						try {
							// eoKeepFrtfPar chooses between InsertRtfMemo and InsertRtfMemoPar.
							// Both receive this report, Outf and the RTF text in s, and soutrtf is
							// written after them.
							if (eoKeepFrtfPar)
								EkRtfStream.EkRtfStream.InsertRtfMemo(this, Outf, ref s);
							else
								EkRtfStream.EkRtfStream.InsertRtfMemoPar(this, Outf, ref s);

							wr(soutrtf);
						}
						finally {
						}
						break;
					}

					default: {
						throw new Exception("Unknown format function " + FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].Name);
					}

				}
			}
			
		}


		/// <summary>
		/// s holds an image file path. If Image.FromFile fails, escaped error text naming the path,
		/// followed by soutrtf, is written instead. That text is also left in s for the caller.
		/// </summary>
		protected internal void WriteGraphicVarRTF(ref string s, ref EkFieldFormat fmt, ref string soutrtf) {
			Image img=null;
			
			try {
				img = Image.FromFile(s);
			}
			catch {
				s = txt2rtf("#Can''t load file "+s) + soutrtf;
				wr(s);
				if (img != null)
					img.Dispose();
				return;
			}

			// Uses the same WMF/EMF choice as WriteGraphicRTF. The image is disposed before
			// soutrtf is written.
			if (this.eoGraphicsWmfCompatible) {
				WritePictureWMF(img, ref fmt);
			}
			else {
				WritePictureEMF(img, ref fmt);
			}

			img.Dispose();

			wr(soutrtf);
		}


		/// <summary>
		/// Writes a string value from a variable or constant according to fmt. Float formats
		/// (IsFloat) are checked first and go through MakeFloatString. The other numbers pick plain
		/// text (0), a picture file (5), a link (6), a date (9), a boolean (10) or inserted RTF
		/// (11); any other number throws.
		/// </summary>
		protected internal void WriteVarRTF(ref string s, ref EkFieldFormat fmt, ref string soutrtf) {
			string dtfmt, quot;
            string fln = Convert.ToString(Lang);

			if (FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].IsFloat)
			{
				MakeFloatString( ref s, fmt);

				wr("\\lang" + fln + @" " + txt2rtf(s)+soutrtf);
			}
			else 
			{
				switch (fmt.FmtNumber)
				{
					case 0:
						{
							wr("\\lang" + fln + @" " + txt2rtf(s) + soutrtf);
							break;
						}
					case 5: {
						WriteGraphicVarRTF(ref s, ref fmt, ref soutrtf);
						break;
					}
					case 6:
						{
							WriteLink(s, ref soutrtf);
							break;
						}
					case 9:
						{
							// The date format comes from the command-stream string NDtStr. A
							// quoted value loses its first and last characters, so 'dd.MM.yyyy'
							// with its quotes becomes dd.MM.yyyy. An unquoted value names a report
							// variable that holds the format.
							quot = CmGetString(fmt.NDtStr).Trim();
							if (quot.Length > 0)
							{
								if (IsQuoted(quot))
								{
									dtfmt = EkRtfBase.EkRtfBase.Copy(quot,2,quot.Length -2);
								}
								else
								{
									dtfmt = VarByName(quot).AsString;
								}
							}
							else
								dtfmt="";
								// This conversion runs after every branch above. An empty format
								// makes DateTime.ToString use its general format.
								// Convert.ToDateTime parses s with the current culture and throws
								// when s is not a date.
								s = Convert.ToDateTime(s).ToString(dtfmt);

							wr("\\lang" + fln + @" " + txt2rtf(s)+soutrtf);

							break;
						}
					case 10:
						{
							// A value counts as true when it equals TrueValue exactly or reads
							// TRUE in any letter case. Anything else, including an empty string,
							// writes FalseValue.
							if ((s == TrueValue) || (s.ToUpper() == "TRUE"))
							{
								wr("\\lang" + fln + @" " + txt2rtf(TrueValue)+soutrtf);
							}
							else
							{
								wr("\\lang" + fln + @" " + txt2rtf(FalseValue)+soutrtf);
							}
							break;
						}
					case 11:
						{
							if (eoKeepFrtfPar) {
								EkRtfStream.EkRtfStream.InsertRtfMemo(this, Outf, ref s);
							}
							else {
								EkRtfStream.EkRtfStream.InsertRtfMemoPar(this, Outf, ref s);
							}
							wr(soutrtf);
							break;
						}
					default:
						{
							throw new Exception("Unknown format function " + FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].Name);
						}
				}

			}

		}

		/// <summary>
		/// Writes an inline constant read from the command stream; i is the constant's item id. Ids
		/// 2 (number), 3 (string), 4 (boolean) and 5 (date) are formatted by WriteVarRTF. Any other
		/// id consumes the field record but writes nothing.
		/// </summary>
		protected internal void OutConst(int i) {
			EkRowContent R;
			
			R = new EkRowContent();

			CmReadField(ref R);

			var s =  R.Field;
			switch (i)
			{
				case 2:
					{
						// A number constant is passed through a local EkReportVariable typed as a
						// number and read back. The text that reaches WriteVarRTF is therefore the
						// variable's own rendering.
						EkReportVariable var = new EkReportVariable(this);
						var.Local = true;
						var.AsString = s;
						var.DataType = EkDataType.ekdtNumber;
						s = var.AsString;

						var = null;
						WriteVarRTF(ref s, ref R.fmt, ref R.sout);
						break;
					}
				case 3:
					{
						WriteVarRTF(ref s, ref R.fmt, ref R.sout);
						break;
					}
				case 4:
					{
						// A boolean constant with the plain format 0 is switched to format 10. It
						// then prints as TrueValue or FalseValue instead of its raw text.
						if (R.fmt.FmtNumber == 0)
						{
							R.fmt.FmtNumber = 10;
						}
						WriteVarRTF(ref s, ref R.fmt, ref R.sout);
						break;
					}
				case 5:
					{
						// A date constant is first turned into text by DateConstToStr, and
						// WriteVarRTF formats that text.
						var sr = this.DateConstToStr(s);
                        WriteVarRTF(ref sr, ref R.fmt, ref R.sout);
						break;
					}
			}

		}

		/// <summary>
		/// Writes one resolved field. For an rcsimple field, eoClearMissedFields writes only
		/// R.sout, otherwise R.stestf. A dataset field is found through its alias. At Eof it writes
		/// a space plus R.sout, otherwise the value goes through WriteFieldRTF.
		/// </summary>
		protected internal void OutField(ref EkRowContent R) {
			if (R.DefinedType==EkRcTypes.rcsimple) {
				if (this.eoClearMissedFields) {
					wr(R.sout);
					return;
				}
				wr(R.stestf);
			}
			else {
				var tn = CtoN(R.Dalias);

				if (ReportData[tn].Eof()) {
					wr(" "+R.sout);
					return;
				}

				
				WriteFieldRTF(tn, R.NField, ref R.fmt, ref R.sout);

			}
		}
		/// <summary>
		/// Reads a field record and resolves it with DefineFieldNumber the first time it is seen.
		/// The result is stored with CmUpdateField, so later reads of the same record arrive
		/// already defined. CmStream is rewound to CmPos first so the update is written at that
		/// position.
		/// </summary>
		protected internal void OutAnyField() {
			var R = new EkRowContent();

			CmReadField(ref R);

			if (!(R.Defined)) {
				DefineFieldNumber(ref R);
				R.Defined = true;
				CmStream.Position = CmPos;
				CmUpdateField(R.NField, R.DefinedType, R.Defined);
			}
			OutField(ref R);

		}
		/// <summary>
		/// Reformats a numeric string in place. Empty or blank input, and input that fails to
		/// parse, is left unchanged.
		/// </summary>
		protected internal void MakeFloatString(ref string s, EkFieldFormat fmt) {
			double d;
            bool isDbl;
			int pos;

			if (s.Trim().Length>0) {

				// The first '.' is replaced by the first character of DecimalSeparator so
				// dot-written values parse. Pos is 1-based and returns 0 when nothing is found,
				// hence pos-1 as the index.
				if (DecimalSeparator!=".") {
					pos = EkRtfBase.EkRtfBase.Pos(".", s);
					if (pos>0) {
						EkRtfBase.EkRtfBase.StrReplace(ref s, pos-1, DecimalSeparator[0]);
					}
				}

                isDbl = false;

                try{
                    // The current culture's number format is cloned before AdjustFormatProvider
                    // changes it, so the thread's own culture is left as it was.
                    System.Globalization.NumberFormatInfo nf = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.Clone() as System.Globalization.NumberFormatInfo;
                    AdjustFormatProvider(nf, false);
                    d = Convert.ToDouble(s, nf);
                    isDbl = true;
                }catch{
                    isDbl = false;
                    d=0;
                }

				if(isDbl) {
					
					// FloatToStrF uses the format's FloatFormat and the field's Precision and
					// Decimals. A zero result becomes empty when eoNumericFormatClearZero is set.
					s = FloatToStrF(d, FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].FloatFormat, fmt.Precision, fmt.Decimals).Trim();
					if (EkRtfBase.EkRtfBase.ZeroOut(s) && eoNumericFormatClearZero) {
						s = "";
					}
                    else
                    {

                        // Formats 7 and 8 rewrite the decimal part. Without a separator,
                        // DecimalRTerminator is appended. Otherwise the separator becomes
                        // DecimalRSeparator, and an all-zero tail is dropped with the terminator
                        // put in the separator's place. Example with separator ',': "12,00" has
                        // pos 3 and tail "00" = 0, so Copy keeps three characters and the third
                        // becomes the terminator.
                        if ((fmt.FmtNumber == 7) || (fmt.FmtNumber==8)) {
							pos = EkRtfBase.EkRtfBase.Pos(DecimalSeparator, s);
							if (pos == 0) {
								s = s + DecimalRTerminator;
							}
							else {
								EkRtfBase.EkRtfBase.StrReplace(ref s, pos - 1, DecimalRSeparator);
								// The pos < s.Length test skips the tail check when the separator
								// is the last character. A tail that is not digits makes
								// Convert.ToInt32 throw.
								if ((pos < s.Length) && (Convert.ToInt32(EkRtfBase.EkRtfBase.Copy(s, pos + 1, s.Length - pos)) == 0)) {
									s = EkRtfBase.EkRtfBase.Copy(s, 1, pos);
									EkRtfBase.EkRtfBase.StrReplace(ref s, pos - 1, DecimalRTerminator);
								}
							}
                        }
                    }
                }

			}
		}


		/// <summary>
		/// Returns the display text of a data-field value for WriteFieldRTF. Null gives an empty
		/// string and bool gives TrueValue or FalseValue. DateTime is formatted directly. Any other
		/// value is converted with ToString, trimmed of trailing spaces and then formatted by
		/// fmt.FmtNumber.
		/// </summary>
		protected internal string GetFieldString(int DataIndex, int FieldIndex, EkFieldFormat fmt){
            var output = ReportData[DataIndex].GetItemByIndex(FieldIndex);

            if (output==null)
                return "";

            if (output is bool)
            {
                return ((bool)output) ? TrueValue : FalseValue;
            }
            else if (output is DateTime)
            {
                string s,quot;


                // Without format 9, the default DateTime text is cut before its first space when
                // that space lies past position 8, dropping the time part. A shorter text stays
                // whole.
                if (fmt.FmtNumber != 9)
                {
                    s = output.ToString();

                    var pos = EkRtfBase.EkRtfBase.Pos(" ", s);

                    if (pos>8)
                        s = EkRtfBase.EkRtfBase.Copy(s, 1, pos - 1);
                    
                }
                else
                {
                    // Uses the same format lookup as WriteVarRTF: quoted text minus its outer
                    // characters, or the value of the named variable. A blank string gives the
                    // general format.
                    quot = this.CmGetString(fmt.NDtStr);
                    if (quot.Trim().Length>0)
                    {
                        if (IsQuoted(quot))
                        {
                            s = EkRtfBase.EkRtfBase.Copy(quot,2,quot.Length -2);
                        }            
                        else
                        {
                          s = VarByName(quot).AsString;
                        }
                    }
                    else
                        s = "";
                    s = ((DateTime)output).ToString(s);
                }

                return (s);

            }else{
                string quot, dtfmt;
                var s = output.ToString().TrimEnd(' ');
				// Float formats are handled first. Among the rest, only 0 (unchanged), 9 (parsed
				// as a date, then formatted) and 10 (boolean text) are accepted; any other number
				// throws.
				if (FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].IsFloat)
				{
					MakeFloatString(ref s, fmt);
				}
				else
				{
					switch (fmt.FmtNumber) 
					{
						case 0:
							{
								break;
							}
						case 9:
							{
								quot = this.CmGetString(fmt.NDtStr);
								if (quot.Trim().Length>0)
								{
									if (IsQuoted(quot))
									{
										dtfmt = EkRtfBase.EkRtfBase.Copy(quot, 2, quot.Length - 2);
									}
									else
									{
										dtfmt = VarByName(quot).AsString;
									}
								}
								else
									dtfmt="";

								s = Convert.ToDateTime(s).ToString(dtfmt);
								break;
							}
						case 10:
							{
								if ((s == TrueValue) || (s.ToUpper() == "TRUE"))
								{
									s = TrueValue;
								}
								else
								{
									s = FalseValue;
								}
								break;
							}
						default:
							{
								throw new Exception("Unknown format function " + FEkFormats.EkBaseFormatsArr[fmt.FmtNumber].Name);
							}
					}
				}
				

				return s;
			}
        }

		/// <summary>
		/// Writes a report variable by name. A name missing from VarList is handled like a missing
		/// simple field: R.sout alone when eoClearMissedFields is set, otherwise R.stestf. A known
		/// variable's string value goes through WriteVarRTF.
		/// </summary>
		protected internal void OutVar() {
			EkRowContent R;
			string varvalue;

			
			R = new EkRowContent();
			
			CmReadField(ref R);

            if (VarList[R.Field] == null)
            {
                if (this.eoClearMissedFields)
                {
                    wr(R.sout);
                    return;
                }
                wr(R.stestf);
                return;
            }
			varvalue = VarByName(R.Field).AsString;

            WriteVarRTF(ref varvalue, ref R.fmt, ref R.sout);
		}

        /// <summary>
        /// Reads and discards the commands of an IIF branch that was not taken until the matching
        /// end command (endnumber with the same IIF id). It still pushes and pops placeholders so
        /// the argument stack depth stays consistent. Only built-in functions (udfnumber &lt; 0) are
        /// initialised. User functions are not run.
        /// </summary>
        protected internal void SkipIifPart(int endnumber, int iifcommandnumber, ref object[] ArgStack, ref int ArgStackPos, ref int ArgStackCount, ref object[] ArgStackNested, ref UInt16 MyCount, ref object[] MyCreated, ref EkRowContent RCont, ref EkRowContent RContExpr)
        {
            int nextid;
            int udfnumber=0, argcnt=0, argnumber, iifnumber=0, mainudfnumber;
            do
            {
                // Each item header sets CmLastId. The item body is then consumed by the case that
                // handles it, or skipped over by CmSkip bytes.
                CmReadItemInfo();
                nextid = this.CmLastId;
                switch (nextid)
                {
                    // Data fields are read but not resolved. A null placeholder keeps the stack as
                    // deep as it would be if the branch ran.
                    case -2:
                    case -1:
                        {
                            
                            CmReadField(ref RCont);
                            ArgStackPos = ArgStackPos + 1;
                            if (ArgStackCount < (ArgStackPos + 1))
                            {
                                ArgStackCount = ArgStackCount + 1;
                                Array.Resize(ref ArgStack, ArgStackCount);
                            }

                            ArgStack[ArgStackPos] = null;

                            break;
                        }
                    case 0:
                        {
                            CmReadField(ref RCont);
                            ArgStackPos = ArgStackPos + 1;
                            if (ArgStackCount < (ArgStackPos + 1))
                            {
                                ArgStackCount = ArgStackCount + 1;
                                Array.Resize(ref ArgStack, ArgStackCount);
                            }
                            ArgStack[ArgStackPos] = RCont.Field;
                            break;
                        }
					// Skipped constants still get a local variable registered in MyCreated, so the
					// caller's MyCount stays in step with that array.
					case 2: 
					case 3:
					case 4:
					case 5:
						{
							CmReadField(ref RCont);
							ArgStackPos++;

							if (ArgStackCount < (ArgStackPos+1))
							{
								ArgStackCount++;
								Array.Resize(ref ArgStack, ArgStackCount);
							}
							ArgStack[ArgStackPos] = new EkReportVariable(this);
							((EkReportVariable)ArgStack[ArgStackPos]).Local = true;
							MyCount++;
							Array.Resize(ref MyCreated, MyCount);
							MyCreated[MyCount - 1] = ArgStack[ArgStackPos];
							break;
						}
                    // The argcnt top entries are popped as in OutUDF, and a null result takes
                    // their place. User functions, with numbers of zero and up, are neither
                    // initialised nor executed.
                    case ItemExecuteUdf:
                        {
                            CmReadExecuteUDFItem(out udfnumber, out argcnt, out iifnumber, out argnumber, out mainudfnumber);


                            Array.Resize(ref ArgStackNested, argcnt);

                            for (int i = argcnt - 1; i >= 0; i--)
                            {
                                ArgStackNested[i] = ArgStack[ArgStackPos - argcnt + i + 1];
                            }

                            if (udfnumber < 0)
                            {
                                this.InitFunctions(udfnumber, ArgStackNested, argcnt, ref RContExpr.Field);
                            }

                            ArgStackNested = null;
                            ArgStackPos = ArgStackPos - argcnt;
                            ArgStackPos = ArgStackPos + 1;
                            if (ArgStackCount < (ArgStackPos + 1))
                            {
                                ArgStackCount = ArgStackCount + 1;
                                Array.Resize(ref ArgStack, ArgStackCount);
                            }
                            ArgStack[ArgStackPos] = null;
                            break;
                        }
					// An unknown item is skipped by advancing CmStream by CmSkip bytes.
					default:
						{
							CmStream.Position += CmSkip;
							break;
						}
                    
                    
                }




            } while (!((udfnumber == endnumber) && (iifnumber == iifcommandnumber)));
        }

		/// <summary>
		/// Evaluates one compiled expression. Items arrive in postfix order: operands are pushed on
		/// ArgStack, and each execute item pops its argcnt arguments, runs the function and pushes
		/// the result. The loop ends at the end-expression item. The last function's result type
		/// then decides what is written, and ManageResult may be set from that result.
		/// </summary>
		protected internal void OutUDF() {
			bool indocument;
			bool ManageResultTmp = false;
			EkRowContent R;
			EkRowContent RDataCol;
			object[] ArgStack = new object[0];
			// i counts the objects stored in MyCreated. It is passed by reference to SkipIifPart
			// so that constants in skipped branches are counted too.
			UInt16 i;
			UInt16 scannum;
			object[] MyCreated = new object[0];
			object[] ArgStackNested = new object[0];
			object ReturnVar;
			int ArgStackPos, ArgStackCount, udfnumber = 0, argcnt, argnumber, iifnumber, mainudfnumber;
			string s;
			// iifstack holds the ids of IIF expressions whose condition was true. Entries are
			// never removed, so each test searches all of them.
			int[] iifstack = new int[0];

			// ArgStackPos of -1 means the stack is empty. ArgStackCount is the allocated length,
			// grown one slot at a time.
			int iifstackpos = -1;
			ArgStackPos = -1;
			ArgStackCount = 0;
			Array.Resize(ref ArgStack, 0);
			Array.Resize(ref ArgStackNested, 0);
			i = 0;
			Array.Resize(ref MyCreated, 0);
			Array.Resize(ref iifstack, 0);
			ReturnVar = null;

			indocument = false;
			scannum = 0;

            R = new EkRowContent();
            RDataCol = new EkRowContent();
            
			

			// The begin item fills in the expression text in R.Field, whether the result goes into
			// the document, whether it sets ManageResult, and the scan number.
			CmReadExprBeginItem(ref R, ref indocument, ref ManageResultTmp, ref scannum);

            // Makes the scan this expression belongs to the current one.
            Scs.SetCurrentScan(scannum);

            try
            {
                do
                {

                    CmReadItemInfo();

                    var nextid = CmLastId;


                    switch (nextid)
                    {

                        #region constid

                        // A dataset field operand is resolved and cached on first use, as in
                        // OutAnyField. It is then pushed as an EkDataField bound to the dataset
                        // and column, not as a value. A field that is not a dataset field throws.
                        case -2:
                        case -1:
                            {
                                CmReadField(ref RDataCol);
                                if (!(RDataCol.Defined))
                                {
                                    DefineFieldNumber(ref RDataCol);
                                    RDataCol.Defined = true;
                                    CmStream.Position = CmPos;
                                    CmUpdateField(RDataCol.NField, RDataCol.DefinedType, RDataCol.Defined);
                                }
                                if (RDataCol.DefinedType == EkRcTypes.rcdata)
                                {
                                    ArgStackPos = ArgStackPos + 1;
                                    if (ArgStackCount < (ArgStackPos + 1))
                                    {
                                        ArgStackCount = ArgStackCount + 1;
                                        Array.Resize(ref ArgStack, ArgStackCount);
                                    }
                                    ArgStack[ArgStackPos] = new EkDataField();
                                    ((EkDataField)ArgStack[ArgStackPos]).Source = ReportData[CtoN(RDataCol.Dalias)];
                                    ((EkDataField)ArgStack[ArgStackPos]).ColumnIndex = RDataCol.NField;

                                    i = (UInt16)(i + 1);
                                    Array.Resize(ref MyCreated, i);
                                    MyCreated[i - 1] = ArgStack[ArgStackPos];
                                }
                                else
                                {
                                    throw new Exception("Illegal function use: " + R.Field + " - dataset field " + RDataCol.Field + " not found");
                                }

                                break;
                            }

                        #endregion constid

                        #region simple

                        // Item 0 pushes the raw field text as a plain string.
                        case 0:
                            {
                                CmReadField(ref RDataCol);
                                ArgStackPos = ArgStackPos + 1;
                                if (ArgStackCount < (ArgStackPos + 1))
                                {
                                    ArgStackCount = ArgStackCount + 1;
                                    Array.Resize(ref ArgStack, ArgStackCount);
                                }
                                ArgStack[ArgStackPos] = RDataCol.Field;
                                break;
                            }

                        #endregion simple

                        #region constant

                        // Constants become local EkReportVariable objects typed by item id: 2
                        // number, 3 string, 4 boolean, and 5 date parsed with VarStrToDate.
                        case 2:
                        case 3:
                        case 4:
                        case 5:
                            {
                                CmReadField(ref RDataCol);
                                ArgStackPos = ArgStackPos + 1;
                                if (ArgStackCount < (ArgStackPos + 1))
                                {
                                    ArgStackCount = ArgStackCount + 1;
                                    Array.Resize(ref ArgStack, ArgStackCount);
                                }
                                ArgStack[ArgStackPos] = new EkReportVariable(this);
                                ((EkReportVariable)ArgStack[ArgStackPos]).Local = true;

                                if (nextid == 5)
                                {
                                    ((EkReportVariable)ArgStack[ArgStackPos]).AsDate = EkRtfBase.EkRtfBase.VarStrToDate(RDataCol.Field);
                                }
                                else
                                {
                                    ((EkReportVariable)ArgStack[ArgStackPos]).AsString = RDataCol.Field;
                                }

                                switch (nextid)
                                {
                                    case 2:
                                        {
                                            ((EkReportVariable)ArgStack[ArgStackPos]).DataType = EkDataType.ekdtNumber;
                                            break;
                                        }
                                    case 3:
                                        {
                                            ((EkReportVariable)ArgStack[ArgStackPos]).DataType = EkDataType.ekdtString;
                                            break;
                                        }
                                    case 4:
                                        {
                                            ((EkReportVariable)ArgStack[ArgStackPos]).DataType = EkDataType.ekdtBoolean;
                                            break;
                                        }
                                    case 5:
                                        {
                                            ((EkReportVariable)ArgStack[ArgStackPos]).DataType = EkDataType.ekdtDateTime;
                                            break;
                                        }
                                }


                                i = (UInt16)(i + 1);
                                Array.Resize(ref MyCreated, i);
                                MyCreated[i - 1] = ArgStack[ArgStackPos];
                                break;
                            }

                        #endregion constant

                        #region endexec

                        case ItemEndExpression:
                            {
                                CmReadExprEndItem();
                                break;
                            }

                        #endregion endexec

                        #region execute

                        // Pops the top argcnt entries in order. Example: with ArgStackPos 4 and
                        // argcnt 2, entries 3 and 4 become ArgStackNested[0] and [1]. ArgStackPos
                        // then drops to 2 and rises to 3, where the result is stored.
                        case ItemExecuteUdf:
                            {
                                CmReadExecuteUDFItem(out udfnumber, out argcnt, out iifnumber, out argnumber, out mainudfnumber);

                                Array.Resize(ref ArgStackNested, argcnt);

                                for (int j = argcnt - 1; j >= 0; j--)
                                {
                                    ArgStackNested[j] = ArgStack[ArgStackPos - argcnt + j + 1];
                                }

                                ReturnVar = null;

                                // The result container follows the function's declared type:
                                // nothing for udfrNil, a local variable, null for an image (left
                                // for ExecUDF to set through ref ReturnVar), or a new
                                // MemoryStream. An unsupported type throws with the function name.
                                switch (this.GetUDFResultType(udfnumber))
                                {
                                    case EkUDFResultType.udfrNil:
                                        {
                                            break;
                                        }
                                    case EkUDFResultType.udfrEkReportVariable:
                                        {
                                            ReturnVar = new EkReportVariable(this);
                                            ((EkReportVariable)ReturnVar).Local = true;
                                            i = (UInt16)(i + 1);
                                            Array.Resize(ref MyCreated, i);
                                            MyCreated[i - 1] = ReturnVar;

                                            break;
                                        }
                                    case EkUDFResultType.udfrImage:
											{
												ReturnVar = null;


												break;
											}
										case EkUDFResultType.udfrMemoryStream:
											{
                                                ReturnVar = new MemoryStream();
                                                i = (UInt16)(i + 1);
                                                Array.Resize(ref MyCreated, i);
                                                MyCreated[i - 1] = ReturnVar;
												break;
											}
                                    default:
                                        {
                                            throw new Exception("Result type defined in function" + UDFList.Functions[udfnumber].FunctionName + " is not supported");
                                        }
                                }
                                
                                ExecUDF(udfnumber, ArgStackNested, argcnt, ref ReturnVar, ref R.Field);

                                ArgStackNested = null;
                                ArgStackPos = ArgStackPos - argcnt;
                                ArgStackPos = ArgStackPos + 1;
                                if (ArgStackCount < (ArgStackPos + 1))
                                {
                                    ArgStackCount = ArgStackCount + 1;
                                    Array.Resize(ref ArgStack, ArgStackCount);

                                }

                                // Functions -67 and -68 store no result, so the slot keeps
                                // whatever it already held.
                                if ((udfnumber != -67) && (udfnumber != -68))
                                {
                                    ArgStack[ArgStackPos] = ReturnVar;
                                }

                                // Function -66 tests an IIF condition and must return an
                                // EkReportVariable. A true result records the IIF id. A false
                                // result skips the items up to the -67 item with the same id.
                                if (udfnumber == -66)
                                {
                                    if (((EkReportVariable)ReturnVar).AsBoolean)
                                    {
                                        iifstackpos++;
                                        Array.Resize(ref iifstack, iifstackpos + 1);
                                        iifstack[iifstackpos] = iifnumber;
                                    }
                                    else
                                    {
                                        SkipIifPart(-67, iifnumber, ref ArgStack, ref ArgStackPos, ref ArgStackCount, ref ArgStackNested, ref i, ref MyCreated, ref RDataCol, ref R);
                                    }

                                }

                                bool satisfy = false;

                                if (iifstackpos > -1)
                                {
                                    if (Array.IndexOf(iifstack, iifnumber) > -1) satisfy = true;
                                }

                                // When a -67 item arrives for an IIF whose condition held, the
                                // items up to the matching -68 are skipped. Only one of the two
                                // parts is evaluated.
                                if ((udfnumber == -67) && (satisfy))
                                {
                                    SkipIifPart(-68, iifnumber, ref ArgStack, ref ArgStackPos, ref ArgStackCount, ref ArgStackNested, ref i, ref MyCreated, ref RDataCol, ref R);
                                }

                                break;

                            }

                        #endregion execute

                        // Any other item id throws.
                        default:
                            {
                                if (CmLastId != ItemEndExpression)
                                {
                                    throw new Exception("Undefined argument in UDF");
                                }
                                break;
                            }
                    }
                } while (CmLastId != ItemEndExpression);


                // indocument marks an expression whose result is written to the document. Otherwise
                // only side effects and ManageResult apply.
                if (indocument)
                {
                    // udfnumber is the last function executed in the loop, and its result type
                    // decides the kind of output.
                    switch (GetUDFResultType(udfnumber))
                    {

                        case EkUDFResultType.udfrNil:
                            {
                                wr(R.sout);
                                break;
                            }
                        case EkUDFResultType.udfrEkReportVariable:
                            {
                                s = ((EkReportVariable)ReturnVar).AsString;
                                WriteVarRTF(ref s, ref R.fmt, ref R.sout);
                                break;
                            }
						case EkUDFResultType.udfrImage:
							{
                                // An image result that is null or not an Image writes only R.sout.
                                if ((ReturnVar != null) && (ReturnVar is Image))
                                {
                                    if (eoGraphicsWmfCompatible)
                                    {
                                        WritePictureWMF((Image)ReturnVar, ref R.fmt);
                                    }
                                    else
                                    {
                                        WritePictureEMF((Image)ReturnVar, ref R.fmt);
                                    }
                                }
                                wr(R.sout);
								break;
							}
						case EkUDFResultType.udfrMemoryStream:
							{
                                ((MemoryStream)ReturnVar).Seek(0, SeekOrigin.Begin);
                                // The stream is rewound so CopyStream starts at its first byte. An
                                // empty stream copies nothing.
                                if (((MemoryStream)ReturnVar).Length > 0)
                                {
                                    EkRtfBase.EkRtfBase.CopyStream((MemoryStream)ReturnVar, Outf, 0);
                                }
                                wr(R.sout);

								break;
							}

                    }

                }
                if (ManageResultTmp)
                {
                    // ManageResult takes the boolean of the last result, which must then be an
                    // EkReportVariable.
                    ManageResult = ((EkReportVariable)ReturnVar).AsBoolean;
                }


            }finally
            {
                // Only the references held in MyCreated and the local arrays are cleared.
                for (int j = 0; j <= (i - 1); j++)
                {
                    MyCreated[j] = null;
                }
                ArgStack = null;
                ArgStackNested = null;
                MyCreated = null;
                iifstack = null;

            }
		}


		/// <summary>
		/// Returns, in order, the '{' and '}' characters of st that are not directly after a
		/// backslash. Example: a{b\}c} gives {}, because the escaped brace is dropped. An empty
		/// string gives an empty result.
		/// </summary>
		protected internal string CountStringBalanceEmp(string st) {
			int slen;
			char newchr, oldchr;
			string _sout = "";

			oldchr = ' ';

			slen = st.Length;
			for (int i = 1; i <= slen; i++) {
				newchr = st[i - 1];
				if ((newchr == '{') && (oldchr != '\\')) {
					_sout = _sout + '{';
				}
				if ((newchr == '}') && (oldchr != '\\')) {
					_sout = _sout + '}';
				}
				oldchr = newchr;
			}
			return _sout;
		}

		/// <summary>
		/// Runs the same scan over ln bytes of pnt starting at index, each byte mapped to a
		/// character with chr. An ln of 0 gives an empty string.
		/// </summary>
		protected internal string CountBlockBalanceEmp(Byte[] pnt, int index, int ln) {
			char oldchr;

			string _sout = "";
			oldchr = ' ';

			for (int i = 1; i <= ln; i++) {
				char newchr = chr(pnt[index + i - 1]);
				if ((newchr == '{') && (oldchr != '\\')) {
					_sout = _sout + '{';
				}
				if ((newchr == '}') && (oldchr != '\\')) {
					_sout = _sout + '}';
				}
				oldchr = newchr;
			}

			return _sout;
		}
    }
}
