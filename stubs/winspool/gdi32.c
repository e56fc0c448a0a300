/*
 * Stand-in for gdi32.dll printing on Linux (built as libgdi32.dll.so, the name .NET probes for
 * DllImport("gdi32.dll")): a printer device context for the calls
 * PelroNo.Windows.WindowsPrintBackend makes, CreateDCW, GetDeviceCaps, StartDocW, StartPage,
 * StretchDIBits (32-bit BI_RGB, SRCCOPY), EndPage, EndDoc, AbortDoc, DeleteDC. The device prints
 * at STAND_IN_DPI on the sheet the DEVMODEW names, edge to edge; each page is written as a grey
 * PGM image n-<page>.pgm into the printer's folder (see spool.h).
 */
#include <stdlib.h>
#include "spool.h"

typedef int32_t BOOL;
typedef uint32_t DWORD;

typedef struct {
    char dir[PATH_MAX];
    int width, height; /* the sheet in device pixels */
    int job, page;     /* the open document's number (0: none) and its last page */
    uint8_t *pixels;   /* the open page, grey, top-down; NULL outside a page */
} Device;

typedef struct {
    int32_t cbSize;
    const char16_t *lpszDocName;
    const char16_t *lpszOutput;
    const char16_t *lpszDatatype;
    DWORD fwType;
} DOCINFOW;

typedef struct {
    DWORD biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    DWORD biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

#define HORZRES 8
#define VERTRES 10
#define LOGPIXELSX 88
#define LOGPIXELSY 90
#define BI_RGB 0
#define DIB_RGB_COLORS 0
#define SRCCOPY 0x00CC0020u
#define SP_ERROR (-1)

static int to_pixels(int tenthsMm) { return (int)(tenthsMm * STAND_IN_DPI / 254.0 + 0.5); }

static Device *device_of(void *hdc)
{
    if (!hdc) set_error(ERROR_INVALID_HANDLE);
    return hdc;
}

/* A printer DC for pwszDevice with the paper of pdm (the printer's default A4 when NULL). */
EXPORT void *CreateDCW(const char16_t *pwszDriver, const char16_t *pwszDevice, const char16_t *pszPort, const uint8_t *pdm)
{
    (void)pwszDriver;
    (void)pszPort;
    uint32_t error;
    char dir[PATH_MAX];
    if (!printer_dir(pwszDevice, dir, sizeof dir, &error)) {
        set_error(error);
        return NULL;
    }
    int width, length;
    devmode_paper(pdm, &width, &length);
    Device *device = calloc(1, sizeof *device);
    strcpy(device->dir, dir);
    device->width = to_pixels(width);
    device->height = to_pixels(length);
    return device;
}

EXPORT int GetDeviceCaps(void *hdc, int index)
{
    Device *device = device_of(hdc);
    if (!device) return 0;
    switch (index) {
    case HORZRES: return device->width;
    case VERTRES: return device->height;
    case LOGPIXELSX: case LOGPIXELSY: return STAND_IN_DPI;
    default: return 0;
    }
}

EXPORT int StartDocW(void *hdc, const DOCINFOW *lpdi)
{
    Device *device = device_of(hdc);
    if (!device) return SP_ERROR;
    if (!lpdi || device->job) {
        set_error(ERROR_INVALID_PARAMETER);
        return SP_ERROR;
    }
    uint32_t error;
    int job = start_job(device->dir, lpdi->lpszDocName, "EMF", &error);
    if (!job) {
        set_error(error);
        return SP_ERROR;
    }
    device->job = job;
    device->page = 0;
    return job;
}

EXPORT int StartPage(void *hdc)
{
    Device *device = device_of(hdc);
    if (!device) return 0;
    if (!device->job || device->pixels) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    device->pixels = malloc((size_t)device->width * device->height);
    memset(device->pixels, 0xFF, (size_t)device->width * device->height);
    return 1;
}

/*
 * Draws the source rectangle of a 32-bit BGRA DIB into the destination rectangle, scaled by
 * nearest neighbour and turned to grey. Returns the source's scan lines, 0 on failure.
 */
EXPORT int StretchDIBits(void *hdc, int xDest, int yDest, int DestWidth, int DestHeight,
                         int xSrc, int ySrc, int SrcWidth, int SrcHeight,
                         const void *lpBits, const BITMAPINFOHEADER *lpbmi, uint32_t iUsage, DWORD rop)
{
    Device *device = device_of(hdc);
    if (!device) return 0;
    if (!device->pixels || !lpBits || !lpbmi || lpbmi->biBitCount != 32 || lpbmi->biCompression != BI_RGB
        || iUsage != DIB_RGB_COLORS || rop != SRCCOPY || DestWidth <= 0 || DestHeight <= 0
        || SrcWidth <= 0 || SrcHeight <= 0 || xSrc < 0 || ySrc < 0 || lpbmi->biWidth <= 0
        || xSrc + SrcWidth > lpbmi->biWidth || ySrc + SrcHeight > abs(lpbmi->biHeight)) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    const uint8_t *bits = lpBits;
    int rows = abs(lpbmi->biHeight);
    size_t stride = (size_t)lpbmi->biWidth * 4;
    for (int dy = 0; dy < DestHeight; dy++) {
        int y = yDest + dy;
        if (y < 0 || y >= device->height) continue;
        int sy = ySrc + (int)((long long)dy * SrcHeight / DestHeight);
        /* A positive height is a bottom-up DIB: its first row in memory is the bottom one. */
        const uint8_t *row = bits + stride * (size_t)(lpbmi->biHeight > 0 ? rows - 1 - sy : sy);
        for (int dx = 0; dx < DestWidth; dx++) {
            int x = xDest + dx;
            if (x < 0 || x >= device->width) continue;
            const uint8_t *p = row + 4 * (size_t)(xSrc + (int)((long long)dx * SrcWidth / DestWidth));
            device->pixels[(size_t)y * device->width + x] = (uint8_t)((p[0] * 29 + p[1] * 150 + p[2] * 77) >> 8);
        }
    }
    return SrcHeight;
}

EXPORT int EndPage(void *hdc)
{
    Device *device = device_of(hdc);
    if (!device) return 0;
    if (!device->pixels) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%d-%d.pgm", device->dir, device->job, ++device->page);
    FILE *file = fopen(path, "wb");
    int written = file
        && fprintf(file, "P5\n%d %d\n255\n", device->width, device->height) > 0
        && fwrite(device->pixels, 1, (size_t)device->width * device->height, file) == (size_t)device->width * device->height;
    if (file && fclose(file) != 0) written = 0;
    free(device->pixels);
    device->pixels = NULL;
    if (!written) {
        set_error(ERROR_WRITE_FAULT);
        return 0;
    }
    return 1;
}

static int end_document(void *hdc, const char *state)
{
    Device *device = device_of(hdc);
    if (!device) return SP_ERROR;
    if (!device->job) {
        set_error(ERROR_INVALID_PARAMETER);
        return SP_ERROR;
    }
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%d.job", device->dir, device->job);
    FILE *file = fopen(path, "a");
    if (file) {
        fprintf(file, "pages=%d\nstate=%s\n", device->page, state);
        fclose(file);
    }
    free(device->pixels);
    device->pixels = NULL;
    device->job = 0;
    return 1;
}

EXPORT int EndDoc(void *hdc) { return end_document(hdc, "printed"); }

EXPORT int AbortDoc(void *hdc) { return end_document(hdc, "aborted"); }

EXPORT BOOL DeleteDC(void *hdc)
{
    Device *device = device_of(hdc);
    if (!device) return 0;
    free(device->pixels);
    free(device);
    return 1;
}
