/*
 * Modal dialog that shows sender settings the caller puts into its properties and, when closed
 * with OK, writes the edited control values back into those same properties. The caller sets the
 * properties before ShowDialog, the Load handler copies the backing fields into the controls, and
 * the FormClosing handler copies the controls back only for an OK result, so the two handlers
 * share state only through these fields. Defining TRACE keeps the Trace.WriteLine call below
 * compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace UCEmailSender
{
    public partial class FormConfig : Form
    {
        /// <summary>
        /// Each property is a plain holder; the Load and FormClosing handlers read and write the
        /// backing fields directly rather than going through the accessors.
        /// </summary>
        private string m_szDBIPAddr;
        public string DBIPAddr
        {
            get { return m_szDBIPAddr; }
            set { m_szDBIPAddr = value; }
        }
        private string m_szSmtpHost;
        public string SMTPHost
        {
            get { return m_szSmtpHost; }
            set { m_szSmtpHost = value; }
        }
        private int m_nSmtpPort;
        public int SMTPPort
        {
            get { return m_nSmtpPort; }
            set { m_nSmtpPort = value; }
        }
        private string m_szSmtpID;
        public string SMTPID
        {
            get { return m_szSmtpID; }
            set { m_szSmtpID = value; }
        }
        private string m_szSmtpPassword;
        public string SMTPPassword
        {
            get { return m_szSmtpPassword; }
            set { m_szSmtpPassword = value; }
        }
        private bool m_bSmtpSpa;
        public bool SMTPSPA
        {
            get { return m_bSmtpSpa; }
            set { m_bSmtpSpa = value; }
        }
        private bool m_bSSLAuto;
        public bool SSLAuto
        {
            get { return m_bSSLAuto; }
            set { m_bSSLAuto = value; }
        }
        private bool m_bSSL;
        public bool SSL 
        {
            get { return m_bSSL; }
            set { m_bSSL = value; }
        }
        private bool m_bTLS;
        public bool TLS 
        {
            get { return m_bTLS; }
            set { m_bTLS = value; }
        }
        private string m_szEmail;
        public string EmailFrom
        {
            get { return m_szEmail; }
            set { m_szEmail = value; }
        }
 
        public FormConfig()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the title set here replaces the one the designer
            // assigns.
            InitializeGui();
        }
        private void InitializeGui()
        {
            this.Text = "UC Email Sender";
        }
        private void FormConfig_Load(object sender, EventArgs e)
        {
            try
            {
                txtDBIPAddr.Text = m_szDBIPAddr;
                txtSMTPHost.Text = m_szSmtpHost;
                txtSMTPPort.Text = m_nSmtpPort.ToString();
                txtSMTPID.Text = m_szSmtpID;
                txtSMTPPassword.Text = m_szSmtpPassword;
                chkSMTPSPA.Checked = m_bSmtpSpa;
                chkAuto.Checked = m_bSSLAuto;
                chkSSL.Checked = m_bSSL;
                chkTLS.Checked = m_bTLS;
                txtEmail.Text = m_szEmail;
            }
            catch (Exception ex)
			{
                // If any assignment above throws, every control is reset to these fixed values
                // instead of showing a partly filled form; the exception is traced only when
                // FormMain.EnableTrace is on.
                if (FormMain.EnableTrace) Trace.WriteLine("Exception in FormConfig_Load() : " + ex.Message);
                txtDBIPAddr.Text = "127.0.0.1";
                txtSMTPHost.Text = "127.0.0.1";
                txtSMTPPort.Text = "25";
                txtSMTPID.Text = "";
                txtSMTPPassword.Text = "";
                chkSMTPSPA.Checked = false;
                chkAuto.Checked = false;
                chkSSL.Checked = false;
                chkTLS.Checked = false;
                txtEmail.Text = "1@1.com";
			}
        }

        private void FormConfig_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only an OK close copies anything back; Cancel leaves the properties exactly as the
            // caller set them.
            if (this.DialogResult == DialogResult.OK)
            {
                int nSmtpPort = 0;
                try
                {
                    // The port is parsed before any field is assigned, so text such as "25a", or a
                    // number beyond Int32 range, throws here and leaves every property unchanged.
                    nSmtpPort = Convert.ToInt32(txtSMTPPort.Text);
                    m_szDBIPAddr = txtDBIPAddr.Text;
                    m_szSmtpHost = txtSMTPHost.Text;
                    m_nSmtpPort = nSmtpPort;
                    m_szSmtpID = txtSMTPID.Text;
                    m_szSmtpPassword = txtSMTPPassword.Text;
                    m_bSmtpSpa = chkSMTPSPA.Checked;
                    m_bSSLAuto = chkAuto.Checked;
                    m_bSSL = chkSSL.Checked;
                    m_bTLS = chkTLS.Checked;
                    m_szEmail = txtEmail.Text;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Check settings." + Environment.NewLine + "Exception in FormConfig_FormClosing() : " + ex.Message);
                    // Cancelling the close keeps the dialog open so the user can correct the port
                    // and press OK again.
                    e.Cancel = true;
                }
            }
        }
    }
}
