/* Stand-in for Windows' user32.dll: the two calls the add-ins make to write Revit's status bar.
 * There is no Revit window here, so no status bar is ever found and nothing is written. */
#include <stddef.h>

void *FindWindowEx(void *parent, void *childAfter, const void *className, const void *windowName)
{
    return NULL;
}

int SetWindowText(void *window, const void *text)
{
    return window != NULL;
}
