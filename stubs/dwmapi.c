/*
 * Stand-in for dwmapi.dll, not part of the library: the Windows compositor is a host that
 * Linux lacks, so these are the DWM functions that WindowsTitleBar declares, with its
 * signatures, done on Mono's X11 driver. Built into libdwmapi.so beside the assembly.
 */
#include <stdio.h>
#include <X11/Xatom.h>
#include "monox11.h"

/* Keeps the attribute on the window as a CARDINAL property named _DWMWA_<attribute>, where
 * xprop and the tests can read it back. */
int DwmSetWindowAttribute(Window window, int attribute, int *value, int size)
{
    Display *display = mono_display();
    if (display == NULL) {
        return 1;
    }

    char name[32];
    long item = *value;
    snprintf(name, sizeof name, "_DWMWA_%d", attribute);
    XChangeProperty(display, window, XInternAtom(display, name, False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&item, 1);
    return 0;
}

/* X has no compositor frame to extend into the client area. */
int DwmExtendFrameIntoClientArea(Window window, void *margins)
{
    return 0;
}
