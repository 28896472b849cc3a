#define TRACE

using System;
using System.Diagnostics;
using System.Text;

namespace UCEmailSender
{
    static class Hlp
    {
        public static void DbgOut(string szMessage)
        {
            Trace.WriteLine(szMessage);
        }

        /// <summary>
        /// The database stores the SMTP password as hex digits, two per byte; each byte XOR-ed
        /// with the key's low byte gives the password's UTF-8 bytes.
        /// </summary>
        public static string DecryptPassword(string szEncrypted, int nKey)
        {
            byte[] bytes = new byte[szEncrypted.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(Convert.ToByte(szEncrypted.Substring(i * 2, 2), 16) ^ (nKey & 0xFF));
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
