/* Stand-in for user32.dll's window functions that SignalStudio.Models calls through DllImport (NativeMethods, for
 * WindowHelper: EnumWindows, GetWindowTextLength, GetWindowText, SetWindowText): the top-level windows of this machine's
 * window system, the X display named by DISPLAY (Xvfb under xvfb-run), through Xlib. A window handle is the X window id;
 * a window's text is its title (_NET_WM_NAME in UTF-8, else WM_NAME), handed over as UTF-16 as user32's wide
 * functions do. The top-level windows are the children of the root window; a child without a title (a window
 * manager's frame) stands for the titled windows inside it. Without a display there are no windows. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumWindowProc)(void *hwnd, int lParam);

static Display *display;

static int IgnoreError(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    return 0;
}

/* the connection to the display, opened once; errors of this connection (a window that has gone) are ignored */
static Display *Connection(void)
{
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
    }

    return display;
}

/* the title of a window in UTF-8 (malloc'd), or NULL when it has none */
static char *Title(Display *d, Window w)
{
    XErrorHandler old = XSetErrorHandler(IgnoreError);
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *result = NULL;
    Atom name = XInternAtom(d, "_NET_WM_NAME", False), utf8 = XInternAtom(d, "UTF8_STRING", False);

    if (XGetWindowProperty(d, w, name, 0, 65536, False, utf8, &type, &format, &count, &after, &data) == Success
        && data != NULL && type == utf8 && format == 8)
    {
        result = strndup((const char *)data, count);
    }

    if (data != NULL)
    {
        XFree(data);
    }

    if (result == NULL)
    {
        char *text = NULL;
        if (XFetchName(d, w, &text) && text != NULL)
        {
            /* WM_NAME is Latin-1: each byte is a code point */
            size_t n = strlen(text), k = 0;
            result = malloc(2 * n + 1);
            for (size_t i = 0; i < n; i++)
            {
                unsigned char c = (unsigned char)text[i];
                if (c < 0x80)
                {
                    result[k++] = (char)c;
                }
                else
                {
                    result[k++] = (char)(0xC0 | (c >> 6));
                    result[k++] = (char)(0x80 | (c & 0x3F));
                }
            }

            result[k] = 0;
            XFree(text);
        }
    }

    XSync(d, False);
    XSetErrorHandler(old);
    return result;
}

/* UTF-8 to UTF-16; returns the number of code units, writing at most max of them when out is not NULL */
static int ToUtf16(const char *s, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p)
    {
        uint32_t c;
        if (*p < 0x80)
        {
            c = *p++;
        }
        else if ((*p & 0xE0) == 0xC0 && p[1])
        {
            c = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F);
            p += 2;
        }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2])
        {
            c = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
            p += 3;
        }
        else if ((*p & 0xF8) == 0xF0 && p[1] && p[2] && p[3])
        {
            c = ((p[0] & 0x07) << 18) | ((p[1] & 0x3F) << 12) | ((p[2] & 0x3F) << 6) | (p[3] & 0x3F);
            p += 4;
        }
        else
        {
            c = 0xFFFD;
            p++;
        }

        if (c >= 0x10000)
        {
            if (out != NULL && n + 1 < max)
            {
                out[n] = (uint16_t)(0xD800 | ((c - 0x10000) >> 10));
                out[n + 1] = (uint16_t)(0xDC00 | ((c - 0x10000) & 0x3FF));
            }

            n += 2;
        }
        else
        {
            if (out != NULL && n < max)
            {
                out[n] = (uint16_t)c;
            }

            n++;
        }
    }

    return n;
}

/* UTF-16 (NUL-terminated) to UTF-8 (malloc'd) */
static char *ToUtf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }

    char *out = malloc(4 * n + 1), *q = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }

        if (c < 0x80)
        {
            *q++ = (char)c;
        }
        else if (c < 0x800)
        {
            *q++ = (char)(0xC0 | (c >> 6));
            *q++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *q++ = (char)(0xE0 | (c >> 12));
            *q++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *q++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *q++ = (char)(0xF0 | (c >> 18));
            *q++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *q++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *q++ = (char)(0x80 | (c & 0x3F));
        }
    }

    *q = 0;
    return out;
}

/* calls back for the titled windows under a window; returns 0 when the callback stopped the enumeration */
static int Enumerate(Display *d, Window parent, EnumWindowProc callback, int lParam, int depth)
{
    Window root, up, *children = NULL;
    unsigned int count = 0;
    int go = 1;
    XErrorHandler old = XSetErrorHandler(IgnoreError);
    Status status = XQueryTree(d, parent, &root, &up, &children, &count);
    XSync(d, False);
    XSetErrorHandler(old);
    if (!status)
    {
        return 1;
    }

    for (unsigned int i = 0; i < count && go; i++)
    {
        char *title = Title(d, children[i]);
        if (title != NULL)
        {
            free(title);
            go = callback((void *)(uintptr_t)children[i], lParam);
        }
        else if (depth == 0)
        {
            go = Enumerate(d, children[i], callback, lParam, 1);
        }
    }

    if (children != NULL)
    {
        XFree(children);
    }

    return go;
}

int EnumWindows(EnumWindowProc callback, void *lParam)
{
    Display *d = Connection();
    if (d == NULL || callback == NULL)
    {
        return 1;
    }

    Enumerate(d, DefaultRootWindow(d), callback, (int)(intptr_t)lParam, 0);
    return 1;
}

int GetWindowTextLength(void *hWnd)
{
    Display *d = Connection();
    if (d == NULL || hWnd == NULL)
    {
        return 0;
    }

    char *title = Title(d, (Window)(uintptr_t)hWnd);
    int n = title == NULL ? 0 : ToUtf16(title, NULL, 0);
    free(title);
    return n;
}

int GetWindowText(void *hWnd, uint16_t *text, int maxCount)
{
    Display *d = Connection();
    if (text == NULL || maxCount <= 0)
    {
        return 0;
    }

    text[0] = 0;
    if (d == NULL || hWnd == NULL)
    {
        return 0;
    }

    char *title = Title(d, (Window)(uintptr_t)hWnd);
    if (title == NULL)
    {
        return 0;
    }

    int n = ToUtf16(title, text, maxCount - 1);
    free(title);
    if (n > maxCount - 1)
    {
        n = maxCount - 1;
    }

    text[n] = 0;
    return n;
}

int SetWindowText(void *hWnd, const uint16_t *text)
{
    Display *d = Connection();
    if (d == NULL || hWnd == NULL || text == NULL)
    {
        return 0;
    }

    char *title = ToUtf8(text);
    Window w = (Window)(uintptr_t)hWnd;
    XErrorHandler old = XSetErrorHandler(IgnoreError);
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), XInternAtom(d, "UTF8_STRING", False), 8,
                    PropModeReplace, (const unsigned char *)title, (int)strlen(title));
    XStoreName(d, w, title);
    XSync(d, False);
    XSetErrorHandler(old);
    free(title);
    return 1;
}
