/*
 * Stand-in support, not part of the library: gives the user32 and dwmapi stand-ins the X
 * connection of Mono's WinForms driver, read through Mono's embedding API.
 *
 * Mono buffers its own X requests, so a request made on a second connection could reach the
 * server before Mono's and be undone by them; every request therefore goes through Mono's own.
 */
#ifndef MONOX11_H
#define MONOX11_H

#include <X11/Xlib.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>

/* Finds a class of System.Windows.Forms, which Mono has loaded once any form exists. */
static MonoClass *forms_class(const char *name)
{
    MonoImage *image = mono_image_loaded("System.Windows.Forms");
    return image ? mono_class_from_name(image, "System.Windows.Forms", name) : NULL;
}

/* Returns Mono's display (the static field XplatUIX11.DisplayHandle), or NULL before it opens. */
static Display *mono_display(void)
{
    Display *display = NULL;
    MonoClass *driver = forms_class("XplatUIX11");
    if (driver != NULL) {
        MonoClassField *field = mono_class_get_field_from_name(driver, "DisplayHandle");
        mono_field_static_get_value(mono_class_vtable(mono_domain_get(), driver), field, &display);
    }

    return display;
}

#endif
