using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UCEmailSender.Tests
{
    /// <summary>
    /// Starts the program as its Main does, on a thread of its own, and watches the trace lines
    /// and the messages that it posts to ServerManager (printed by stubs/user32.c on stdout).
    /// </summary>
    class RunningProgram : TraceListener
    {
        public const string RegKey = @"Software\RenriRen\UCEmailSender";
        static readonly string PostedFile = Path.GetTempFileName();
        static readonly FileStream Stdout = RedirectStdout(); // kept open for the whole run

        [DllImport("libc")]
        static extern int dup2(int oldfd, int newfd);

        static FileStream RedirectStdout()
        {
            FileStream file = new FileStream(PostedFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
            return file;
        }

        static RunningProgram s_last = null;
        readonly List<string> m_traced = new List<string>();
        readonly int m_nPostedBefore = PostedLines().Length;
        readonly Thread m_thread;
        public readonly FormMain Form;

        /// <summary>
        /// A new start with trace on and no stored settings unless keepRegistry. It waits for the
        /// start's report to ServerManager unless secondInstance.
        /// </summary>
        public RunningProgram(bool keepRegistry = false, bool secondInstance = false)
        {
            // A test that failed halfway leaves its program running: it is ended here. The named
            // mutex that its FormMain_Load made is then freed, as the end of its process would.
            if (s_last != null)
            {
                if (s_last.m_thread.IsAlive)
                    s_last.Form.BeginInvoke((MethodInvoker)s_last.Form.Close);
                s_last.m_thread.Join(30000);
                Trace.Listeners.Remove(s_last);
                Mutex mutex = (Mutex)typeof(FormMain).GetField("m_mutex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s_last.Form);
                if (mutex != null)
                    mutex.Dispose();
            }
            s_last = this;
            GC.Collect();
            GC.WaitForPendingFinalizers();

            if (!keepRegistry)
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
                FormMain.EnableTrace = true;
            }
            Trace.Listeners.Add(this);
            m_thread = new Thread(() => typeof(FormMain).Assembly.EntryPoint.Invoke(null, null));
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            WaitFor(() => Application.OpenForms.OfType<FormMain>().Any());
            Form = Application.OpenForms.OfType<FormMain>().First();
            if (!secondInstance)
                WaitForPosted(1);
        }

        public override void Write(string message) { WriteLine(message); }
        public override void WriteLine(string message) { lock (m_traced) m_traced.Add(message); }

        public int TraceCount(string line)
        {
            lock (m_traced) return m_traced.Count(l => l == line);
        }

        public void WaitForTrace(string line, int count = 1)
        {
            WaitFor(() => TraceCount(line) >= count);
        }

        static string[] PostedLines()
        {
            using (StreamReader reader = new StreamReader(new FileStream(PostedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The lParam of each connection message posted to ServerManager since this start.</summary>
        public int[] PostedConnectionInfo()
        {
            return PostedLines().Skip(m_nPostedBefore)
                .Where(l => l.StartsWith("ServerManager: message 1224, wParam 6, lParam "))
                .Select(l => int.Parse(l.Substring(l.LastIndexOf(' ') + 1))).ToArray();
        }

        public void WaitForPosted(int lParam, int count = 1)
        {
            WaitFor(() => PostedConnectionInfo().Count(p => p == lParam) >= count);
        }

        public MenuItem ServerMenu(string text)
        {
            return Form.Menu.MenuItems["MenuServer"].MenuItems.Cast<MenuItem>().First(m => m.Text == text);
        }

        public MenuItem TraceMenu
        {
            get { return Form.Menu.MenuItems["MenuTrace"].MenuItems["EnableTrace"]; }
        }

        public void Click(MenuItem item)
        {
            Form.Invoke((MethodInvoker)(() => item.PerformClick()));
        }

        /// <summary>Waits until the program has ended after what ended it.</summary>
        public void WaitForEnd()
        {
            Assert.True(m_thread.Join(30000), "the program did not end");
        }

        public void Exit()
        {
            Click(ServerMenu("E&xit"));
            WaitForEnd();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out");
        }
    }

    /// <summary>The database ucdatabase that the worker reads, as db/schema.sql makes it.</summary>
    static class Db
    {
        public const string EncodedPassword = "4A5C5A4B5C4D"; // "secret" with key 12345

        public static object Query(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection("Server=127.0.0.1;User Id=postgres;Password=<db-password>;Database=ucdatabase"))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i]);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Empties the tables and stores the settings and the SMTP server on smtpPort.</summary>
        public static void Reset(int enableSending, int retryCount, int smtpPort)
        {
            Query("TRUNCATE limitrestriction, email_smtp_server, userinf, email_sendresult, email_useradded RESTART IDENTITY");
            Query("INSERT INTO limitrestriction VALUES ('147', @p0), ('148', @p1), ('149', 1)", enableSending, retryCount);
            Query("INSERT INTO email_smtp_server VALUES ('127.0.0.1', @p0, 'sender', @p1, 0, 0, 'sender@example.com')", smtpPort, EncodedPassword);
        }

        /// <summary>Adds a user and a queued record of kind (1, new account) for them; returns the record's key.</summary>
        public static int Queue(string userID, string firstName, string email, int kind = 1)
        {
            int userKey = (int)Query("INSERT INTO userinf (user_id, first_name, email_address1) VALUES (@p0, @p1, @p2) RETURNING user_key", userID, firstName, email);
            return (int)Query("INSERT INTO email_sendresult (kind, client_key) VALUES (@p0, @p1) RETURNING result_key", kind, userKey);
        }

        public static int State(int resultKey)
        {
            return (int)Query("SELECT current_state FROM email_sendresult WHERE result_key = @p0", resultKey);
        }

        public static int Trials(int resultKey)
        {
            return (int)Query("SELECT number_of_trial FROM email_sendresult WHERE result_key = @p0", resultKey);
        }
    }
}
