/*
 * Stand-in for winspool.drv, the Windows print spooler API, on Linux (built as
 * libwinspool.drv.so, the name .NET probes for DllImport("winspool.drv")). Only the calls
 * PelroNo.Windows.WindowsPrintBackend makes: OpenPrinterW, GetPrinterW (level 2),
 * DocumentPropertiesW, StartDocPrinterW (level 1, RAW), WritePrinter, EndDocPrinter, ClosePrinter.
 * Printers are folders under $PELRONO_SPOOL_DIR; see spool.h for the layout and markers.
 */
#include <stdlib.h>
#include "spool.h"

typedef int32_t BOOL;
typedef uint32_t DWORD;

typedef struct {
    char dir[PATH_MAX];
    char16_t name[256];
    int fd; /* the open raw job's data file, or -1 */
} Printer;

typedef struct {
    char16_t *pDocName;
    char16_t *pOutputFile;
    char16_t *pDatatype;
} DOC_INFO_1W;

typedef struct {
    char16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

#define DM_OUT_BUFFER 2
#define IDOK 1

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* UTF-8 to UTF-16 into out (room for cap units, terminator included); returns the units written. */
static size_t utf8_to_utf16(const char *s, char16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 2 < cap) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            out[n++] = (char16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (char16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            out[n++] = (char16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

static Printer *printer_of(void *handle)
{
    if (!handle) set_error(ERROR_INVALID_HANDLE);
    return handle;
}

EXPORT BOOL OpenPrinterW(const char16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    uint32_t error;
    char dir[PATH_MAX];
    if (!phPrinter) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    *phPrinter = NULL;
    if (!printer_dir(pPrinterName, dir, sizeof dir, &error) || u16len(pPrinterName) >= 256) {
        set_error(error);
        return 0;
    }
    Printer *printer = calloc(1, sizeof *printer);
    strcpy(printer->dir, dir);
    memcpy(printer->name, pPrinterName, (u16len(pPrinterName) + 1) * sizeof(char16_t));
    printer->fd = -1;
    *phPrinter = printer;
    return 1;
}

/* Level 2 only, with the printer's name and its driver's ("driver" file, else Windows' generic one). */
EXPORT BOOL GetPrinterW(void *hPrinter, DWORD Level, uint8_t *pPrinter, DWORD cbBuf, DWORD *pcbNeeded)
{
    Printer *printer = printer_of(hPrinter);
    if (!printer) return 0;
    if (Level != 2) {
        set_error(ERROR_INVALID_LEVEL);
        return 0;
    }
    char driver[256] = "Generic / Text Only";
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/driver", printer->dir);
    FILE *file = fopen(path, "r");
    if (file) {
        if (!fgets(driver, sizeof driver, file)) driver[0] = 0;
        driver[strcspn(driver, "\r\n")] = 0;
        fclose(file);
    }
    char16_t driver16[256];
    size_t driverLength = utf8_to_utf16(driver, driver16, 256);
    size_t nameLength = u16len(printer->name);
    DWORD needed = (DWORD)(sizeof(PRINTER_INFO_2W) + (nameLength + 1 + driverLength + 1) * sizeof(char16_t));
    if (pcbNeeded) *pcbNeeded = needed;
    if (!pPrinter || cbBuf < needed) {
        set_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)pPrinter;
    memset(info, 0, sizeof *info);
    char16_t *strings = (char16_t *)(info + 1);
    info->pPrinterName = memcpy(strings, printer->name, (nameLength + 1) * sizeof(char16_t));
    info->pDriverName = memcpy(strings + nameLength + 1, driver16, (driverLength + 1) * sizeof(char16_t));
    return 1;
}

/* fMode 0: the DEVMODEW size. DM_OUT_BUFFER: the printer's default DEVMODEW, A4 portrait. */
EXPORT int32_t DocumentPropertiesW(void *hWnd, void *hPrinter, const char16_t *pDeviceName,
                                   uint8_t *pDevModeOutput, const uint8_t *pDevModeInput, DWORD fMode)
{
    (void)hWnd;
    (void)pDeviceName;
    (void)pDevModeInput;
    Printer *printer = printer_of(hPrinter);
    if (!printer) return -1;
    if (fMode == 0) return DEVMODE_SIZE;
    if (!(fMode & DM_OUT_BUFFER)) return IDOK;
    if (!pDevModeOutput) {
        set_error(ERROR_INVALID_PARAMETER);
        return -1;
    }
    uint8_t dm[DEVMODE_SIZE] = {0};
    size_t nameLength = u16len(printer->name);
    memcpy(dm, printer->name, (nameLength < 31 ? nameLength : 31) * sizeof(char16_t));
    write_i16(dm + DM_OFF_SPECVERSION, DM_SPEC_VERSION);
    write_i16(dm + DM_OFF_SIZE, DEVMODE_SIZE);
    write_u32(dm + DM_OFF_FIELDS, DM_ORIENTATION | DM_PAPERSIZE);
    write_i16(dm + DM_OFF_ORIENTATION, 1);
    write_i16(dm + DM_OFF_PAPERSIZE, DMPAPER_A4);
    memcpy(pDevModeOutput, dm, DEVMODE_SIZE);
    return IDOK;
}

/* Level 1 with data type RAW: the job's bytes go to n.raw. Returns the job number, 0 on failure. */
EXPORT DWORD StartDocPrinterW(void *hPrinter, DWORD Level, const DOC_INFO_1W *pDocInfo)
{
    Printer *printer = printer_of(hPrinter);
    if (!printer) return 0;
    if (Level != 1 || !pDocInfo || printer->fd >= 0) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    char datatype[64] = "RAW";
    if (pDocInfo->pDatatype && !utf16_to_utf8(pDocInfo->pDatatype, datatype, sizeof datatype)) datatype[0] = 0;
    if (strcmp(datatype, "RAW") != 0) {
        set_error(ERROR_INVALID_DATATYPE);
        return 0;
    }
    uint32_t error;
    int job = start_job(printer->dir, pDocInfo->pDocName, datatype, &error);
    if (!job) {
        set_error(error);
        return 0;
    }
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%d.raw", printer->dir, job);
    printer->fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    if (printer->fd < 0) {
        set_error(ERROR_WRITE_FAULT);
        return 0;
    }
    return (DWORD)job;
}

EXPORT BOOL WritePrinter(void *hPrinter, const void *pBuf, DWORD cbBuf, DWORD *pcWritten)
{
    Printer *printer = printer_of(hPrinter);
    if (!printer) return 0;
    if (pcWritten) *pcWritten = 0;
    if (printer->fd < 0 || (!pBuf && cbBuf)) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    DWORD done = 0;
    while (done < cbBuf) {
        ssize_t n = write(printer->fd, (const uint8_t *)pBuf + done, cbBuf - done);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) {
            set_error(ERROR_WRITE_FAULT);
            return 0;
        }
        done += (DWORD)n;
    }
    if (pcWritten) *pcWritten = done;
    return 1;
}

EXPORT BOOL EndDocPrinter(void *hPrinter)
{
    Printer *printer = printer_of(hPrinter);
    if (!printer) return 0;
    if (printer->fd < 0) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    int failed = close(printer->fd) != 0;
    printer->fd = -1;
    if (failed) set_error(ERROR_WRITE_FAULT);
    return !failed;
}

EXPORT BOOL ClosePrinter(void *hPrinter)
{
    Printer *printer = printer_of(hPrinter);
    if (!printer) return 0;
    if (printer->fd >= 0) close(printer->fd);
    free(printer);
    return 1;
}
