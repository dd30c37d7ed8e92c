/* Stand-in for user32.dll under Mono, built off Windows as libuser32.dll.so beside Launcher.exe
 * (Mono looks for user32.dll under that name). It has only what MainForm imports:
 * - RegisterWindowMessage: a fixed FNV-1a hash of the UTF-16 name folded into 0xC000..0xFFFF,
 *   so every process gets the same id for the same name, as on Windows.
 * - PostMessage: returns FALSE; no window message reaches another process here.
 * - ReleaseCapture: returns TRUE; there is no Win32 capture to release.
 * - SendMessage: returns 0; the caption-drag it is used for cannot move the Mono window.
 * The C# `bool` returns marshal as a 4-byte int. */
#include <stdint.h>

int RegisterWindowMessage(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    for (; *name; name++)
    {
        /* Both bytes of each UTF-16 unit, low first, as the name lies in memory on Windows. */
        h = (h ^ (*name & 0xFF)) * 16777619u;
        h = (h ^ (*name >> 8)) * 16777619u;
    }
    return 0xC000 + (int)(h % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
