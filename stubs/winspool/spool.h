/*
 * Stand-in for the Windows print spooler and a printer device, shared part of winspool.c
 * (winspool.drv) and gdi32.c (gdi32.dll). Linux only; Windows uses the real DLLs.
 *
 * A printer exists when a folder of its name exists under the directory named by the
 * environment variable PELRONO_SPOOL_DIR. Each job takes the next free number n in that folder
 * and writes n.job (document name and data type), then n.raw (a raw job's bytes) or
 * n-<page>.pgm (each GDI page as a grey image). Marker files in a printer's folder:
 * "access-denied" (opening the printer fails with ERROR_ACCESS_DENIED) and "offline" (starting
 * a job fails with ERROR_NOT_READY); an optional "driver" file holds the driver name.
 *
 * Strings come from .NET as UTF-16 (CharSet.Unicode), so they are read as char16_t, not wchar_t.
 * Errors are reported the way .NET reads them on Linux: errno, which Marshal.GetLastPInvokeError
 * returns for SetLastError=true imports, holds the Win32 error code.
 */
#ifndef PELRONO_SPOOL_H
#define PELRONO_SPOOL_H

#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* Win32 error codes, as winerror.h numbers them. */
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_READY 21
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

/* The device resolution every stand-in printer reports. */
#define STAND_IN_DPI 150

/* DEVMODEW: its size and the offsets of the fields read or written here. */
#define DEVMODE_SIZE 220
#define DM_SPEC_VERSION 0x0401
#define DM_OFF_SPECVERSION 64
#define DM_OFF_SIZE 68
#define DM_OFF_FIELDS 72
#define DM_OFF_ORIENTATION 76
#define DM_OFF_PAPERSIZE 78
#define DM_OFF_PAPERLENGTH 80
#define DM_OFF_PAPERWIDTH 82
#define DM_ORIENTATION 0x1u
#define DM_PAPERSIZE 0x2u
#define DM_PAPERLENGTH 0x4u
#define DM_PAPERWIDTH 0x8u
#define DMORIENT_LANDSCAPE 2
#define DMPAPER_A4 9
#define DMPAPER_A6 70

/* Sets the Win32 error the caller reads with GetLastError; always the last thing a failing call does. */
static inline void set_error(uint32_t code) { errno = (int)code; }

/* UTF-16 to UTF-8 (surrogate pairs joined); 0 when it does not fit. */
static inline int utf16_to_utf8(const char16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        char b[4];
        size_t len;
        if (c < 0x80) { b[0] = (char)c; len = 1; }
        else if (c < 0x800) { b[0] = (char)(0xC0 | c >> 6); b[1] = (char)(0x80 | (c & 0x3F)); len = 2; }
        else if (c < 0x10000) {
            b[0] = (char)(0xE0 | c >> 12); b[1] = (char)(0x80 | (c >> 6 & 0x3F));
            b[2] = (char)(0x80 | (c & 0x3F)); len = 3;
        } else {
            b[0] = (char)(0xF0 | c >> 18); b[1] = (char)(0x80 | (c >> 12 & 0x3F));
            b[2] = (char)(0x80 | (c >> 6 & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); len = 4;
        }
        if (n + len >= cap) return 0;
        memcpy(out + n, b, len);
        n += len;
    }
    out[n] = '\0';
    return 1;
}

static inline int file_exists(const char *dir, const char *name)
{
    char path[PATH_MAX];
    struct stat st;
    return snprintf(path, sizeof path, "%s/%s", dir, name) < (int)sizeof path && stat(path, &st) == 0;
}

/*
 * The folder of printer `name` into `dir`; 0 with the Win32 error when there is no such printer
 * or it refuses this user.
 */
static inline int printer_dir(const char16_t *name, char *dir, size_t cap, uint32_t *error)
{
    const char *root = getenv("PELRONO_SPOOL_DIR");
    char utf8[PATH_MAX];
    struct stat st;
    *error = ERROR_INVALID_PRINTER_NAME;
    if (!root || !name || !utf16_to_utf8(name, utf8, sizeof utf8) || !*utf8 || strchr(utf8, '/')
        || !strcmp(utf8, ".") || !strcmp(utf8, "..")
        || snprintf(dir, cap, "%s/%s", root, utf8) >= (int)cap || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    if (file_exists(dir, "access-denied")) {
        *error = ERROR_ACCESS_DENIED;
        return 0;
    }
    return 1;
}

/*
 * Starts a job in the printer's folder: takes the next free number n by creating n.job, which
 * records the document name and data type. Returns n, or 0 with the Win32 error.
 */
static inline int start_job(const char *dir, const char16_t *document, const char *datatype, uint32_t *error)
{
    char name[1024] = "";
    char path[PATH_MAX];
    if (file_exists(dir, "offline")) {
        *error = ERROR_NOT_READY;
        return 0;
    }
    if (document) utf16_to_utf8(document, name, sizeof name);
    for (int n = 1; n < INT_MAX; n++) {
        snprintf(path, sizeof path, "%s/%d.job", dir, n);
        int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (fd < 0 && errno == EEXIST) continue;
        if (fd < 0) {
            *error = errno == EACCES || errno == EPERM ? ERROR_ACCESS_DENIED : ERROR_WRITE_FAULT;
            return 0;
        }
        dprintf(fd, "document=%s\ndatatype=%s\n", name, datatype);
        close(fd);
        return n;
    }
    *error = ERROR_WRITE_FAULT;
    return 0;
}

static inline uint32_t read_u32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static inline int16_t read_i16(const uint8_t *p) { int16_t v; memcpy(&v, p, 2); return v; }
static inline void write_u32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }
static inline void write_i16(uint8_t *p, int16_t v) { memcpy(p, &v, 2); }

/*
 * The sheet a DEVMODEW asks for, in tenths of a millimetre as the device sees it (landscape turns
 * it). No DEVMODE, or one without paper fields, gives the printer's default: A4 portrait.
 */
static inline void devmode_paper(const uint8_t *dm, int *width, int *length)
{
    uint32_t fields = dm ? read_u32(dm + DM_OFF_FIELDS) : 0;
    *width = 2100;
    *length = 2970;
    if (fields & DM_PAPERSIZE) {
        switch (read_i16(dm + DM_OFF_PAPERSIZE)) {
        case DMPAPER_A6: *width = 1050; *length = 1480; break;
        default: break;
        }
    }
    if ((fields & DM_PAPERWIDTH) && read_i16(dm + DM_OFF_PAPERWIDTH) > 0) *width = read_i16(dm + DM_OFF_PAPERWIDTH);
    if ((fields & DM_PAPERLENGTH) && read_i16(dm + DM_OFF_PAPERLENGTH) > 0) *length = read_i16(dm + DM_OFF_PAPERLENGTH);
    if ((fields & DM_ORIENTATION) && read_i16(dm + DM_OFF_ORIENTATION) == DMORIENT_LANDSCAPE) {
        int swap = *width;
        *width = *length;
        *length = swap;
    }
}

#endif
