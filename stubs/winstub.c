/* Stand-in for the Windows API (user32, gdi32, dwmapi, shell32) as src/Native.cs declares it.
   Not Windows: each function does only what its caller needs to go on. Calls whose effect a
   tester wants to see are appended as one line to the file named by WINSTUB_LOG.
   Mapped in by the Mono config that stubs/setup.sh writes (MONO_CONFIG). */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;

static void record(const char *fmt, ...)
{
    const char *path = getenv("WINSTUB_LOG");
    FILE *f;
    va_list ap;
    if (!path || !(f = fopen(path, "a"))) return;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

int SetProcessDPIAware(void) { return 1; }

/* Strings come as UTF-8 (CharSet.Auto under Mono). */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, const char *lparam) { return 0; }

intptr_t SendMessageTimeout(void *hwnd, int msg, intptr_t wparam, const char *lparam, int flags, int timeout, intptr_t *result)
{
    record("SendMessageTimeout %d %s", msg, lparam ? lparam : "");
    if (result) *result = 0;
    return 1;
}

int SystemParametersInfo(int action, int param, const char *value, int winini)
{
    record("SystemParametersInfo %d %s", action, value ? value : "");
    return 1;
}

/* Device contexts are plain tokens: nothing is drawn on a screen here. */
void *GetDC(void *hwnd) { return (void *)1; }
int ReleaseDC(void *hwnd, void *hdc) { return 1; }
void *CreateCompatibleDC(void *hdc) { return (void *)2; }
void *SelectObject(void *hdc, void *obj) { return 0; }
int DeleteObject(void *obj) { return 1; }
int DeleteDC(void *hdc) { return 1; }

int UpdateLayeredWindow(void *hwnd, void *hdcDst, POINT *dst, SIZE *size, void *hdcSrc, POINT *src, int key, void *blend, int flags)
{
    record("UpdateLayeredWindow %d %d %d %d", dst ? dst->x : 0, dst ? dst->y : 0, size ? size->cx : 0, size ? size->cy : 0);
    return 1;
}

int DwmSetWindowAttribute(void *hwnd, int attr, int *value, int size) { return 0; }

/* No known folders here: E_FAIL, so the caller uses its own fallback. */
int SHGetKnownFolderPath(void *rfid, unsigned flags, void *token, void **path)
{
    if (path) *path = 0;
    return (int)0x80004005u;
}
