/*
 * Declares the two user32 calls, FindWindow and PostMessage, which pass window handles as int.
 */
using System;
using System.Runtime.InteropServices;

namespace UCEmailSender
{
    static class W32
    {
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern int PostMessage(int hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
