using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using EkFunc;
using EkRtfCons;
using Xunit;

namespace EkRtf.Tests
{
	/// <summary>
	/// Pictures (format 5) from a byte[] column, a variable holding a file path and a function
	/// returning an Image, written as EMF or, with eoGraphicsWmfCompatible, as WMF.
	/// </summary>
	public class PictureTests : IDisposable
	{
		string FPath;

		public void Dispose()
		{
			if (FPath != null)
				File.Delete(FPath);
		}

		const string PictRx = @"\{\\pict\\(emfblip|wmetafile8)\\picw(\d+)\\pich(\d+)\\picwgoal(\d+)\\pichgoal(\d+)((?:\\[a-z]+\d*)*) ([0-9A-F]+)\}";

		// 3x2 pixels: red, lime, white over white, white, blue.
		static Bitmap Picture(float dpiX, float dpiY)
		{
			Bitmap b = new Bitmap(3, 2, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(b))
				g.Clear(Color.White);
			b.SetPixel(0, 0, Color.Red);
			b.SetPixel(1, 0, Color.Lime);
			b.SetPixel(2, 1, Color.Blue);
			b.SetResolution(dpiX, dpiY);
			return b;
		}

		static byte[] Encoded(ImageFormat f)
		{
			MemoryStream ms = new MemoryStream();
			Picture(96, 96).Save(ms, f);
			return ms.ToArray();
		}

		static DataTable Pictures()
		{
			DataTable t = new DataTable("P");
			t.Columns.Add("Pic", typeof(byte[]));
			t.Rows.Add(Encoded(ImageFormat.Png));
			return t;
		}

		EkRtfReport.EkRtf Report(string body, string source)
		{
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc(body));
			if (source == "column")
				r.ReportData.Add("A", Pictures());
			else if (source == "path")
			{
				if (FPath == null)
				{
					FPath = Path.Combine(Path.GetTempPath(), "ekrtf-pict-" + Guid.NewGuid().ToString("N") + ".bmp");
					File.WriteAllBytes(FPath, Encoded(ImageFormat.Bmp));
				}
				r.CreateVar("Pic", FPath);
			}
			else
			{
				EkUDF f = new EkUDF();
				f.FunctionName = "Logo";
				f.ArgMinCount = 0;
				f.ArgMaxCount = 0;
				f.ResultType = EkUDFResultType.udfrImage;
				f.OnCalculate += (sender, e) => e.UDFResult = Picture(300, 150);
				EkUDFList l = new EkUDFList();
				l.Functions.Add(f);
				r.UDFList = l;
			}
			return r;
		}

		// The sizes and border keywords of a \pict group: "picw pich picwgoal pichgoal border".
		static string Prefix(Match m)
		{
			return m.Groups[2].Value + " " + m.Groups[3].Value + " " + m.Groups[4].Value + " " + m.Groups[5].Value + " " + m.Groups[6].Value;
		}

		static Color DibPixel(byte[] b, int dib, int x, int y)
		{
			int w = BitConverter.ToInt32(b, dib + 4), h = BitConverter.ToInt32(b, dib + 8);
			Assert.Equal(24, BitConverter.ToInt16(b, dib + 14));
			int p = dib + 40 + (h - 1 - y) * ((w * 3 + 3) & ~3) + x * 3;
			return Color.FromArgb(b[p + 2], b[p + 1], b[p]);
		}

		// The offset of the DIB the metafile draws: EMR_STRETCHDIBITS in an EMF (after
		// EMR_HEADER, before EMR_EOF), META_STRETCHDIB in a WMF (after its 18-byte header).
		static int DibOffset(byte[] b, bool wmf)
		{
			int p = wmf ? 18 : 0, dib = -1;
			if (wmf)
				Assert.Equal(new byte[] { 1, 0, 9, 0, 0, 3 }, new ArraySegment<byte>(b, 0, 6));
			else
				Assert.Equal(0x464D4520, BitConverter.ToInt32(b, 40));
			while (p < b.Length)
			{
				int size = wmf ? BitConverter.ToInt32(b, p) * 2 : BitConverter.ToInt32(b, p + 4);
				int type = wmf ? BitConverter.ToUInt16(b, p + 4) : BitConverter.ToInt32(b, p);
				if (type == (wmf ? 0x0F43 : 81))
					dib = wmf ? p + 28 : p + BitConverter.ToInt32(b, p + 48);
				p += size;
				if (p == b.Length)
					Assert.Equal(wmf ? 0 : 14, type);
			}
			return dib;
		}

		/// <summary>
		/// Each of the three sources writes a \pict group of its own kind whose size follows
		/// the image's pixels and resolution and whose metafile draws the image's pixels.
		/// </summary>
		[Theory]
		[InlineData("column", "\\\\IMAGE(A.Pic)\\\\", "79 53 45 30")]
		[InlineData("path", "\\\\IMAGE(Pic)\\\\", "79 53 45 30")]
		[InlineData("udf", "\\\\IMAGE(Logo())\\\\", "25 34 14 19")]
		public void WritesPictureFromEachSource(string source, string field, string size)
		{
			foreach (bool wmf in new bool[] { false, true })
			{
				EkRtfReport.EkRtf r = Report("x " + field + " y\\par\r\n", source);
				r.eoGraphicsWmfCompatible = wmf;
				string s = Rtf.Run(r);
				Match m = Regex.Match(s, PictRx);
				Assert.True(m.Success, s);
				Assert.Equal(wmf ? "wmetafile8" : "emfblip", m.Groups[1].Value);
				Assert.Equal(size + " ", Prefix(m));
				Assert.Contains("x " + m.Value + " y\\par", s);
				byte[] b = new byte[m.Groups[7].Value.Length / 2];
				for (int i = 0; i < b.Length; i++)
					b[i] = Convert.ToByte(m.Groups[7].Value.Substring(i * 2, 2), 16);
				int dib = DibOffset(b, wmf);
				Assert.True(dib > 0);
				Assert.Equal(Color.Red.ToArgb(), DibPixel(b, dib, 0, 0).ToArgb());
				Assert.Equal(Color.Lime.ToArgb(), DibPixel(b, dib, 1, 0).ToArgb());
				Assert.Equal(Color.White.ToArgb(), DibPixel(b, dib, 0, 1).ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), DibPixel(b, dib, 2, 1).ToArgb());
				Rtf.Balanced(s);
			}
		}

		/// <summary>
		/// OnImageFormat gets the field's image format index, scales the goal size and sets a
		/// border whose colour joins the colour table; an unknown colour index becomes black.
		/// </summary>
		[Fact]
		public void ImageFormatSetsSizeAndBorder()
		{
			EkRtfReport.EkRtf r = Report("\\\\IMAGE(A.Pic,1)\\\\ \\\\IMAGE(A.Pic,2)\\\\\\par\r\n", "column");
			r.OnImageFormat += e =>
			{
				if (e.FormatIndex == 1)
				{
					e.ImageFormat.SizeXmm *= 2;
					e.ImageFormat.SizeYmm *= 2;
					e.ImageFormat.SetBorderType(EkImageBorderType.brDouble, 2, 10);
				}
				else
					e.ImageFormat.SetBorderType(EkImageBorderType.brSingle, 1, 99);
			};
			string s = Rtf.Run(r);
			MatchCollection m = Regex.Matches(s, PictRx);
			Assert.Equal(2, m.Count);
			Assert.Equal("79 53 90 60 \\brdrdb\\brdrw40\\brdrcf2", Prefix(m[0]));
			Assert.Equal("79 53 45 30 \\brdrs\\brdrw20\\brdrcf3", Prefix(m[1]));
			Assert.Contains("{\\colortbl;\\red255\\green0\\blue0;\\red0\\green128\\blue0;\\red0\\green0\\blue0;}", s);
		}

		/// <summary>
		/// A path that cannot be loaded writes the code's message in place of the picture.
		/// </summary>
		[Fact]
		public void UnloadablePathWritesMessage()
		{
			string path = Path.Combine(Path.GetTempPath(), "ekrtf-no-such-picture.png");
			EkRtfReport.EkRtf r = Rtf.Report(Rtf.Doc("x \\\\IMAGE(Pic)\\\\ y\\par\r\n"));
			r.CreateVar("Pic", path);
			string s = Rtf.Run(r);
			Assert.Contains("#Can''t load file " + path + " y\\par", s);
			Assert.DoesNotContain("\\pict", s);
		}
	}
}
