/* Stand-in for the two user32.dll calls that FormMain makes (FindWindow, PostMessage) and for
 * the ServerManager window, for machines without Windows. Built as libuser32.so, which Mono
 * loads for DllImport("user32.dll"). The only window is the one named "ServerManager"; a
 * message posted to it is printed on one line of stdout. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define SERVERMANAGER_HWND 1

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return (lpWindowName != NULL && strcmp(lpWindowName, "ServerManager") == 0) ? SERVERMANAGER_HWND : 0;
}

int PostMessage(int hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
    if (hWnd != SERVERMANAGER_HWND)
        return 0;
    printf("ServerManager: message %u, wParam %ld, lParam %ld\n", Msg, (long)wParam, (long)lParam);
    fflush(stdout);
    return 1;
}
