/*
 * Stand-in for Windows' user32.dll, which Mono does not have. It holds the three calls that
 * Desktop.cs declares: the token field's hint, and restoring and focusing the VirtualHere window.
 * None of them has a window manager to talk to here, so each does nothing and reports success.
 */
#include <stdint.h>

intptr_t SendMessage(void *window, int message, intptr_t wParam, const void *lParam) { return 0; }
int ShowWindowAsync(void *window, int command) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
