/*
 * Checks FormMain's start and end as Program runs it: the two menus it shows, the connection
 * reports it posts to ServerManager, and a second instance that finds the named mutex held. That
 * instance shows a window other than FormMain, and after it is closed the program ends without
 * posting or writing its registry key. In both tests the worker's loop is left once.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace UCEmailSender.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartsWithItsMenusAndClosesWithItsWorkerStopped()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();

            Assert.Equal(new[] { "&Server", "&Trace" }, program.Form.Menu.MenuItems.Cast<System.Windows.Forms.MenuItem>().Select(m => m.Text));
            // The constructor already waited for this report with lParam 1.
            Assert.Equal(new[] { 1 }, program.PostedConnectionInfo());

            program.Exit();
            // Exit adds a report with lParam 0 after the first one.
            Assert.Equal(new[] { 1, 0 }, program.PostedConnectionInfo());
            Assert.Equal(1, program.TraceCount("DoWork() - outside loop"));
        }

        [Fact]
        public void ASecondInstanceTellsAndEndsWithoutReportingOrStoring()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program;
            // The test thread takes the named mutex first, so the program started next finds it
            // already owned.
            using (Mutex first = new Mutex(true, "Global\\UC Email Sender")) // as the first instance holds it
            {
                program = new RunningProgram(secondInstance: true);
                RunningProgram.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => !(f is FormMain)));
                Form message = Application.OpenForms.Cast<Form>().First(f => !(f is FormMain));
                // The window is closed on its own thread, and only then can the program go on to
                // end.
                message.Invoke((MethodInvoker)message.Close);
                program.WaitForEnd();
                // A mutex must be released by the thread that owns it, so this runs here, before
                // the using block disposes it.
                first.ReleaseMutex();
            }

            Assert.Empty(program.PostedConnectionInfo());
            Assert.Null(Registry.CurrentUser.OpenSubKey(RunningProgram.RegKey));
            Assert.Equal(1, program.TraceCount("DoWork() - outside loop"));
        }
    }
}
