/* Stand-in for winspool.drv, the Windows print spooler API, which Linux lacks: the seven calls that
 * src/Melsalio/Printer.cs declares, on its signatures, handing each document to CUPS as a raw job on
 * the queue named. Built as libwinspool.drv.so beside KioskoXP.exe, where Mono looks for it. */
#include <stdlib.h>
#include <string.h>
#include <cups/cups.h>

typedef struct { char *name; int job; } printer_t;
typedef struct { char *pDocName, *pOutputFile, *pDataType; } DOCINFOA;

int OpenPrinterA(const char *name, printer_t **handle, void *defaults)
{
    cups_dest_t *dests;
    int count = cupsGetDests(&dests);
    int found = name && cupsGetDest(name, NULL, count, dests) != NULL;
    cupsFreeDests(count, dests);
    *handle = NULL;
    if (!found) return 0;
    *handle = calloc(1, sizeof(printer_t));
    (*handle)->name = strdup(name);
    return 1;
}

int ClosePrinter(printer_t *printer)
{
    if (!printer) return 0;
    free(printer->name);
    free(printer);
    return 1;
}

int StartDocPrinterA(printer_t *printer, int level, DOCINFOA *info)
{
    const char *title = info && info->pDocName ? info->pDocName : "document";
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    return printer->job > 0 && cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title,
                                                 CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
}

int EndDocPrinter(printer_t *printer)
{
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}

int StartPagePrinter(printer_t *printer) { return printer != NULL; }

int EndPagePrinter(printer_t *printer) { return printer != NULL; }

int WritePrinter(printer_t *printer, const void *bytes, int count, int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}
