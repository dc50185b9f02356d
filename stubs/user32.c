/*
 * Stand-in for the Windows user32 functions that Torridon Terminal calls and Mono's WinForms
 * lacks: LockWindowUpdate, GetScrollPos, SetScrollPos and PostMessageA (the Script Executor, on
 * every format and scroll), and SendMessage, which Mono answers itself until this library,
 * found first as libUSER32.DLL.so on LD_LIBRARY_PATH, shadows it.
 *
 * It keeps what it can hold: a scroll position per window and bar (a position set, or posted
 * with SB_THUMBPOSITION, is the one read back) and the one window whose drawing is locked.
 * The windows themselves are Mono's, so nothing is redrawn or scrolled on screen here.
 */
#include <stdint.h>

typedef int BOOL;

#define SB_HORZ 0
#define SB_VERT 1
#define SB_TOP 6
#define SB_THUMBPOSITION 4
#define WM_HSCROLL 0x114
#define WM_VSCROLL 0x115
#define MAX_WINDOWS 64

static struct {
    int32_t window;
    int position[2];
} scroll[MAX_WINDOWS];
static int windows;
static intptr_t locked; /* the window whose drawing is locked, 0 for none */

/* Handles are compared on their low 32 bits, as GetScrollPos is given them */
static int *position(intptr_t window, int bar)
{
    int i;
    for (i = 0; i < windows && scroll[i].window != (int32_t)window; i++)
        ;
    if (i == windows) {
        if (windows == MAX_WINDOWS)
            i = 0; /* full: reuse the oldest */
        else
            windows++;
        scroll[i].window = (int32_t)window;
        scroll[i].position[0] = scroll[i].position[1] = 0;
    }
    return &scroll[i].position[bar == SB_HORZ ? 0 : 1];
}

/* Only one window can be locked at a time; a null window unlocks */
BOOL LockWindowUpdate(intptr_t window)
{
    if (window && locked && locked != window)
        return 0;
    locked = window;
    return 1;
}

int GetScrollPos(int32_t window, int bar)
{
    return *position(window, bar);
}

/* Returns the previous position */
int SetScrollPos(intptr_t window, int bar, int pos, BOOL redraw)
{
    int *p = position(window, bar);
    int previous = *p;
    *p = pos;
    return previous;
}

static intptr_t message(intptr_t window, unsigned msg, uintptr_t wparam)
{
    if (msg == WM_VSCROLL || msg == WM_HSCROLL) {
        int *p = position(window, msg == WM_VSCROLL ? SB_VERT : SB_HORZ);
        if ((wparam & 0xFFFF) == SB_THUMBPOSITION)
            *p = (int)((wparam >> 16) & 0xFFFF);
        else if ((wparam & 0xFFFF) == SB_TOP)
            *p = 0;
    }
    return 0;
}

BOOL PostMessageA(intptr_t window, int msg, int wparam, int lparam)
{
    message(window, (unsigned)msg, (uint32_t)wparam);
    return 1;
}

intptr_t SendMessage(intptr_t window, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    return message(window, msg, wparam);
}
