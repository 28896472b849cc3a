/*
 * Runs the application's message loop with a new FormMain as its window.
 */
using System;
using System.Windows.Forms;

namespace UCEmailSender
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormMain());
        }
    }
}
