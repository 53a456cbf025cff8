/* Stand-in for Windows' winspool.drv on machines without Windows: the eight functions WinSpool.cs
 * imports. Built by stubs/native.targets as libwinspool.drv.so beside the program.
 * The printers are the names in TOTEFLOW_PRINTERS, separated by ';'
 * (default "Receipt Printer;Office LaserJet"); each RAW job is written to a new file in the folder
 * TOTEFLOW_SPOOL_DIR (default /tmp/toteflow-spool). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint16_t *name, *server; uint32_t attributes; } PRINTER_INFO_4;
typedef struct { const uint16_t *doc, *output, *datatype; } DOCINFO;
typedef struct { FILE *job; } HANDLE_;

static const char *printers(void)
{
    const char *p = getenv("TOTEFLOW_PRINTERS");
    return p ? p : "Receipt Printer;Office LaserJet";
}

static const char *spool_dir(void)
{
    const char *d = getenv("TOTEFLOW_SPOOL_DIR");
    return d && *d ? d : "/tmp/toteflow-spool";
}

/* Calls f(name, length) for each printer name in the list. */
static int each_printer(int (*f)(const char *, size_t, void *), void *arg)
{
    const char *p = printers();
    while (*p) {
        size_t n = strcspn(p, ";");
        if (n > 0 && f(p, n, arg)) return 1;
        p += n;
        if (*p == ';') p++;
    }
    return 0;
}

static int matches(const char *p, size_t n, void *arg)
{
    const uint16_t *w = arg;
    size_t i = 0;
    for (; i < n && w[i]; i++) if (w[i] != (unsigned char)p[i]) return 0;
    return i == n && !w[i];
}

int OpenPrinter(const uint16_t *name, intptr_t *h, intptr_t defaults)
{
    (void)defaults;
    *h = 0;
    if (!name || !each_printer(matches, (void *)name)) { errno = 1801; return 0; }   /* ERROR_INVALID_PRINTER_NAME */
    *h = (intptr_t)calloc(1, sizeof(HANDLE_));
    return 1;
}

int ClosePrinter(intptr_t h) { free((void *)h); return 1; }

int StartDocPrinter(intptr_t h, int level, const DOCINFO *di)
{
    static int seq;
    (void)level; (void)di;
    HANDLE_ *p = (HANDLE_ *)h;
    if (!p) return 0;
    mkdir(spool_dir(), 0777);
    char path[4096];
    snprintf(path, sizeof path, "%s/job-%ld-%d-%d.bin", spool_dir(), (long)time(NULL), (int)getpid(), ++seq);
    p->job = fopen(path, "wb");
    return p->job ? seq : 0;
}

int StartPagePrinter(intptr_t h) { return h != 0; }
int EndPagePrinter(intptr_t h) { return h != 0; }

int WritePrinter(intptr_t h, const void *buf, int count, int *written)
{
    HANDLE_ *p = (HANDLE_ *)h;
    *written = p && p->job ? (int)fwrite(buf, 1, (size_t)count, p->job) : 0;
    return p && p->job && *written == count;
}

int EndDocPrinter(intptr_t h)
{
    HANDLE_ *p = (HANDLE_ *)h;
    if (!p || !p->job) return 0;
    fclose(p->job);
    p->job = NULL;
    return 1;
}

/* Level 4 only: records first, then the UTF-16 names they point to, in the caller's buffer. */
struct fill { uint8_t *buf; uint32_t cb, count, needed, strings; };

static int count_one(const char *p, size_t n, void *arg)
{
    (void)p;
    struct fill *f = arg;
    f->count++;
    f->needed += sizeof(PRINTER_INFO_4) + (uint32_t)(n + 1) * 2;
    return 0;
}

static int fill_one(const char *p, size_t n, void *arg)
{
    struct fill *f = arg;
    PRINTER_INFO_4 *rec = (PRINTER_INFO_4 *)f->buf + f->count++;
    uint16_t *name = (uint16_t *)(f->buf + f->strings);
    for (size_t i = 0; i < n; i++) name[i] = (unsigned char)p[i];
    name[n] = 0;
    f->strings += (uint32_t)(n + 1) * 2;
    rec->name = name; rec->server = NULL; rec->attributes = 0;
    return 0;
}

int EnumPrinters(uint32_t flags, const uint16_t *name, uint32_t level, uint8_t *buf, uint32_t cb,
                 uint32_t *needed, uint32_t *returned)
{
    (void)flags; (void)name;
    struct fill f = { buf, cb, 0, 0, 0 };
    *returned = 0;
    if (level != 4) { *needed = 0; return 0; }
    each_printer(count_one, &f);
    *needed = f.needed;
    if (!buf || cb < f.needed) return 0;
    f.strings = f.count * (uint32_t)sizeof(PRINTER_INFO_4);
    f.count = 0;
    each_printer(fill_one, &f);
    *returned = f.count;
    return 1;
}

/* The same functions under the names Windows gives the Unicode versions. */
int OpenPrinterW(const uint16_t *n, intptr_t *h, intptr_t d) __attribute__((alias("OpenPrinter")));
int StartDocPrinterW(intptr_t h, int l, const DOCINFO *di) __attribute__((alias("StartDocPrinter")));
int EnumPrintersW(uint32_t f, const uint16_t *n, uint32_t l, uint8_t *b, uint32_t c, uint32_t *nd, uint32_t *r)
    __attribute__((alias("EnumPrinters")));
