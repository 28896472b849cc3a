/*
 * Main window of the email sender: it allows one running instance, restores its window bounds,
 * trace flag and database address from the current user's registry, and switches a background
 * worker between idle and active. The constructor builds the menus and starts the worker thread
 * idle; Load claims the named mutex, restores settings and starts the service. Starting and
 * stopping flip the worker's do-nothing flag and post the new connection state to a window named
 * ServerManager, which can in turn ask this form to close through a custom window message. Closing
 * stops the service, joins the worker and saves settings.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows.Forms;

using System.Diagnostics;
using AMS.Profile; // For profile handling
using Microsoft.Win32; // For Win32 RegistryKey or Registry

namespace UCEmailSender
{
    public partial class FormMain : Form
    {
        #region constant & value
        public const int SC_CLOSE = 0xF060;
        public const string TITLE = "UC Email Sender";
        public const string ServerManagerWindowName = "ServerManager";
        public const int WM_CLOSE = 0x0010;
        public const int WM_SYSCOMMAND = 0x0112;
        public const Int32 WM_USER = 0x400;
        /// <summary>
        /// Custom messages sit above WM_USER: this one is 0x400 + 103 = 1127 and is received; the
        /// connection-info message below is 0x400 + 200 = 1224 and is posted.
        /// </summary>
        public const Int32 WM_SERVERMANAGER_CONTROL = WM_USER + 103;
        public const Int32 WM_USER_CONNECTION_INFO = WM_USER + 200;
        /// <summary>
        /// WParam code in a server-manager control message asking this application to stop and
        /// close.
        /// </summary>
        public const int WPARAM_STOPNCLOSE = 5;

        private AMS.Profile.Registry RegServerManager = new AMS.Profile.Registry(Microsoft.Win32.Registry.CurrentUser, @"Software\RenriRen\ServerManager");
        /// <summary>
        /// Holds this application's settings, always under the Settings section.
        /// </summary>
        private AMS.Profile.Registry RegEmailSender = new AMS.Profile.Registry(Microsoft.Win32.Registry.CurrentUser, @"Software\RenriRen\UCEmailSender");
        private const string RegSection = "Settings";

        /// <summary>
        /// Static so FormConfig can check it before tracing; saved to the registry as 1 or 0.
        /// </summary>
        public static bool EnableTrace = false;
        public string m_szDBIPAddr = "127.0.0.1";
        public string m_szSmtpHost = "smtp.mail.com";
        public int m_nSmtpPort = 25;
        public string m_szSmtpID = "anonymous";
        public string m_szSmtpPassword = "";
        public bool m_bSmtpSpa = false;
        /// <summary>
        /// SSL mode code reported by the worker; compared with MainWorker.SSL values to decide
        /// which configuration checkbox is ticked.
        /// </summary>
        public int m_nSSL = 0;
        public string m_szEmail = "anonymous@mail.com";

        // about workerThread
        MainWorker m_workerObject = new MainWorker();
        Thread m_workerThread = null;
        // The single-instance mutex, kept while this instance runs; null in a second instance.
        Mutex m_mutex = null;

        public enum ConnectionResult
        {
            CONNECTION_NO = 0,
            CONNECTION_OK = 1,
            CONNECTION_END = 2
        };
        public enum ServerNumber
        {
            NUMBER_POSTGRESQL = 0,
            NUMBER_GATEWAY,
            NUMBER_CHATTING,
            NUMBER_DIRECTORY,
            NUMBER_DIAGNOSIS,
            NUMBER_IMRPRES,
            /// <summary>
            /// Seventh member, so its value is 6, the wParam sent in both connection-info messages.
            /// </summary>
            NUMBER_EMAILSENDER,
            NUMBER_DBMANAGER,
            NUMBER_END
        };

        // event handling from other class
        public enum MainEventMessage
        {
            MEM_NULL = 0,
            MEM_START,
            MEM_STOP,
            MEM_END
        };
        public enum MainEventPara1
        {
            MEP1_NULL = 0,
            MEP1_S1,
            MEP1_S2,
            MEP1_S3,
            MEP1_END
        };
        #endregion

        // Event Handling From Other Class
        public event FormMainEventHandler OnFormMainEvent;

        /// <summary>
        /// Invokes the handlers synchronously on the calling thread; copying the delegate first
        /// keeps a concurrent unsubscribe from nulling it between the check and the call.
        /// </summary>
        public void SendEventToFormMain(int msg, int p1)
        {
            FormMainEventArgs e = new FormMainEventArgs(msg, p1);
            FormMainEventHandler handler = OnFormMainEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region constructor & main routine
        public FormMain()
        {
            InitializeComponent();
            InitializeGui();
            InitializeCommonEventHandlers();
            // The worker thread starts here, before Load, but idle; StartService in Load is what
            // activates it.
            InitializeVariables();
 
        }

        private void InitializeGui()
        {
            this.Text = TITLE;
            InitializeMenus();
        }


        private void InitializeMenus()
        {
            System.Windows.Forms.MenuItem Menu_Server = null;
            System.Windows.Forms.MenuItem Menu_Trace = null;
            this.Menu = new System.Windows.Forms.MainMenu();

            // Server Menu
            Menu_Server = new System.Windows.Forms.MenuItem("&Server");
            Menu_Server.Name = "MenuServer";
            this.Menu.MenuItems.Add(Menu_Server);
            Menu.MenuItems["MenuServer"].MenuItems.Add(
                new MenuItem("S&tart Server", new System.EventHandler(this.MenuServerStartServer_Click)));
            Menu.MenuItems["MenuServer"].MenuItems.Add(
                new MenuItem("St&op Server", new System.EventHandler(this.MenuServerStopServer_Click)));
            Menu.MenuItems["MenuServer"].MenuItems.Add("-");
            Menu.MenuItems["MenuServer"].MenuItems.Add(
                new MenuItem("Server &Configuration", new System.EventHandler(this.MenuServerServerConfiguration_Click)));
            Menu.MenuItems["MenuServer"].MenuItems.Add("-");
            Menu.MenuItems["MenuServer"].MenuItems.Add(
                new MenuItem("E&xit", new System.EventHandler(delegate(object obj, EventArgs ea)
                {
                    // Close runs the same FormClosing and FormClosed path as any other close.
                    Close();
                }), System.Windows.Forms.Shortcut.CtrlX));

            // Trace Menu
            Menu_Trace = new System.Windows.Forms.MenuItem("&Trace");
            Menu_Trace.Name = "MenuTrace";
            this.Menu.MenuItems.Add(Menu_Trace);
            // Named so RestoreConfigFromRegistry can find this item by key and match its tick to
            // the restored flag.
            MenuItem Menu_EnableTrace = new MenuItem("&Enable Trace");
            Menu_EnableTrace.Name = "EnableTrace";
            Menu_EnableTrace.Checked = EnableTrace;
            Menu_EnableTrace.Click += new System.EventHandler(this.MenuTraceEnableTrace_Click);
            Menu.MenuItems["MenuTrace"].MenuItems.Add(Menu_EnableTrace);

        }

        private void MenuServerStartServer_Click(object obj, EventArgs ea)
        {
            if (EnableTrace) Hlp.DbgOut("Starting service...");
            StartService();
        }
        private void MenuServerStopServer_Click(object obj, EventArgs ea)
        {
            if (EnableTrace) Hlp.DbgOut("Stopping service...");
            StopService();
        }
        private void MenuServerServerConfiguration_Click(object obj, EventArgs ea)
        {
            FormConfig confForm = new FormConfig();

            // Refreshes the local fields from the worker through ref parameters, so the dialog
            // shows what the worker currently uses.
            m_workerObject.GetEnvironment(ref m_szDBIPAddr, ref m_szSmtpHost, ref m_nSmtpPort, ref m_szSmtpID, ref m_szSmtpPassword, ref m_bSmtpSpa, ref m_nSSL, ref m_szEmail);
            confForm.DBIPAddr = m_szDBIPAddr;
            confForm.SMTPHost = m_szSmtpHost;
            confForm.SMTPPort = m_nSmtpPort;
            confForm.SMTPID = m_szSmtpID;
            confForm.SMTPPassword = m_szSmtpPassword;
            confForm.SMTPSPA = m_bSmtpSpa;
            // Each checkbox is set only when the code equals its enum value, so a code matching
            // none leaves all three unchecked.
            confForm.SSLAuto = (m_nSSL == (int)MainWorker.SSL.SSL_AUTO);
            confForm.SSL = (m_nSSL == (int)MainWorker.SSL.SSL_SSL);
            confForm.TLS = (m_nSSL == (int)MainWorker.SSL.SSL_TLS);
            confForm.EmailFrom = m_szEmail;

            DialogResult confResult = confForm.ShowDialog();
            if (confResult == DialogResult.OK)
            {
                // Only the database address is taken back from the dialog and pushed to the
                // worker; it reaches the registry when the form closes.
                m_szDBIPAddr = confForm.DBIPAddr;
                m_workerObject.SetDBIP(m_szDBIPAddr);
            }
        }
        private void MenuTraceEnableTrace_Click(object obj, EventArgs ea)
        {
            if (EnableTrace) Hlp.DbgOut("Enable Trace menu...");

            MenuItem me = (MenuItem)obj;
            // The trace line above depends on the flag's value before this toggle.
            EnableTrace = !EnableTrace;
            me.Checked = EnableTrace;
        }

        private void InitializeCommonEventHandlers()
        {
            this.OnFormMainEvent += new FormMainEventHandler(this.FormMain_OnFormMainEvent);
        }
        protected void FormMain_OnFormMainEvent(Object sender, FormMainEventArgs e)
        {
            // Start and stop messages only produce trace output, and only with tracing on; other
            // codes are ignored.
            switch (e.Msg)
            {
                case (int)(FormMain.MainEventMessage.MEM_NULL):
                    break;
                case (int)(FormMain.MainEventMessage.MEM_START):
                    if (EnableTrace) Hlp.DbgOut("Starting this service...");
                    break;
                case (int)(FormMain.MainEventMessage.MEM_STOP):
                    if (EnableTrace) Hlp.DbgOut("Stop this service...");
                    break;
                default:
                    break;
            }
        }

        private void InitializeVariables()
        {
            m_workerThread = new Thread(new ThreadStart(m_workerObject.DoWork));
            m_workerObject.SetDBIP(m_szDBIPAddr);
            // Set idle before Start so DoWork does nothing until StartService clears the flag.
            m_workerObject.SetDoNothing(true);

            m_workerThread.Start();
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            bool createdNew = false;
            // Requests initial ownership of a machine-wide named mutex; createdNew is false when
            // another instance created it first, and this instance then does not own it.
            Mutex mutex = new Mutex(true, "Global\\UC Email Sender", out createdNew);

            if (!createdNew)
            {
                MessageBox.Show("Another program is running!");
                // Returns without restoring or starting, and m_mutex stays null, so the close
                // handlers skip reporting and saving for this instance.
                Application.Exit();
                return;
            }
            // Holding the mutex in a field keeps ownership for the life of the form and marks this
            // as the primary instance.
            m_mutex = mutex;

            RestoreConfig();
            StartService();
        }
        #endregion

        #region functions of manipulating registries and files
        private void RestoreConfig()
        {
            RestoreConfigFromRegistry();
        }

        private void RestoreConfigFromRegistry()
        {
            int enableTrace = 0;
            bool exist = RegEmailSender.HasSection(RegSection)
                && RegEmailSender.HasEntry(RegSection, "X")
                && RegEmailSender.HasEntry(RegSection, "Width")
                && RegEmailSender.HasEntry(RegSection, "Y")
                && RegEmailSender.HasEntry(RegSection, "Height")
                && RegEmailSender.HasEntry(RegSection, "EnableTrace")
                && RegEmailSender.HasEntry(RegSection, "DBIPAddr");
            if (!exist)
            {
                StoreConfigToRegistry();
            }

            try
            {
                // Reads run in order with direct casts, so a wrongly typed value throws and skips
                // every read after it; a failing X leaves size, trace and address unchanged.
                Left = (int)RegEmailSender.GetValue(RegSection, "X");
                Width = (int)RegEmailSender.GetValue(RegSection, "Width");
                Top = (int)RegEmailSender.GetValue(RegSection, "Y");
                Height = (int)RegEmailSender.GetValue(RegSection, "Height");
                enableTrace = (int)RegEmailSender.GetValue(RegSection, "EnableTrace");
                EnableTrace = (enableTrace == 1);
                Menu.MenuItems["MenuTrace"].MenuItems["EnableTrace"].Checked = EnableTrace;
                m_szDBIPAddr = (string)RegEmailSender.GetValue(RegSection, "DBIPAddr");
                m_workerObject.SetDBIP(m_szDBIPAddr);
            }
            catch (Exception ex)
            {
                if (EnableTrace) Hlp.DbgOut("Error in RestoreConfig() - " + ex.Message);
            }
        }


        private void StoreConfigToRegistry()
        {
            // A minimized window keeps its place in RestoreBounds.
            System.Drawing.Rectangle bounds = (WindowState == FormWindowState.Minimized) ? RestoreBounds : Bounds;
            RegEmailSender.SetValue(RegSection, "X", bounds.Left);
            RegEmailSender.SetValue(RegSection, "Width", bounds.Width);
            RegEmailSender.SetValue(RegSection, "Y", bounds.Top);
            RegEmailSender.SetValue(RegSection, "Height", bounds.Height);
            RegEmailSender.SetValue(RegSection, "EnableTrace", (EnableTrace) ? 1 : 0);
            RegEmailSender.SetValue(RegSection, "DBIPAddr", m_szDBIPAddr);
        }
        #endregion

        #region functions of service mode start/stop
        public void StartService()
        {
            // Clears the idle flag and triggers the worker, then tells the manager CONNECTION_OK
            // (lParam 1) for server number 6.
            m_workerObject.SetDoNothing(false);
            m_workerObject.TriggerThread();

            PostMsgToServerManager(WM_USER_CONNECTION_INFO, (IntPtr)(int)ServerNumber.NUMBER_EMAILSENDER, (IntPtr)(int)ConnectionResult.CONNECTION_OK);
        }

        public void StopService()
        {
            // Mirror of StartService: sets the idle flag, triggers the worker and reports
            // CONNECTION_NO (lParam 0).
            m_workerObject.SetDoNothing(true);
            m_workerObject.TriggerThread();

            PostMsgToServerManager(WM_USER_CONNECTION_INFO, (IntPtr)(int)ServerNumber.NUMBER_EMAILSENDER, (IntPtr)(int)ConnectionResult.CONNECTION_NO);
        }
        #endregion

        #region function of message treatment
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            DialogResult exitResult;
            switch (m.Msg)
            {
                case WM_CLOSE:
                    // Only traced; the message still reaches base.WndProc, so the close proceeds.
                    if (EnableTrace) Hlp.DbgOut("WM_CLOSE was received.");
                    break;
                case WM_SERVERMANAGER_CONTROL: // 1127
                    ReceivedServerManagerMessage(m.WParam);
                    break;
                case WM_SYSCOMMAND: // 0x0112
                    // Answering No hides the window and returns before base.WndProc, so the close
                    // is dropped and the application keeps running hidden; Yes falls through and
                    // base handling closes normally.
                    if (m.WParam == (IntPtr)SC_CLOSE) // close button
                    {
                        exitResult = MessageBox.Show("Want to exit ?" + Environment.NewLine + "(No will not exit.)", TITLE, MessageBoxButtons.YesNo);
                        if (exitResult == DialogResult.No)
                        {
                            this.Visible = false;
                            return;
                        }
                    }
                    break;
            }
            base.WndProc(ref m);
        }

        private void ReceivedServerManagerMessage(IntPtr wParam)
        {
            int commandCode = wParam.ToInt32();

            switch (commandCode)
            {
                // Close runs the normal shutdown path; returning here means the generic trace line
                // below is written only for other codes.
                case WPARAM_STOPNCLOSE: // Received close message from server manager
                    if (EnableTrace) Hlp.DbgOut("STOPNCLOSE was received. Close this application.");
                    Close();

                    return;
            }
            if (EnableTrace) Hlp.DbgOut("Received : Message = WM_SERVERMANAGER_CONTROL(0x0400 + 103), wParam = " + wParam.ToString());
        }

        /// <summary>
        /// Looks the target window up by the name ServerManager and posts without waiting; returns
        /// true only when a nonzero handle is found and PostMessage returns nonzero.
        /// </summary>
        public static bool PostMsgToServerManager(uint wMsg, IntPtr wParam, IntPtr lParam)
        {
            bool retVal = true;
            int hWnd = 0;

            hWnd = W32.FindWindow(null, ServerManagerWindowName);
            if (hWnd != 0)
            {
                int ret = W32.PostMessage(hWnd, wMsg, wParam, lParam);
                if (ret != 0)
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }
        #endregion


        #region Event Handling
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (EnableTrace) Hlp.DbgOut("In FormClosing()");
            // StopService runs first so the manager hears CONNECTION_NO before exit; a second
            // instance, which reported nothing, skips it. Join then blocks the UI thread until
            // DoWork returns.
            if (m_mutex != null) StopService();

            // IsAlive guards the stop request, so an already finished worker is neither signalled
            // nor joined.
            if (m_workerThread.IsAlive)
            {
                m_workerObject.RequestToStop();
                m_workerThread.Join();
            }
        }

        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (EnableTrace) Hlp.DbgOut("In FormClosed()");
            // Saving in FormClosed records the final position and trace state, including a DB
            // address changed in the configuration dialog. A second instance leaves them as stored.
            if (m_mutex != null) StoreConfigToRegistry();
        }
        #endregion
    }
}
