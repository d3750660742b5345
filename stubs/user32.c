/* Stand-in for Windows' user32.dll SendMessage, for running under Mono (not part of the program).
   Mono's text box has no native edit control, so the cue-banner message (EM_SETCUEBANNER) that
   UiX.SetCue sends has nothing to reach: this answers 0, "not handled", as Windows does for a
   message a window does not know. */
#include <stdint.h>

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
