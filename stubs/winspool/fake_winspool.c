/*
 * STAND-IN for the Windows print spooler (winspool.drv), used only by the tests on Linux.
 * It is not a printer and not part of the program: it exports the seven winspool calls the
 * program's RawPrinter uses (OpenPrinter, StartDocPrinter, StartPagePrinter, WritePrinter,
 * EndPagePrinter, EndDocPrinter, ClosePrinter) and, instead of printing, writes each RAW job
 * into the folder "fake-spool" under the current directory (which must exist):
 *   NNNNNN.prn  the job's bytes as sent,
 *   NNNNNN.txt  "printer name\ndocument name\ndata type".
 * A printer whose name starts with "OFFLINE" cannot be opened (OpenPrinter returns FALSE).
 * Build: cc -shared -fPIC -o libfakewinspool.so fake_winspool.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *docName; char *outputFile; char *dataType; } DOCINFOA;
typedef struct { char name[512]; char doc[512]; char type[32]; unsigned char *data; size_t len; } Job;

static int sequence;

int OpenPrinter(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    if (!name || strncmp(name, "OFFLINE", 7) == 0) return 0;
    Job *job = calloc(1, sizeof(Job));
    strncpy(job->name, name, sizeof job->name - 1);
    *handle = job;
    return 1;
}

int StartDocPrinter(void *handle, int level, DOCINFOA *info)
{
    Job *job = handle;
    (void)level;
    if (info && info->docName) strncpy(job->doc, info->docName, sizeof job->doc - 1);
    if (info && info->dataType) strncpy(job->type, info->dataType, sizeof job->type - 1);
    job->len = 0;
    return 1;
}

int StartPagePrinter(void *handle) { (void)handle; return 1; }

int WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    Job *job = handle;
    job->data = realloc(job->data, job->len + (size_t)count);
    memcpy(job->data + job->len, bytes, (size_t)count);
    job->len += (size_t)count;
    *written = count;
    return 1;
}

int EndPagePrinter(void *handle) { (void)handle; return 1; }

int EndDocPrinter(void *handle)
{
    Job *job = handle;
    const char *dir = "fake-spool";
    char path[4096];
    int n = __sync_add_and_fetch(&sequence, 1);
    snprintf(path, sizeof path, "%s/%06d.prn", dir, n);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fwrite(job->data, 1, job->len, f);
    fclose(f);
    snprintf(path, sizeof path, "%s/%06d.txt", dir, n);
    f = fopen(path, "w");
    if (!f) return 0;
    fprintf(f, "%s\n%s\n%s", job->name, job->doc, job->type);
    fclose(f);
    return 1;
}

int ClosePrinter(void *handle)
{
    Job *job = handle;
    free(job->data);
    free(job);
    return 1;
}
