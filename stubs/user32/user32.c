/* Stand-in for the Windows window manager calls (user32) that MainView imports: one window,
   whose handle, style, position, size and shown state are kept; each call is printed on
   standard error. Built as user32.dll.so and User32.dll.so beside the program. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WINDOW ((intptr_t)1)

static const char *title = "";
static int32_t style = 0x00CF0000; /* a framed, captioned window */
static int32_t x, y, width = 1024, height = 768;
static int32_t shown = 1; /* as ShowWindow's nCmdShow: 1 normal, 2 minimized */

intptr_t FindWindow(const char *className, const char *windowName)
{
    static char kept[256];
    if (windowName != NULL) {
        strncpy(kept, windowName, sizeof kept - 1);
        title = kept;
    }
    fprintf(stderr, "FindWindow %s -> %ld\n", title, (long)WINDOW);
    return WINDOW;
}

intptr_t SetWindowLong(intptr_t window, int32_t index, int32_t newLong)
{
    int32_t old = style;
    if (index == -16) /* GWL_STYLE */
        style = newLong;
    fprintf(stderr, "SetWindowLong %ld %d 0x%X (was 0x%X)\n", (long)window, index, newLong, old);
    return old;
}

int32_t SetWindowPos(intptr_t window, int32_t insertAfter, int32_t X, int32_t Y, int32_t cx, int32_t cy, uint32_t flags)
{
    x = X;
    y = Y;
    width = cx;
    height = cy;
    if (flags & 0x0040) /* SWP_SHOWWINDOW */
        shown = 1;
    fprintf(stderr, "SetWindowPos %d,%d %dx%d style 0x%X\n", x, y, width, height, style);
    return window == WINDOW;
}

int32_t ShowWindow(intptr_t window, int32_t cmdShow)
{
    int32_t wasVisible = shown != 0;
    shown = cmdShow;
    fprintf(stderr, "ShowWindow %ld %d%s\n", (long)window, cmdShow, cmdShow == 2 ? " minimized" : "");
    return wasVisible;
}

intptr_t GetForegroundWindow(void)
{
    return WINDOW;
}
