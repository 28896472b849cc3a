// Stand-in for SendMailLib, the outside mail library that MainWorker.SMTPSendViaSendMailLib calls.
// Only the members that MainWorker calls; it sends for real through System.Net.Mail.SmtpClient.
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace UCEmailSender
{
    static class SendMailLib
    {
        public enum MAIL_SSL_TYPE
        {
            MAIL_SSL_TYPE_NONE = 0,
            MAIL_SSL_TYPE_TLSv1 = 1,
            MAIL_SSL_TYPE_SSLv3 = 2
        }

        private const int ERROR_OTHER = -1;

        private static SmtpClient m_smtpClient = null;
        private static string m_szFrom = "";
        private static MailMessage m_mailMessage = null;
        private static int m_nKey = 0;
        private static int m_nError = 0;

        public static void smInit()
        {
            m_nKey = 0;
            m_nError = 0;
        }

        public static void smSetSMTPInfo(string szHost, int nPort, string szFrom, string szID, string szPassword, int nSSLType)
        {
            m_smtpClient = new SmtpClient(szHost, nPort);
            m_smtpClient.UseDefaultCredentials = false;
            m_smtpClient.Credentials = new NetworkCredential(szID, szPassword);
            m_smtpClient.EnableSsl = (nSSLType != (int)MAIL_SSL_TYPE.MAIL_SSL_TYPE_NONE);
            m_szFrom = szFrom;
        }

        /// <summary>
        /// Makes one mail ready to send and returns its key (above 0), or 0 with the error kept
        /// for smGetError. This program passes the last two arguments empty.
        /// </summary>
        public static int smAddMailToList(string szTo, string szTitle, string szBody, string szCC, string szAttachment)
        {
            try
            {
                m_mailMessage = new MailMessage(m_szFrom, szTo, szTitle, szBody);
                m_mailMessage.SubjectEncoding = Encoding.UTF8;
                m_mailMessage.BodyEncoding = Encoding.UTF8;
                return ++m_nKey;
            }
            catch (Exception ex)
            {
                m_nError = ErrorCode(ex);
                return 0;
            }
        }

        /// <summary>
        /// Sends the mail, waiting at most nTimeout milliseconds. Returns its key on success, else 0
        /// with the error code in nResult.
        /// </summary>
        public static int smWaitAndGetResult(int nTimeout, ref int nResult)
        {
            try
            {
                m_smtpClient.Timeout = nTimeout;
                m_smtpClient.Send(m_mailMessage);
                nResult = 0;
                return m_nKey;
            }
            catch (Exception ex)
            {
                nResult = m_nError = ErrorCode(ex);
                return 0;
            }
            finally
            {
                m_mailMessage.Dispose();
            }
        }

        public static int smGetError()
        {
            return m_nError;
        }

        private static int ErrorCode(Exception ex)
        {
            SmtpException smtpex = ex as SmtpException;
            return (smtpex != null) ? (int)smtpex.StatusCode : ERROR_OTHER;
        }
    }
}
