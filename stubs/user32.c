/*
 * Stand-in for the Win32 user32 and kernel32 calls that src/Native.cs declares, for Linux, where
 * Mono loads it as libuser32.so and libkernel32.so beside the exe. There is no window manager to
 * command: it keeps each window's maximised or minimised state as ShowWindow sets it, answers
 * 96 DPI, knows no foreground window, and prints each call that acts on standard error.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct { uint32_t cbSize; void *hwnd; uint32_t dwFlags, uCount, dwTimeout; } FLASHWINFO;

/* One slot a window: its handle and 3 (maximised), 6 (minimised) or 0 (normal). */
static struct { void *hwnd; int show; } windows[64];
static uint32_t execution = 0x80000000u;

static int *state(void *hwnd)
{
    for (int i = 0; i < 64; i++)
        if (windows[i].hwnd == hwnd || !windows[i].hwnd) { windows[i].hwnd = hwnd; return &windows[i].show; }
    return &windows[63].show;
}

int IsZoomed(void *hwnd) { return *state(hwnd) == 3; }
int IsIconic(void *hwnd) { return *state(hwnd) == 6; }

int ShowWindow(void *hwnd, int cmd)
{
    fprintf(stderr, "user32 ShowWindow(%p, %d)\n", hwnd, cmd);
    int *s = state(hwnd);
    if (cmd == 3 || cmd == 6) *s = cmd;
    else if (cmd == 9) *s = 0;
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    fprintf(stderr, "user32 SetWindowPos(%p, %p, %d, %d, %d, %d, 0x%x)\n", hwnd, after, x, y, cx, cy, flags);
    return 1;
}

uint32_t GetDpiForWindow(void *hwnd) { return 96; }
uint32_t GetDpiForSystem(void) { return 96; }
/* SM_CYFRAME (33) and SM_CXPADDEDBORDER (92) are 4 pixels at 96 DPI, scaled with it. */
int GetSystemMetricsForDpi(int index, uint32_t dpi) { return index == 33 || index == 92 ? (int)(4 * dpi / 96) : 0; }

int ReleaseCapture(void) { fprintf(stderr, "user32 ReleaseCapture()\n"); return 1; }

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "user32 SendMessage(%p, 0x%x, %ld, %ld)\n", hwnd, msg, (long)wparam, (long)lparam);
    return 0;
}

void *GetForegroundWindow(void) { return 0; }

int FlashWindowEx(FLASHWINFO *info)
{
    fprintf(stderr, "user32 FlashWindowEx(%p, 0x%x)\n", info->hwnd, info->dwFlags);
    return 0;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = execution;
    execution = flags;
    fprintf(stderr, "kernel32 SetThreadExecutionState(0x%x)\n", flags);
    return before;
}
