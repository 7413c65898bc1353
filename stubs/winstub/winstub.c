/*
 * Stand-in for the Windows spooler (winspool.drv) and for the two user32.dll calls of the title
 * bar, so that TalveVan's DllImports run under Mono (TalveVan's App.config maps both names here).
 * The spooler hands each job to CUPS as one raw job. Mono passes the Unicode strings as UTF-16.
 * SendMessage runs the caption drag loop through Xlib, as Windows does for WM_NCLBUTTONDOWN.
 */
#include <X11/Xlib.h>
#include <cups/cups.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    char name[256];
    int job;
} printer_t;

/* DOC_INFO_1: document name, output file, data type. */
typedef struct {
    const uint16_t *doc_name;
    const uint16_t *output_file;
    const uint16_t *data_type;
} doc_info_1;

static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t length = 0, room = size - 1;
    char *from = (char *)in;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    while (in && in[length])
        length++;
    length *= 2;
    iconv(utf16, &from, &length, &out, &room);
    iconv_close(utf16);
    *out = 0;
}

int OpenPrinter(const uint16_t *name, printer_t **handle, void *defaults)
{
    (void)defaults;
    printer_t *p = calloc(1, sizeof *p);
    cups_dest_t *dest;
    to_utf8(name, p->name, sizeof p->name);
    dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) {
        free(p);
        *handle = NULL;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

int StartDocPrinter(printer_t *p, int level, const doc_info_1 *info)
{
    char title[256];
    (void)level;
    to_utf8(info->doc_name, title, sizeof title);
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job == 0)
        return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, p->job, 0);
        p->job = 0;
        return 0;
    }
    return p->job;
}

int StartPagePrinter(printer_t *p)
{
    return p->job != 0;
}

int WritePrinter(printer_t *p, const void *bytes, int count, int *written)
{
    *written = 0;
    if (p->job == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndPagePrinter(printer_t *p)
{
    return p->job != 0;
}

int EndDocPrinter(printer_t *p)
{
    int ok = p->job != 0 && cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
    p->job = 0;
    return ok;
}

int ClosePrinter(printer_t *p)
{
    free(p);
    return 1;
}

/* user32: nothing holds the capture here. WM_NCLBUTTONDOWN on HTCAPTION moves the top-level
 * window that Mono made around the form's client window with the pointer until the left button
 * is released; any other message does nothing. */
int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    Display *display;
    Window window = (Window)hwnd, root, parent, *children, child;
    unsigned int count, mask;
    int start_x, start_y, press_x, press_y, x, y, unused;
    (void)lparam;
    if (msg != 0xA1 || wparam != 2 || !(display = XOpenDisplay(NULL)))
        return 0;
    if (XQueryTree(display, window, &root, &parent, &children, &count)) {
        if (children)
            XFree(children);
        if (parent != root)
            window = parent;
    }
    XTranslateCoordinates(display, window, root, 0, 0, &start_x, &start_y, &child);
    XQueryPointer(display, root, &root, &child, &press_x, &press_y, &unused, &unused, &mask);
    while (XQueryPointer(display, root, &root, &child, &x, &y, &unused, &unused, &mask) && (mask & Button1Mask)) {
        XMoveWindow(display, window, start_x + x - press_x, start_y + y - press_y);
        XFlush(display);
        usleep(10000);
    }
    XCloseDisplay(display);
    return 0;
}
