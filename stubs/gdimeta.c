/*
 * gdimeta: a stand-in for Windows GDI's metafile calls, for running the report engine under
 * Mono, where Gdi32.DLL does not exist and libgdiplus has no metafile export.
 *
 * It holds the five calls EkRtf.cs imports: CreateEnhMetaFile, CloseEnhMetaFile,
 * GetEnhMetaFileBits and DeleteEnhMetaFile (Gdi32.DLL) and GdipEmfToWmfBits (GdiPlus.DLL); the
 * assembly's dllmap (src/EkRtf_ClassLibrary.dll.config) sends both DLL names here.
 *
 * Under Mono a device context handle is a libgdiplus Graphics: Graphics.GetHdc hands out the
 * Graphics itself and Graphics.FromHdc draws on the bitmap behind it. So CreateEnhMetaFile
 * returns the Graphics of a bitmap as large as the reference DC's visible area, at its
 * resolution, cleared to white; CloseEnhMetaFile records the bitmap's pixels as an enhanced
 * metafile (EMR_HEADER, one EMR_STRETCHDIBITS with a 24-bit DIB, EMR_EOF) and returns it as the
 * metafile handle, which DeleteEnhMetaFile frees. GetEnhMetaFileBits copies those bytes out;
 * GdipEmfToWmfBits turns them into a Windows metafile (META_SETMAPMODE, META_SETWINDOWORG,
 * META_SETWINDOWEXT, one META_STRETCHDIB per EMR_STRETCHDIBITS, META_EOF), without a placeable
 * header.
 *
 * Not covered: metafile files (lpFileName), a frame rectangle (lpRect), a null reference DC and
 * the GdipEmfToWmfBits flags. Drawing on the metafile DC after CloseEnhMetaFile is not recorded.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* The libgdiplus flat API calls used here (libgdiplus ships no headers). */
typedef int GpStatus;
typedef struct { int X, Y, Width, Height; } GpRect;
typedef struct {
	uint32_t Width, Height;
	int32_t Stride;
	int32_t PixelFormat;
	void *Scan0;
	uintptr_t Reserved;
	unsigned char private_[128];	/* libgdiplus keeps its own fields after the GDI+ ones */
} GpBitmapData;

extern GpStatus GdipGetDC(void *graphics, void **hdc);
extern GpStatus GdipReleaseDC(void *graphics, void *hdc);
extern GpStatus GdipGetDpiX(void *graphics, float *dpi);
extern GpStatus GdipGetDpiY(void *graphics, float *dpi);
extern GpStatus GdipGetVisibleClipBoundsI(void *graphics, GpRect *rect);
extern GpStatus GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
extern GpStatus GdipBitmapSetResolution(void *bitmap, float xdpi, float ydpi);
extern GpStatus GdipGetImageGraphicsContext(void *image, void **graphics);
extern GpStatus GdipGraphicsClear(void *graphics, uint32_t argb);
extern GpStatus GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned int flags, int format, GpBitmapData *data);
extern GpStatus GdipBitmapUnlockBits(void *bitmap, GpBitmapData *data);
extern GpStatus GdipDeleteGraphics(void *graphics);
extern GpStatus GdipDisposeImage(void *image);

#define Ok 0
#define PixelFormat32bppARGB 0x26200A
#define ImageLockModeRead 1

#define EMR_HEADER 1
#define EMR_EOF 14
#define EMR_STRETCHDIBITS 81
#define ENHMETA_SIGNATURE 0x464D4520
#define SRCCOPY 0x00CC0020u
#define META_SETMAPMODE 0x0103
#define META_SETWINDOWORG 0x020B
#define META_SETWINDOWEXT 0x020C
#define META_STRETCHDIB 0x0F43
#define META_EOF 0x0000

/* An open metafile DC: the Graphics handed out and the bitmap it draws on. */
typedef struct MetaDC {
	struct MetaDC *next;
	void *graphics;
	void *bitmap;
	int width, height;
	float dpix, dpiy;
} MetaDC;

/* A closed metafile: the handle GetEnhMetaFileBits and GdipEmfToWmfBits take. */
typedef struct {
	uint32_t size;
	unsigned char bytes[];
} EnhMetaFile;

static MetaDC *open_dcs;
static pthread_mutex_t open_lock = PTHREAD_MUTEX_INITIALIZER;

static void put16(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }
static uint32_t get16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t get32(const unsigned char *p) { return get16(p) | get16(p + 2) << 16; }

/*
 * The reference DC is a Graphics its owner holds by GetHdc, which makes libgdiplus refuse
 * queries on it; it is released for the queries and taken again, as its owner left it.
 */
static int reference_area(void *hdc, int *width, int *height, float *dpix, float *dpiy)
{
	GpRect r = { 0, 0, 0, 0 };
	void *again;
	int ok, busy = GdipReleaseDC(hdc, hdc) == Ok;

	ok = GdipGetVisibleClipBoundsI(hdc, &r) == Ok && GdipGetDpiX(hdc, dpix) == Ok && GdipGetDpiY(hdc, dpiy) == Ok;
	if (busy)
		GdipGetDC(hdc, &again);
	*width = r.Width;
	*height = r.Height;
	return ok && r.Width > 0 && r.Height > 0 && *dpix > 0 && *dpiy > 0;
}

void *CreateEnhMetaFile(void *hdcRef, const char *lpFileName, const void *lpRect, const char *lpDescription)
{
	MetaDC *dc;

	if (!hdcRef)
		return NULL;
	dc = calloc(1, sizeof(MetaDC));
	if (!dc)
		return NULL;
	if (!reference_area(hdcRef, &dc->width, &dc->height, &dc->dpix, &dc->dpiy)
	    || GdipCreateBitmapFromScan0(dc->width, dc->height, 0, PixelFormat32bppARGB, NULL, &dc->bitmap) != Ok) {
		free(dc);
		return NULL;
	}
	if (GdipBitmapSetResolution(dc->bitmap, dc->dpix, dc->dpiy) != Ok
	    || GdipGetImageGraphicsContext(dc->bitmap, &dc->graphics) != Ok) {
		GdipDisposeImage(dc->bitmap);
		free(dc);
		return NULL;
	}
	GdipGraphicsClear(dc->graphics, 0xFFFFFFFFu);
	pthread_mutex_lock(&open_lock);
	dc->next = open_dcs;
	open_dcs = dc;
	pthread_mutex_unlock(&open_lock);
	return dc->graphics;
}

static MetaDC *take_dc(void *hdc)
{
	MetaDC **p, *dc = NULL;

	pthread_mutex_lock(&open_lock);
	for (p = &open_dcs; *p; p = &(*p)->next)
		if ((*p)->graphics == hdc) {
			dc = *p;
			*p = dc->next;
			break;
		}
	pthread_mutex_unlock(&open_lock);
	return dc;
}

/* EMR_HEADER, 108 bytes: the picture is the whole DC, 0..width-1 by 0..height-1 pixels. */
static void emf_header(unsigned char *p, const MetaDC *dc, uint32_t total)
{
	/* The reference device is a ten-inch square at the DC's resolution, so that pixels per
	   millimetre come out exact. */
	int32_t devx = (int32_t)lround(dc->dpix * 10), devy = (int32_t)lround(dc->dpiy * 10);

	put32(p, EMR_HEADER);
	put32(p + 4, 108);
	put32(p + 8, 0);
	put32(p + 12, 0);
	put32(p + 16, dc->width - 1);
	put32(p + 20, dc->height - 1);
	put32(p + 24, 0);
	put32(p + 28, 0);
	put32(p + 32, (uint32_t)lround(dc->width * 2540.0 / dc->dpix) - 1);
	put32(p + 36, (uint32_t)lround(dc->height * 2540.0 / dc->dpiy) - 1);
	put32(p + 40, ENHMETA_SIGNATURE);
	put32(p + 44, 0x10000);
	put32(p + 48, total);
	put32(p + 52, 3);
	put16(p + 56, 1);
	put16(p + 58, 0);
	put32(p + 60, 0);
	put32(p + 64, 0);
	put32(p + 68, 0);
	put32(p + 72, devx);
	put32(p + 76, devy);
	put32(p + 80, 254);
	put32(p + 84, 254);
	put32(p + 88, 0);
	put32(p + 92, 0);
	put32(p + 96, 0);
	put32(p + 100, 254000);
	put32(p + 104, 254000);
}

/* BITMAPINFOHEADER of a bottom-up 24-bit DIB. */
static void dib_header(unsigned char *p, const MetaDC *dc, uint32_t bits)
{
	put32(p, 40);
	put32(p + 4, dc->width);
	put32(p + 8, dc->height);
	put16(p + 12, 1);
	put16(p + 14, 24);
	put32(p + 16, 0);
	put32(p + 20, bits);
	put32(p + 24, (uint32_t)lround(dc->dpix / 0.0254));
	put32(p + 28, (uint32_t)lround(dc->dpiy / 0.0254));
	put32(p + 32, 0);
	put32(p + 36, 0);
}

/* Copies the bitmap's pixels, top row last, as blue, green, red; the bitmap is opaque. */
static int dib_bits(unsigned char *p, const MetaDC *dc, uint32_t stride)
{
	GpRect r = { 0, 0, dc->width, dc->height };
	GpBitmapData data;
	int x, y;

	if (GdipBitmapLockBits(dc->bitmap, &r, ImageLockModeRead, PixelFormat32bppARGB, &data) != Ok)
		return 0;
	for (y = 0; y < dc->height; y++) {
		const unsigned char *src = (const unsigned char *)data.Scan0 + (size_t)data.Stride * (dc->height - 1 - y);
		unsigned char *dst = p + (size_t)stride * y;
		for (x = 0; x < dc->width; x++) {
			dst[3 * x] = src[4 * x];
			dst[3 * x + 1] = src[4 * x + 1];
			dst[3 * x + 2] = src[4 * x + 2];
		}
	}
	GdipBitmapUnlockBits(dc->bitmap, &data);
	return 1;
}

void *CloseEnhMetaFile(void *hdc)
{
	MetaDC *dc = take_dc(hdc);
	EnhMetaFile *emf = NULL;
	uint32_t stride, bits, record, total;
	unsigned char *p;

	if (!dc)
		return NULL;
	stride = ((uint32_t)dc->width * 3 + 3) & ~3u;
	bits = stride * dc->height;
	record = 80 + 40 + bits;
	total = 108 + record + 20;
	emf = calloc(1, sizeof(EnhMetaFile) + total);
	if (emf) {
		emf->size = total;
		p = emf->bytes;
		emf_header(p, dc, total);
		p += 108;
		/* EMR_STRETCHDIBITS: the DIB drawn 1:1 over the whole picture. */
		put32(p, EMR_STRETCHDIBITS);
		put32(p + 4, record);
		put32(p + 16, dc->width - 1);
		put32(p + 20, dc->height - 1);
		put32(p + 40, dc->width);
		put32(p + 44, dc->height);
		put32(p + 48, 80);
		put32(p + 52, 40);
		put32(p + 56, 120);
		put32(p + 60, bits);
		put32(p + 64, 0);
		put32(p + 68, SRCCOPY);
		put32(p + 72, dc->width);
		put32(p + 76, dc->height);
		dib_header(p + 80, dc, bits);
		put32(p + record, EMR_EOF);
		put32(p + record + 4, 20);
		put32(p + record + 12, 16);
		put32(p + record + 16, 20);
		if (!dib_bits(p + 120, dc, stride)) {
			free(emf);
			emf = NULL;
		}
	}
	/* A Graphics the caller made from this DC by Graphics.FromHdc keeps the bitmap's surface
	   referenced until the caller disposes it. */
	GdipDeleteGraphics(dc->graphics);
	GdipDisposeImage(dc->bitmap);
	free(dc);
	return emf;
}

unsigned int GetEnhMetaFileBits(void *hemf, unsigned int nSize, unsigned char *lpData)
{
	EnhMetaFile *emf = hemf;

	if (!emf)
		return 0;
	if (!lpData)
		return emf->size;
	if (nSize > emf->size)
		nSize = emf->size;
	memcpy(lpData, emf->bytes, nSize);
	return nSize;
}

int DeleteEnhMetaFile(void *hemf)
{
	free(hemf);
	return hemf != NULL;
}

/* Appends one WMF record of `words` 16-bit words when out has room; returns the words. */
static uint32_t wmf_record(unsigned char *out, uint32_t at, uint32_t room, uint32_t words, uint16_t function, const int16_t *params, int nparams)
{
	int i;

	if (out && (at + words) * 2 <= room) {
		put32(out + at * 2, words);
		put16(out + at * 2 + 4, function);
		for (i = 0; i < nparams; i++)
			put16(out + at * 2 + 6 + i * 2, (uint16_t)params[i]);
	}
	return words;
}

unsigned int GdipEmfToWmfBits(void *hemf, unsigned int cbData16, unsigned char *pData16, int iMapMode, int eFlags)
{
	EnhMetaFile *emf = hemf;
	const unsigned char *p, *end;
	uint32_t at = 9, largest = 5, words, size, type;
	int16_t params[11];

	if (!emf || emf->size < 108 || get32(emf->bytes) != EMR_HEADER || get32(emf->bytes + 40) != ENHMETA_SIGNATURE)
		return 0;
	/* The window is the picture's pixel bounds; the DIBs are placed in pixels. */
	params[0] = (int16_t)iMapMode;
	at += wmf_record(pData16, at, cbData16, 4, META_SETMAPMODE, params, 1);
	params[0] = (int16_t)get32(emf->bytes + 12);
	params[1] = (int16_t)get32(emf->bytes + 8);
	at += wmf_record(pData16, at, cbData16, 5, META_SETWINDOWORG, params, 2);
	params[0] = (int16_t)(get32(emf->bytes + 20) - get32(emf->bytes + 12) + 1);
	params[1] = (int16_t)(get32(emf->bytes + 16) - get32(emf->bytes + 8) + 1);
	at += wmf_record(pData16, at, cbData16, 5, META_SETWINDOWEXT, params, 2);
	end = emf->bytes + emf->size;
	for (p = emf->bytes; p + 8 <= end; p += size) {
		type = get32(p);
		size = get32(p + 4);
		if (size < 8 || p + size > end)
			break;
		if (type == EMR_STRETCHDIBITS && size >= 80) {
			/* META_STRETCHDIB: rop, usage, then the source and destination rectangles in
			   reverse order, then the BITMAPINFO and bits of the EMF record. */
			uint32_t bmi = get32(p + 52), bits = get32(p + 60);
			words = (28 + bmi + bits + 1) / 2;
			params[0] = (int16_t)get32(p + 68);
			params[1] = (int16_t)(get32(p + 68) >> 16);
			params[2] = (int16_t)get32(p + 64);
			params[3] = (int16_t)get32(p + 44);
			params[4] = (int16_t)get32(p + 40);
			params[5] = (int16_t)get32(p + 36);
			params[6] = (int16_t)get32(p + 32);
			params[7] = (int16_t)get32(p + 76);
			params[8] = (int16_t)get32(p + 72);
			params[9] = (int16_t)get32(p + 28);
			params[10] = (int16_t)get32(p + 24);
			if (pData16 && (at + words) * 2 <= cbData16) {
				wmf_record(pData16, at, cbData16, words, META_STRETCHDIB, params, 11);
				memset(pData16 + at * 2 + 28, 0, words * 2 - 28);
				memcpy(pData16 + at * 2 + 28, p + get32(p + 48), bmi);
				memcpy(pData16 + at * 2 + 28 + bmi, p + get32(p + 56), bits);
			}
			at += words;
			if (words > largest)
				largest = words;
		}
	}
	at += wmf_record(pData16, at, cbData16, 3, META_EOF, params, 0);
	if (pData16) {
		if (at * 2 > cbData16)
			return 0;
		/* META_HEADER: a memory metafile of `at` words with no objects. */
		put16(pData16, 1);
		put16(pData16 + 2, 9);
		put16(pData16 + 4, 0x0300);
		put32(pData16 + 6, at);
		put16(pData16 + 10, 0);
		put32(pData16 + 12, largest);
		put16(pData16 + 16, 0);
	}
	return at * 2;
}
