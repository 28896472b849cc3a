using System;

namespace UCEmailSender
{
    public delegate void FormMainEventHandler(Object sender, FormMainEventArgs e);

    /// <summary>
    /// FormMain reads only the message; p1 is taken as SendEventToFormMain passes it.
    /// </summary>
    public class FormMainEventArgs : EventArgs
    {
        private int m_nMsg;
        public int Msg
        {
            get { return m_nMsg; }
        }

        public FormMainEventArgs(int msg, int p1)
        {
            m_nMsg = msg;
        }
    }
}
