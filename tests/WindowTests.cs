/*
 * Drives FormMain as a user and ServerManager would: clicks on its Server and Trace menus, answers
 * to its configuration dialog, and WM_SERVERMANAGER_CONTROL messages handed to its WndProc. Each
 * action runs on the form's own thread through Invoke or BeginInvoke. Results are read from trace
 * lines, from the posted connection reports, from the database and from the program's key under
 * HKCU. The helpers find controls by name, so renaming a control in FormConfig breaks them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using netDumbster.smtp;
using Xunit;

namespace UCEmailSender.Tests
{
    /// <summary>FormMain's jobs, through its menus and messages, as Program starts it.</summary>
    public class WindowTests
    {
        [Fact]
        public void StopServerIdlesTheWorkerAndStartServerWakesIt()
        {
            // This class has no fixture that starts a sink, so this test opens its own.
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(SendingTests.SmtpPort))
            {
                Db.Reset(1, 5, SendingTests.SmtpPort);
                RunningProgram program = new RunningProgram();
                // A pass over the empty queue shows the worker is running before Stop Server is
                // clicked.
                program.WaitForTrace("We have 0 record(s) in the table, emailtosend.");

                // Stop Server is clicked twice. Each click brings one idle pass, and the record
                // queued between the two clicks stays at state 0.
                program.Click(program.ServerMenu("St&op Server"));
                program.WaitForTrace("DoWork() - inside loop - Doing nothing");
                int key = Db.Queue("jdoe", "John", "john@example.com");
                program.Click(program.ServerMenu("St&op Server"));
                program.WaitForTrace("DoWork() - inside loop - Doing nothing", 2);
                Assert.Equal(0, Db.State(key));

                program.Click(program.ServerMenu("S&tart Server"));
                RunningProgram.WaitFor(() => Db.State(key) == 2);
                program.Exit();
                // The reports come in order: 1 at the start, 0 after each Stop Server, 1 on Start
                // Server and 0 on Exit.
                Assert.Equal(new[] { 1, 0, 0, 1, 0 }, program.PostedConnectionInfo());
            }
        }

        /// <summary>
        /// Opens the configuration dialog, answers it with onDialog, and returns once FormMain has
        /// taken the answer.
        /// </summary>
        static void Configure(RunningProgram program, Action<FormConfig> onDialog)
        {
            // The click does not return until the dialog is closed, so it is begun here and waited
            // for with EndInvoke at the end.
            IAsyncResult click = program.Form.BeginInvoke((MethodInvoker)(() => program.ServerMenu("Server &Configuration").PerformClick()));
            // Waits until the dialog is shown, not just created, before its controls are touched.
            RunningProgram.WaitFor(() => Application.OpenForms.OfType<FormConfig>().Any(f => f.Visible));
            FormConfig dialog = Application.OpenForms.OfType<FormConfig>().First();
            dialog.Invoke((MethodInvoker)(() => onDialog(dialog)));
            program.Form.EndInvoke(click);
        }

        static string Shown(FormConfig dialog)
        {
            // Find searches nested controls as well, and [0] needs each named control to exist.
            return string.Join(" ", new[] { "txtDBIPAddr", "txtSMTPHost", "txtSMTPPort", "txtSMTPID", "txtEmail" }
                .Select(name => dialog.Controls.Find(name, true)[0].Text));
        }

        static void Answer(FormConfig dialog, string dbIPAddr, string button)
        {
            // The address is set before the button is clicked, so that OK has a value to take.
            dialog.Controls.Find("txtDBIPAddr", true)[0].Text = dbIPAddr;
            ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
        }

        [Fact]
        public void ConfigurationShowsTheWorkersSettingsAndTakesTheDBAddressOnOK()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();
            program.WaitForTrace("return_email_address: sender@example.com");
            string shown = null;

            Configure(program, dialog => { shown = Shown(dialog); Answer(dialog, "localhost", "btnCancel"); });
            Assert.Equal("127.0.0.1 127.0.0.1 2526 sender sender@example.com", shown);
            Configure(program, dialog => { shown = Shown(dialog); Answer(dialog, "127.0.0.2", "btnOK"); });
            Assert.StartsWith("127.0.0.1 ", shown);
            Configure(program, dialog => { shown = Shown(dialog); Answer(dialog, "", "btnCancel"); });
            Assert.StartsWith("127.0.0.2 ", shown);

            // The worker's next pass connects to the new address, where no database listens.
            program.Click(program.ServerMenu("S&tart Server"));
            program.WaitForTrace("SQL: [Server=127.0.0.2]");
            program.Exit();
            // The address taken on OK is found under Settings once the program has ended.
            Assert.Equal("127.0.0.2", Registry.CurrentUser.OpenSubKey(RunningProgram.RegKey + @"\Settings").GetValue("DBIPAddr"));
        }

        [Fact]
        public void EnableTraceTogglesItsCheckMarkAndTheTraceLines()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();
            // RunningProgram turned EnableTrace on, so the item starts checked.
            Assert.True(program.TraceMenu.Checked);

            program.Click(program.TraceMenu);
            Assert.False(program.TraceMenu.Checked);
            program.Click(program.ServerMenu("S&tart Server"));
            // With trace off, the pass writes no trace line, so the count stays at 0.
            Assert.Equal(0, program.TraceCount("Starting service..."));

            program.Click(program.TraceMenu);
            Assert.True(program.TraceMenu.Checked);
            program.Click(program.ServerMenu("S&tart Server"));
            // Only the pass made with trace on adds the line.
            Assert.Equal(1, program.TraceCount("Starting service..."));
            program.Exit();
        }

        [Fact]
        public void ExitStoresTheSettingsThatTheNextStartRestores()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();
            // The form is moved and resized on its own thread, so Exit stores these bounds.
            program.Form.Invoke((MethodInvoker)(() => program.Form.SetBounds(40, 50, 300, 310)));
            program.Exit();

            RegistryKey settings = Registry.CurrentUser.OpenSubKey(RunningProgram.RegKey + @"\Settings");
            // EnableTrace is stored as 1, and DBIPAddr holds the address in use.
            Assert.Equal(new object[] { 40, 50, 300, 310, 1, "127.0.0.1" },
                new[] { "X", "Y", "Width", "Height", "EnableTrace", "DBIPAddr" }.Select(n => settings.GetValue(n)));

            // Turned off here, so that only the restored setting can make the checks below pass.
            FormMain.EnableTrace = false;
            // keepRegistry keeps the stored settings and leaves EnableTrace as it was set above.
            program = new RunningProgram(keepRegistry: true);
            Assert.Equal(new System.Drawing.Rectangle(40, 50, 300, 310), program.Form.Bounds);
            Assert.True(FormMain.EnableTrace);
            Assert.True(program.TraceMenu.Checked);
            program.Exit();
        }

        static void SendServerManagerControl(RunningProgram program, int wParam)
        {
            // WndProc is not public, so it is called through reflection, which hands the message
            // to it on the form's thread without the window's queue.
            MethodInfo wndProc = typeof(FormMain).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            program.Form.Invoke((MethodInvoker)(() => wndProc.Invoke(program.Form,
                new object[] { Message.Create(program.Form.Handle, FormMain.WM_SERVERMANAGER_CONTROL, (IntPtr)wParam, IntPtr.Zero) })));
        }

        [Fact]
        public void ServerManagerControlFiveStopsAndClosesAndAnotherIsOnlyLogged()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();

            // A wParam other than WPARAM_STOPNCLOSE, here 3, is only traced, and the form stays
            // visible.
            SendServerManagerControl(program, 3);
            Assert.Equal(1, program.TraceCount("Received : Message = WM_SERVERMANAGER_CONTROL(0x0400 + 103), wParam = 3"));
            Assert.True(program.Form.Visible);

            // This wParam makes the program report 0 and end.
            SendServerManagerControl(program, FormMain.WPARAM_STOPNCLOSE);
            program.WaitForEnd();
            Assert.Equal(new[] { 1, 0 }, program.PostedConnectionInfo());
            Assert.Equal(1, program.TraceCount("DoWork() - outside loop"));
        }

        [Fact]
        public void SendEventToFormMainReachesItsHandler()
        {
            Db.Reset(0, 5, SendingTests.SmtpPort);
            RunningProgram program = new RunningProgram();

            // Called from the test thread rather than through Invoke, and each message's handler
            // writes its trace line once.
            program.Form.SendEventToFormMain((int)FormMain.MainEventMessage.MEM_START, 0);
            program.Form.SendEventToFormMain((int)FormMain.MainEventMessage.MEM_STOP, 0);
            Assert.Equal(1, program.TraceCount("Starting this service..."));
            Assert.Equal(1, program.TraceCount("Stop this service..."));
            program.Exit();
        }
    }
}
