/*
 * Runs a polling loop that reads mail settings and queued send records from a PostgreSQL database
 * and sends one queued message per pass over SMTP. DoWork waits on an event, opens or reuses a
 * connection to the configured host, reloads limits and SMTP settings, picks one email_sendresult
 * row joined to userinf, builds its title and body, marks it as sending, sends it through
 * SendMailLib and writes the final state back. Other threads steer the loop through SetDBIP,
 * TriggerThread, SetDoNothing and RequestToStop, and GetDBIP, SetDBIP and GetEnvironment take a
 * Monitor lock on the instance. The wait before the next pass depends on how the current pass
 * ended.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Data;
using Npgsql;
using AMS.Profile;

namespace UCEmailSender
{
    class MainWorker
    {
        /// <summary>
        /// Holds one email_sendresult row joined with its userinf row, plus the title and body
        /// built for it. DoWork reuses a single instance across passes, so values stay from an
        /// earlier record until GetEmailInfo and MakeEmailContents overwrite them.
        /// </summary>
        private class EmailRecord
        {
            /// <summary>
            /// Key of the email_sendresult row, used as the WHERE value of every UPDATE that
            /// touches this record.
            /// </summary>
            public int ResultKey = 0;
            /// <summary>
            /// Chooses how MakeEmailContents builds the message; only EMAIL_KIND_NEWACCOUNT (1)
            /// produces content.
            /// </summary>
            public int		Kind		= 0;
            public int		ClientKey	= 0;
            public int		CurrentState = 0;
            /// <summary>
            /// Attempt counter: incremented and written back before each send, and compared against
            /// m_nMaxTrial by the selection queries.
            /// </summary>
            public int		NumberOfTrial = 0;

	        public string	UserID		= null;
	        public string	UserName	= null;
	        public string	UserEmail	= null;
	        public string	EmailTitle	= null;
	        public string	EmailBody	= null;
        }

        /// <summary>
        /// Manual-reset event whose timed WaitOne serves as the loop's sleep. TriggerThread or
        /// RequestToStop can cut that sleep short, and DoWork resets the event right after waking
        /// so that one Set wakes only one pass.
        /// </summary>
        private ManualResetEvent m_eventLoop = new ManualResetEvent(false);
        /// <summary>
        /// Wait times in milliseconds. RAPID (1 s) follows a successful send, NORMAL (10 s) follows
        /// errors. RAPID also serves as the milliseconds-per-second factor when m_nWaitTime is
        /// computed.
        /// </summary>
        private const int THREADINTERVAL_RAPID = 1000;
        private const int THREADINTERVAL_NORMAL = 10000;

        /// <summary>
        /// Idle wait in milliseconds, used when sending is disabled, when nothing is queued, or
        /// when no content can be built. It is 10 s until ReadDBSettings reads a positive minute
        /// count.
        /// </summary>
        private int m_nWaitTime = THREADINTERVAL_NORMAL;

	    /// <summary>
	    /// Written by other threads and read once per pass; volatile so the worker sees the new
	    /// value on its next check.
	    /// </summary>
	    private volatile bool m_bStopping = false;
	    private volatile bool m_bDoNothing = false;

        private const int EMAIL_KIND_UNKNOWN = 0;

        private const int EMAIL_KIND_NEWACCOUNT = 1;

	    // Action State
	    // 0 : Original state (Not sent)
	    // 1 : Sending
	    // 2 : Send successfully
	    // 3 : Send failed
        private const int EMAIL_STATE_NOTSENT = 0;
        private const int EMAIL_STATE_SENDING = 1;
        private const int EMAIL_STATE_SENT = 2;
        private const int EMAIL_STATE_SENTFAILED = 3;

	    /// <summary>
	    /// Rebuilt on every OpenDB call, but used only when a new connection object is created.
	    /// </summary>
	    private string m_szConnection = "";
        private NpgsqlConnection m_npgsqlConn = null;

	    /// <summary>
	    /// Records whose number_of_trial has reached this value are never selected again. Property
	    /// '148' replaces it only when positive.
	    /// </summary>
	    private int m_nMaxTrial = 5;
	    /// <summary>
	    /// Taken from property '147' on each settings read: any positive value enables sending,
	    /// zero or less disables it.
	    /// </summary>
	    private bool m_bEnableSending = false;
        /// <summary>
        /// Copy of m_szDBIPAddr taken under the lock by GetDBIP, so OpenDB works from a value fixed
        /// for the whole pass even if SetDBIP runs meanwhile.
        /// </summary>
        private string _szDBIPAddr = "127.0.0.1";

        /// <summary>
        /// Copies the shared address into _szDBIPAddr under the lock and reports whether it is
        /// usable. A null or empty address returns false, and DoWork then skips the rest of the
        /// pass.
        /// </summary>
        private bool GetDBIP()
        {
            bool returnResult = false;

            Monitor.Enter(this);
	        _szDBIPAddr = m_szDBIPAddr;
            if (_szDBIPAddr != null && _szDBIPAddr != "")
		        returnResult = true;
            Monitor.Exit(this);

	        return returnResult;
        }

        /// <summary>
        /// The new address takes effect on the next pass. OpenDB then sees that the connection's
        /// host differs and builds a new connection.
        /// </summary>
        public void SetDBIP(string DBIPAddr)
        {
            Monitor.Enter(this);
            m_szDBIPAddr = DBIPAddr;
            Monitor.Exit(this);
        }

	    /// <summary>
	    /// Gives another thread a snapshot of the current address and SMTP settings in one locked
	    /// step. The SSL mode is returned as its enum number, for example SSL_TLS gives 3.
	    /// </summary>
	    public void GetEnvironment(ref string DBIPAddr, ref string SmtpHost, ref int SmtpPort, ref string SmtpID, ref string SmtpPassword, ref bool SmtpSpa, ref int SSL, ref string EmailFrom)
        {
            Monitor.Enter(this);
	        DBIPAddr = m_szDBIPAddr;
	        SmtpHost = m_szSmtpHost;
	        SmtpPort = m_nSmtpPort;
	        SmtpID = m_szSmtpID;
	        SmtpPassword = m_szSmtpPassword;
	        SmtpSpa = m_bSmtpSpa;
	        SSL = (int)m_nSSLType;
	        EmailFrom = m_szEmailFrom;
            Monitor.Exit(this);
        }

        /// <summary>
        /// The flag is set before the event so the woken loop already sees it and breaks. In the
        /// other order the loop could wake, read false and start a full pass before stopping.
        /// </summary>
        public void RequestToStop()
        {
            m_bStopping = true;
            m_eventLoop.Set();
        }

        /// <summary>
        /// Wakes the loop without changing any flag. A Set that arrives while a pass is running
        /// stays set, because Reset ran before the pass, so the next WaitOne returns at once.
        /// </summary>
        public void TriggerThread()
        {
            m_eventLoop.Set();
        }

        /// <summary>
        /// Pauses work: the loop keeps waking on its last interval but skips all database and send
        /// steps until the flag is cleared.
        /// </summary>
        public void SetDoNothing()
        {
            m_bDoNothing = true;
        }

        /// <summary>
        /// Lets a caller clear the pause with false, or set it with true.
        /// </summary>
        public void SetDoNothing(bool bDoNothing)
        {
            m_bDoNothing = bDoNothing;
        }

        /// <summary>
        /// Worker body, run until RequestToStop. SendMailLib.smInit is called once before the first
        /// pass, and the connection is closed through StopWorking after the loop ends.
        /// </summary>
        public void DoWork()
        {
            // Created once and passed by ref to each step, so the state and trial count read in a
            // pass carry into the later steps of the same pass.
            EmailRecord recemail = new EmailRecord();

            // The first pass starts only after a 10 s wait, unless TriggerThread wakes it sooner.
            int nInterval = THREADINTERVAL_NORMAL;

            SendMailLib.smInit();
            while (true)
            {
                // Returns on timeout or on Set. The Reset right after clears any Set that arrived
                // while waiting.
                m_eventLoop.WaitOne(nInterval);
                m_eventLoop.Reset();

                if (FormMain.EnableTrace)
                    Hlp.DbgOut("DoWork() - inside loop -  First step");

                // Checked before the pause flag, so a paused worker still exits when asked to
                // stop.
                if (m_bStopping)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("DoWork() - inside loop - Exiting");
                    break;
                }

                if (m_bDoNothing)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("DoWork() - inside loop - Doing nothing");
                    continue;
                }

                if (!GetDBIP())
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("DoWork() - inside loop - DB IP has an error.");
                    continue;
                }

		        // Each step runs only when the one before it succeeded, and the branch that ends
		        // the chain sets the next wait. When OpenDB fails, nInterval keeps its previous
		        // value: after a successful send (1000 ms), a lost database is retried every
		        // second until another branch changes the interval. The record is marked SENDING
		        // before the send, so a pass cut off mid-send leaves it in state 1, and
		        // GetEmailInfo picks state-1 rows first next time. The results of the final SENT
		        // or SENTFAILED updates are not checked.
		        if (!OpenDB())
		        {
		        }
		        else if (!ReadDBSettings())
		        {
			        // Settings could not be read.
			        // Retry after the normal interval.
			        nInterval = THREADINTERVAL_NORMAL;
		        }
		        else if (!m_bEnableSending)
		        {
			        // Sleep a while as configured.
			        nInterval = m_nWaitTime;
		        }
		        else if (!ReadDBRecord(ref recemail))
		        {
			        // For one or other reasons, no record to send.
			        // Sleep a while as configured.
			        nInterval = m_nWaitTime;
		        }
		        else if (!MakeEmailContents(ref recemail))
		        {
			        // It's impossible to construct Title/Body of an email.
			        // Sleep a while as configured.
			        nInterval = m_nWaitTime;
		        }
		        else if (!UpdateRecordCurrentState(recemail, EMAIL_STATE_SENDING))
		        {
			        // It's impossible to put a flag for on going sending.
			        // Sleep for the normal interval.
			        nInterval = THREADINTERVAL_NORMAL;
		        }
		        else if (SMTPSendViaSendMailLib(ref recemail))
		        {
			        // Send an email to an email address via SMTP.
			        // No error occurred in writing to DB.
			        // No error occurred in sending via SMTP.

			        UpdateRecordCurrentState(recemail, EMAIL_STATE_SENT);

			        // if sending is successful, sleep a while very shortly, hoping next mail in queue.
			        nInterval = THREADINTERVAL_RAPID;
		        }
		        else
		        {
			        // Failed to deliver an email message via SMTP.

			        UpdateRecordCurrentState(recemail, EMAIL_STATE_SENTFAILED);

			        // if sending failed, sleep for the normal interval.
			        nInterval = THREADINTERVAL_NORMAL;
		        }
            }

            // Reached only after the stop flag breaks the loop.
            if (FormMain.EnableTrace)
                Hlp.DbgOut("DoWork() - outside loop");

            StopWorking();
        }

        /// <summary>
        /// Reuses one connection across passes, creating it only when none exists or when the host
        /// changed, and opening it only when it is not already open. Returns true only if the
        /// connection is Open afterwards. Any exception is logged and turned into false, so DoWork
        /// simply tries again on its next pass.
        /// </summary>
        private bool OpenDB()
        {
            bool returnResult = false;

            // Fixed user, database and UTF8 encoding; only the server part varies with
            // _szDBIPAddr.
            m_szConnection = string.Format("Server={0};User Id={1};Password={2};Database={3};Encoding={4};", _szDBIPAddr, "postgres", "<db-password>", "ucdatabase", "UTF8");

            try
            {
                // A connection made for another address is closed and made again for this one.
                if (m_npgsqlConn == null || m_npgsqlConn.Host != _szDBIPAddr)
                {
                    CloseDB();
                    m_npgsqlConn = new NpgsqlConnection(m_szConnection);
                }

                // Skips Open when the connection is already open, so steady passes reuse it.
                if (m_npgsqlConn.State != ConnectionState.Open)
                    m_npgsqlConn.Open();

                if (m_npgsqlConn.State == ConnectionState.Open)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Database is in OPEN state.");
                    returnResult = true;
                }
                else
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Database is NOT in OPEN state.");
                    returnResult = false;
                }
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Exception in OpenDB() : " + ex.Message);
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("SQL: [Server=" + _szDBIPAddr + "]");
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Does nothing for a missing or already closed connection. The object itself is kept, so
        /// OpenDB can reopen it or replace it.
        /// </summary>
        private void CloseDB()
        {
            if (m_npgsqlConn == null || m_npgsqlConn.State == ConnectionState.Closed)
            {
                return;
            }

            m_npgsqlConn.Close();
        }

        // Member variables
        public enum SSL
        {
            /// <summary>
            /// Numbers stored in email_smtp_server.connect_type and cast straight to this enum.
            /// AUTO lets the send code try several encryption types, SSL and TLS select fixed
            /// types, and UNKNOWN or any other number means no encryption.
            /// </summary>
            SSL_UNKNOWN = 0,
            SSL_AUTO = 1,
            SSL_SSL = 2,
            SSL_TLS = 3
        }
        /// <summary>
        /// Address set by SetDBIP and read under the same lock by GetDBIP and GetEnvironment.
        /// </summary>
        private string m_szDBIPAddr = "127.0.0.1";
        private string m_szSmtpHost = "127.0.0.1";
        private int m_nSmtpPort = 25;
        private string m_szSmtpID = "";
        private string m_szSmtpPassword = "";
        private bool m_bSmtpSpa = false;
        private SSL m_nSSLType = SSL.SSL_UNKNOWN;
        /// <summary>
        /// Used only by SMTPSend in AUTO mode. It is flipped after an SmtpException, so later sends
        /// start from the setting tried last.
        /// </summary>
        private bool m_bPrevSslOption = false;
        /// <summary>
        /// Last SendMailLib encryption type that delivered a message. AUTO mode starts its attempts
        /// from it, beginning with TLSv1.
        /// </summary>
        private SendMailLib.MAIL_SSL_TYPE m_iPrevSuccessSSLType = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_TLSv1;
        private string m_szEmailFrom = "";

        /// <summary>
        /// Reads three limits by property key from limitrestriction, then one row of SMTP settings.
        /// Returns true only when that row exists and host, user ID, password and sender address
        /// are all non-empty. Fields read before a failure keep their new values, and earlier
        /// values stay when a step throws.
        /// </summary>
        private bool ReadDBSettings()
        {
            bool returnResult = false;
            int iresult = 0;

            NpgsqlCommand npgsqlCmd = null;
            NpgsqlDataReader npgsqlDr = null;

            if (m_npgsqlConn.State == ConnectionState.Open)
            {
                try
                {
				npgsqlCmd = new NpgsqlCommand("SELECT limitation FROM limitrestriction WHERE property = '147';", m_npgsqlConn);
				// A missing row makes ExecuteScalar return nothing, and the int cast throws. The
				// outer catch then returns false, and the later settings are not read on this
				// pass.
				iresult = (int)npgsqlCmd.ExecuteScalar();
				if(FormMain.EnableTrace)
					Hlp.DbgOut("We have EnableEmailSending = " + iresult.ToString());
				if(iresult > 0)
				{
					m_bEnableSending = true;
				}
				else
				{
					m_bEnableSending = false;
				}

				npgsqlCmd = new NpgsqlCommand("SELECT limitation FROM limitrestriction WHERE property = '148';", m_npgsqlConn);
				iresult = (int)npgsqlCmd.ExecuteScalar();
				if(FormMain.EnableTrace)
					Hlp.DbgOut("We have EmailRetryCount = " + iresult.ToString());
				if(iresult > 0)
				{
					// A zero or negative count leaves the previous maximum in place.
					m_nMaxTrial = iresult;
				}

				npgsqlCmd = new NpgsqlCommand("SELECT limitation FROM limitrestriction WHERE property = '149';", m_npgsqlConn);
				iresult = (int)npgsqlCmd.ExecuteScalar();
				if(FormMain.EnableTrace)
					Hlp.DbgOut("We have TimeInterval = " + iresult.ToString());
				if(iresult > 0)
				{
					// Converts minutes to milliseconds, for example 5 * 60 * 1000 = 300000 ms.
					m_nWaitTime = iresult * 60 * THREADINTERVAL_RAPID;
				}

				// Only the first row returned is used; without ORDER BY, PostgreSQL gives no fixed
				// order when several rows exist.
				npgsqlCmd = new NpgsqlCommand("SELECT * FROM email_smtp_server LIMIT 1;", m_npgsqlConn);
				npgsqlDr = npgsqlCmd.ExecuteReader();
				if (npgsqlDr.HasRows)
				{
					if (FormMain.EnableTrace)
						Hlp.DbgOut("We have SMTP Server settings.");

					if (npgsqlDr.Read())
					{
						try
						{
							m_szSmtpHost = (string)npgsqlDr["server_address"];
							m_nSmtpPort = (int)npgsqlDr["server_port_number"];
							m_szSmtpID = (string)npgsqlDr["user_id"];
							m_szSmtpPassword = (string)npgsqlDr["user_password"];
							// Only the value 1 turns SPA on; any other number turns it off.
							m_bSmtpSpa = ((int)npgsqlDr["use_spa"] == 1);
                            // No range check: an out-of-range number such as 7 becomes an unnamed
                            // enum value, which the send code treats as no encryption.
                            m_nSSLType = (SSL)(int)npgsqlDr["connect_type"];
							m_szEmailFrom = (string)npgsqlDr["return_email_address"];

							if (FormMain.EnableTrace)
							{
								Hlp.DbgOut("----------------- SMTP ----------------------");
								Hlp.DbgOut("server_address: " + m_szSmtpHost);
								Hlp.DbgOut("server_port_number: " + m_nSmtpPort);
								Hlp.DbgOut("user_id: " + m_szSmtpID);
								// The password is masked in the trace even though the other
								// settings are printed.
								Hlp.DbgOut("user_password: ****");
								Hlp.DbgOut("use_spa: " + m_bSmtpSpa);
								Hlp.DbgOut("ssl: " + m_nSSLType.ToString());
								Hlp.DbgOut("return_email_address: " + m_szEmailFrom);
								Hlp.DbgOut("----------------- SMTP ----------------------");
							}

							// The fields are assigned before this check, so even a false result
							// leaves the new values in place. The password here is the stored form
							// that the send code later passes through Hlp.DecryptPassword.
							if (string.IsNullOrEmpty(m_szSmtpHost) ||
								string.IsNullOrEmpty(m_szSmtpID) ||
								string.IsNullOrEmpty(m_szSmtpPassword) ||
								string.IsNullOrEmpty(m_szEmailFrom))
							{
								returnResult = false;
							}
							else
							{
								returnResult = true;
							}
						}
						catch (Exception ex)
						{
							if (FormMain.EnableTrace)
								Hlp.DbgOut("Error in Read() : " + ex.Message);
							returnResult = false;
						}
					}
					else
					{
						if (FormMain.EnableTrace)
							Hlp.DbgOut("Error returned from npgsqlDr.Read()");
						returnResult = false;
					}
				}
				else
				{
					if (FormMain.EnableTrace)
						Hlp.DbgOut("No result from SMTP setting");
					returnResult = false;
				}
				// Closed on the normal path so later commands on the same connection can run.
				npgsqlDr.Close();
                }
                catch (Exception ex)
                {
                    // Any failure in the three scalar reads or the SMTP read ends up here, leaving
                    // returnResult false.
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Exception in ExecuteScalar() : " + ex.Message);
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("SQL - " + npgsqlCmd.CommandText);
                }
            }
            else
            {
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Counts eligible rows first and fetches one only when the count is positive. The count
        /// ignores the userinf conditions, so a positive count can still end with GetEmailInfo
        /// finding no row whose user has an ID, name and address.
        /// </summary>
        private bool ReadDBRecord(ref EmailRecord er)
        {
            bool returnResult = false;
            long iresult = 0;

            if (m_npgsqlConn.State == ConnectionState.Open)
            {
                iresult = GetCountFromEmailSendResult();
                if (iresult > 0)
                {
                    returnResult = GetEmailInfo(ref er);
                }
                else
                {
                    returnResult = false;
                }
            }
            else
            {
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Sets current_state of one row by result_key. Returns false only when the command throws;
        /// a key that matches no row still returns true.
        /// </summary>
        private bool UpdateRecordCurrentState(EmailRecord er, int state)
        {
            bool returnResult = true;
            NpgsqlCommand npgsqlCmd = null;

            try
            {
                npgsqlCmd = new NpgsqlCommand("UPDATE email_sendresult SET current_state = " + state.ToString() + " WHERE result_key = " + er.ResultKey.ToString() + ";", m_npgsqlConn);
                npgsqlCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Error in UpdateRecordCurrentState() - " + ex.Message + Environment.NewLine + "[" + npgsqlCmd.CommandText + "]");
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Counts rows in states 0, 1 or 3 whose trial count is below m_nMaxTrial; with a maximum
        /// of 5, a row at 5 trials is not counted. An exception returns 0, which looks the same as
        /// an empty queue.
        /// </summary>
        private long GetCountFromEmailSendResult()
        {
            long iresult = 0;
            NpgsqlCommand npgsqlCmd = null;

            npgsqlCmd = new NpgsqlCommand("SELECT count(*) FROM email_sendresult esr WHERE (esr.current_state = " + EMAIL_STATE_NOTSENT.ToString() + "  OR esr.current_state = " + EMAIL_STATE_SENDING.ToString() + "  OR esr.current_state = " + EMAIL_STATE_SENTFAILED.ToString() + ") AND esr.number_of_trial < " + m_nMaxTrial.ToString() + ";", m_npgsqlConn);
            try
            {
			// Open if have any unsend result from email_sendresult
			iresult = (long)npgsqlCmd.ExecuteScalar();
			if(FormMain.EnableTrace)
				Hlp.DbgOut("We have " + iresult.ToString() + " record(s) in the table, emailtosend.");
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Exception in ExecuteScalar() : " + ex.Message);
            }

            return iresult;
        }

	    /// <summary>
	    /// Picks one record in two phases: first any row already in state SENDING, then rows in
	    /// state NOTSENT or SENTFAILED. Both phases order by number_of_trial and then result_key,
	    /// so the fewest attempts go first and the lower key breaks ties. The non-empty, non-null
	    /// user_id, first_name and email_address1 conditions also drop rows that the LEFT JOIN left
	    /// without a user.
	    /// </summary>
	    private bool GetEmailInfo(ref EmailRecord er)
        {
            bool returnResult = false;

            try
            {
			    NpgsqlCommand npgsqlCmd = null;
                NpgsqlDataReader npgsqlDr = null;

			    // First, we get a record which is in the state No.1.
			    npgsqlCmd = new NpgsqlCommand("SELECT * FROM (email_sendresult esr LEFT JOIN userinf ui ON esr.client_key = ui.user_key) WHERE esr.current_state = " + EMAIL_STATE_SENDING.ToString() + "  AND esr.number_of_trial < " + m_nMaxTrial.ToString() + "  AND ui.user_id <> '' AND ui.first_name <> '' AND ui.email_address1 <> ''  AND ui.user_id NOTNULL AND ui.first_name NOTNULL AND ui.email_address1 NOTNULL  ORDER BY esr.number_of_trial ASC, esr.result_key ASC LIMIT 1;", m_npgsqlConn);
			    npgsqlDr = npgsqlCmd.ExecuteReader();

			    // The first reader must be closed before the second query runs on the same
			    // connection.
			    if (!npgsqlDr.HasRows)
			    {
				    npgsqlDr.Close();
				    // Next, we get a record which is in the state 0 or 3, fewest trials first.
				    npgsqlCmd = new NpgsqlCommand("SELECT * FROM (email_sendresult esr LEFT JOIN userinf ui ON esr.client_key = ui.user_key) WHERE (esr.current_state = " + EMAIL_STATE_NOTSENT.ToString() + "  OR esr.current_state = " + EMAIL_STATE_SENTFAILED.ToString() + "  )  AND esr.number_of_trial < " + m_nMaxTrial.ToString() + "  AND ui.user_id <> '' AND ui.first_name <> '' AND ui.email_address1 <> ''  AND ui.user_id NOTNULL AND ui.first_name NOTNULL AND ui.email_address1 NOTNULL  ORDER BY esr.number_of_trial ASC, esr.result_key ASC LIMIT 1;", m_npgsqlConn);
				    npgsqlDr = npgsqlCmd.ExecuteReader();
			    }

			    if (npgsqlDr.HasRows)
			    {
				    if (FormMain.EnableTrace)
					    Hlp.DbgOut("We have a result from [" + npgsqlCmd.CommandText + "]");

				    if (npgsqlDr.Read())
				    {
					    try
					    {
						    // A null column makes its cast throw. The inner catch then returns
						    // false, though fields assigned before the throw keep their new
						    // values.
						    er.ResultKey = (int)npgsqlDr["result_key"];
						    er.Kind = (int)npgsqlDr["kind"];
						    er.ClientKey = (int)npgsqlDr["client_key"];
						    er.NumberOfTrial = (int)npgsqlDr["number_of_trial"];
						    er.CurrentState = (int)npgsqlDr["current_state"];
						    er.UserID = (string)npgsqlDr["user_id"];
						    er.UserName = (string)npgsqlDr["first_name"];
						    er.UserEmail = (string)npgsqlDr["email_address1"];

						    if (FormMain.EnableTrace)
						    {
							    Hlp.DbgOut("----------------- Record ----------------------");
							    Hlp.DbgOut("result_key: " + er.ResultKey.ToString());
							    Hlp.DbgOut("kind: " + er.Kind.ToString());
							    Hlp.DbgOut("client_key: " + er.ClientKey.ToString());
							    Hlp.DbgOut("number_of_trial: " + er.NumberOfTrial.ToString());
							    Hlp.DbgOut("current_state: " + er.CurrentState.ToString());
							    Hlp.DbgOut("user_id: " + er.UserID);
							    Hlp.DbgOut("first_name: " + er.UserName);
							    Hlp.DbgOut("email_address1: " + er.UserEmail);
							    Hlp.DbgOut("----------------- Record ----------------------");
						    }

						    returnResult = true;
					    }
					    catch (Exception ex)
					    {
                            if (FormMain.EnableTrace)
                                Hlp.DbgOut("Error in Read() : " + ex.Message);
						    returnResult = false;
					    }
				    }
				    else
				    {
					    if (FormMain.EnableTrace)
						    Hlp.DbgOut("Error returned from npgsqlDr.Read()");
					    returnResult = false;
				    }
			    }
			    else
			    {
				    if (FormMain.EnableTrace)
					    Hlp.DbgOut("No result from [" + npgsqlCmd.CommandText + "]");
				    returnResult = false;
			    }
			    // Closes whichever reader is current, the first or the second.
			    npgsqlDr.Close();
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Exception in ExecuteReader() : " + ex.Message);
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Picks the builder by record kind. Any kind other than 1 returns false, and DoWork then
        /// waits m_nWaitTime without marking or updating the record.
        /// </summary>
        private bool MakeEmailContents(ref EmailRecord er)
        {
            bool returnResult = false;

            switch (er.Kind)
            {
                case EMAIL_KIND_NEWACCOUNT:
                    returnResult = MakeEmailContentsForNewAccount(ref er);
                    break;
                default:
                    break;
            }

            return returnResult;
        }

	    /// <summary>
	    /// Builds the title and body from the first email_useradded row, or from built-in text when
	    /// there is none. In the template body, %userID% is replaced with user_id and %userName%
	    /// with first_name, so "ID: %userID%" with user_id "u01" becomes "ID: u01". The title is
	    /// used as stored.
	    /// </summary>
	    private bool MakeEmailContentsForNewAccount(ref EmailRecord er)
        {
            bool returnResult = true;

            NpgsqlCommand npgsqlCmd = null;
            NpgsqlDataReader npgsqlDr = null;

            StringBuilder sbBody = null;

            if (m_npgsqlConn.State == ConnectionState.Open)
            {
                try
                {
			        npgsqlCmd = new NpgsqlCommand("SELECT * FROM email_useradded LIMIT 1;", m_npgsqlConn);
			        npgsqlDr = npgsqlCmd.ExecuteReader();
			        // An empty table and a failed Read both lead to the built-in text.
			        if (!npgsqlDr.HasRows || !npgsqlDr.Read())
			        {
				        if (FormMain.EnableTrace)
					        Hlp.DbgOut("email_useradded has no rows.");

				        er.EmailTitle = "UCS Account was created for " + er.UserName;

                        sbBody = new StringBuilder(1024);
				        sbBody.Append("Dear " + er.UserName + ",");
				        sbBody.Append(Environment.NewLine + "Your new UCS account has been created by UCS administrator." + Environment.NewLine + "You can download UCS Client and log into UCS Server." + Environment.NewLine + "Thank you." + Environment.NewLine + "Sincerely," + Environment.NewLine + "Yours");
				        er.EmailBody = sbBody.ToString();
			        }
			        else
			        {
				        er.EmailTitle = (string)npgsqlDr["email_title"];
				        if (FormMain.EnableTrace)
					        Hlp.DbgOut("Email Title : " + er.EmailTitle);

				        // A null email_content makes the cast throw, and the catch returns false.
				        sbBody = new StringBuilder((string)npgsqlDr["email_content"]);
				        sbBody.Replace("%userID%", er.UserID);
				        sbBody.Replace("%userName%", er.UserName);
				        er.EmailBody = sbBody.ToString();

				        if (FormMain.EnableTrace)
				        {
					        Hlp.DbgOut("Email Body : ---- Start ----" + Environment.NewLine +
						         er.EmailBody + Environment.NewLine +
						         "---- End of email body ----");
				        }
			        }
			        npgsqlDr.Close();

			        returnResult = true;
                }
                catch (Exception ex)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Error in MakeEmailContentsForNewAccount() : " + ex.Message);
                    // Closes the reader on failure so the connection can take later commands.
                    if (npgsqlDr != null)
                        npgsqlDr.Close();
                    returnResult = false;
                }
            }
            else
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("DB is not OPEN for reading email title and body.");
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Sends with System.Net.Mail. It first increments the trial count and writes it to the
        /// database, then checks the settings, builds the client and message, and sends. In AUTO
        /// mode one SmtpException causes a single retry with the encryption setting flipped.
        /// </summary>
        private bool SMTPSend(ref EmailRecord er)
        {
            bool returnResult = true;

            NpgsqlCommand npgsqlCmd = null;
            try
            {
                // The attempt is counted before sending, so a failed or interrupted send still
                // uses up a trial. If the update throws, nothing is sent.
                er.NumberOfTrial ++;

                // Update NumberOfTrial
                npgsqlCmd = new NpgsqlCommand("UPDATE email_sendresult SET number_of_trial = " + er.NumberOfTrial.ToString() + " WHERE result_key = " + er.ResultKey.ToString() + ";", m_npgsqlConn);
                npgsqlCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Error in SMTPSend() - " + ex.Message);
                returnResult = false;
                return returnResult;
            }

            if (string.IsNullOrEmpty(m_szSmtpHost) ||
                    string.IsNullOrEmpty(m_szSmtpID) ||
                    string.IsNullOrEmpty(m_szSmtpPassword) ||
                    string.IsNullOrEmpty(m_szEmailFrom))
            {
                returnResult = false;
            }
            else
            {
                try
                {
                    string szPassword = "";
                    SmtpClient smtpClient = null;
                    NetworkCredential cred = null;
                    MailAddress mailFrom = null;
                    MailAddress mailTo = null;

                    MailMessage mm = null;

                    if (FormMain.EnableTrace)
                    {
                        Hlp.DbgOut("Sending...");
                        Hlp.DbgOut("To : " + er.UserEmail);
                        Hlp.DbgOut("Title : " + er.EmailTitle);
                        Hlp.DbgOut("Body : " + Environment.NewLine + er.EmailBody);
                    }

                    smtpClient = new SmtpClient(m_szSmtpHost, m_nSmtpPort);
                    szPassword = Hlp.DecryptPassword(m_szSmtpPassword, 12345);
                    cred = new NetworkCredential(m_szSmtpID, szPassword);
                    smtpClient.UseDefaultCredentials = false;
                    // When SPA is set, the credential is requested for the NTLM authentication
                    // type; otherwise the plain credential is used.
                    if (m_bSmtpSpa)
                        smtpClient.Credentials = cred.GetCredential(m_szSmtpHost, m_nSmtpPort, "NTLM");
                    else
                        smtpClient.Credentials = cred;

                    // AUTO uses the remembered setting, SSL and TLS both turn EnableSsl on, and
                    // UNKNOWN or any other value turns it off.
                    if (m_nSSLType == SSL.SSL_AUTO)
                        smtpClient.EnableSsl = m_bPrevSslOption;
                    else if (m_nSSLType == SSL.SSL_SSL)
                        smtpClient.EnableSsl = true;
                    else if (m_nSSLType == SSL.SSL_TLS)
                        smtpClient.EnableSsl = true;
                    else
                        smtpClient.EnableSsl = false;
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("SSL Setting : " + smtpClient.EnableSsl.ToString());

                    // 100000 ms, so one send attempt can take up to 100 seconds.
                    smtpClient.Timeout = 100000;

                    mailFrom = new MailAddress(m_szEmailFrom, null, System.Text.Encoding.UTF8);
                    mailTo = new MailAddress(er.UserEmail, null, System.Text.Encoding.UTF8);
                    mm = new MailMessage(mailFrom, mailTo);
                    mm.Subject = er.EmailTitle;
                    mm.SubjectEncoding = System.Text.Encoding.UTF8;
                    mm.Body = er.EmailBody;
                    mm.BodyEncoding = System.Text.Encoding.UTF8;

                    try
                    {
                        smtpClient.Send(mm);
                        if (FormMain.EnableTrace)
                            Hlp.DbgOut("Send() returned.");
                        returnResult = true;
                    }
                    catch (SmtpException smtpex)
                    {
                        if (FormMain.EnableTrace)
                            Hlp.DbgOut("Exception in smtpClient.Send() - " + smtpex.Message);
                        // The flipped value stays even if the retry fails. Example: starting from
                        // false, an SmtpException leads to a retry with true, and the next message
                        // also starts with true.
                        if (m_nSSLType == SSL.SSL_AUTO)
                        {
                            // if SmtpExceptionm then change Ssl option and retry.
                            m_bPrevSslOption = !m_bPrevSslOption;
                            smtpClient.EnableSsl = m_bPrevSslOption;
                            try
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("SSL Setting(2) : " + smtpClient.EnableSsl.ToString());
                                smtpClient.Send(mm);
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("Send()(2) returned.");
                                returnResult = true;
                            }
                            catch (SmtpException smtpex2)
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("Exception in smtpClient.Send()(2) - " + smtpex2.Message);
                                returnResult = false;
                            }
                            catch (Exception ex2)
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("Exception in smtpClient.Send()(2) - " + ex2.Message);
                                returnResult = false;
                            }
                        }
                        else
                            returnResult = false;
                    }
                    catch (Exception ex)
                    {
                        if (FormMain.EnableTrace)
                            Hlp.DbgOut("Exception in smtpClient.Send() - " + ex.Message);
                        returnResult = false;
                    }
                    finally
                    {
                        // Disposes the message after the first send, the retry or a failure.
                        mm.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Error in SMTPSend() - " + ex.Message);
                    returnResult = false;
                }
            }

            return returnResult;
        }

        /// <summary>
        /// Sending path used by DoWork. It increments the trial count and writes it back, checks
        /// that the SMTP settings are present, and gets the password through Hlp.DecryptPassword.
        /// It then sends through SendMailLib with smSetSMTPInfo, smAddMailToList and
        /// smWaitAndGetResult, where a positive key from either call counts as success. AUTO mode
        /// tries up to three encryption types; the other modes use one fixed type.
        /// </summary>
        private bool SMTPSendViaSendMailLib(ref EmailRecord er)
        {
            bool returnResult = true;

            NpgsqlCommand npgsqlCmd = null;
            try
            {
                // Counted before any send, so every attempt, even one that fails or is cut off,
                // moves the record closer to m_nMaxTrial.
                er.NumberOfTrial++;

                // Update NumberOfTrial
                npgsqlCmd = new NpgsqlCommand("UPDATE email_sendresult SET number_of_trial = " + er.NumberOfTrial.ToString() + " WHERE result_key = " + er.ResultKey.ToString() + ";", m_npgsqlConn);
                npgsqlCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                if (FormMain.EnableTrace)
                    Hlp.DbgOut("Error in SMTPSendViaSendMailLib() - " + ex.Message);
                returnResult = false;
                return returnResult;
            }

            if (string.IsNullOrEmpty(m_szSmtpHost) ||
                    string.IsNullOrEmpty(m_szSmtpID) ||
                    string.IsNullOrEmpty(m_szSmtpPassword) ||
                    string.IsNullOrEmpty(m_szEmailFrom))
            {
                returnResult = false;
            }
            else
            {
                try
                {
                    string szPassword = "";
                    SendMailLib.MAIL_SSL_TYPE ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_NONE;
                    int iKey = 0;
                    int iSendResult = 0;

                    if (FormMain.EnableTrace)
                    {
                        Hlp.DbgOut("Sending...");
                        Hlp.DbgOut("To : " + er.UserEmail);
                        Hlp.DbgOut("Title : " + er.EmailTitle);
                        Hlp.DbgOut("Body : " + Environment.NewLine + er.EmailBody);
                    }

                    szPassword = Hlp.DecryptPassword(m_szSmtpPassword, 12345);

                    if (m_nSSLType == SSL.SSL_AUTO)
                    {
                        ssltype = m_iPrevSuccessSSLType;
                        // Starts with the last type that worked and rotates through NONE, TLSv1
                        // and SSLv3, so three tries cover all three. Example: from TLSv1 the order
                        // is TLSv1, SSLv3, NONE; from NONE it is NONE, TLSv1, SSLv3. The loop
                        // stops at the first success, and any unlisted type moves to SSLv3.
                        for (int ii = 0; ii < 3; ii++)
                        {
                            if (FormMain.EnableTrace)
                                Hlp.DbgOut("SSL Setting : AUTO - (Trial " + (ii+1).ToString() + ") with SSL Setting :" + ssltype.ToString());

                            SendMailLib.smSetSMTPInfo(m_szSmtpHost, m_nSmtpPort, m_szEmailFrom, m_szSmtpID, szPassword, (int)ssltype);

                            iKey = SendMailLib.smAddMailToList(er.UserEmail, er.EmailTitle, er.EmailBody, "", "");
                            if (iKey > 0)
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("smAddMailToList() returned success.");

                                // Passed 30000 as its wait argument; iSendResult is filled for the
                                // trace when the result is not positive.
                                iKey = SendMailLib.smWaitAndGetResult(30000, ref iSendResult);
                                if (iKey > 0)
                                {
                                    if (FormMain.EnableTrace)
                                        Hlp.DbgOut("smWaitAndGetResult() returned success.");
                                    // Remembered so the next AUTO send begins with this type.
                                    m_iPrevSuccessSSLType = ssltype;
                                    returnResult = true;
                                }
                                else
                                {
                                    if (FormMain.EnableTrace)
                                        Hlp.DbgOut("smWaitAndGetResult() returned failure with " + iSendResult.ToString());
                                    returnResult = false;
                                }
                            }                                
                            else
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("smAddMailToList() returned failure with " + SendMailLib.smGetError().ToString());
                                returnResult = false;
                            }

                            if (returnResult)
                            {
                                break;
                            }

                            if (ssltype == SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_NONE)
                                ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_TLSv1;
                            else if (ssltype == SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_TLSv1)
                                ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_SSLv3;
                            else if (ssltype == SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_SSLv3)
                                ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_NONE;
                            else
                                ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_SSLv3;
                        }
                    }
                    else
                    {
                        if (FormMain.EnableTrace)
                            Hlp.DbgOut("SSL Setting : " + ssltype.ToString());
                        // SSL maps to SSLv3 and TLS to TLSv1; UNKNOWN and out-of-range values get
                        // no encryption.
                        if (m_nSSLType == SSL.SSL_SSL)
                            ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_SSLv3;
                        else if (m_nSSLType == SSL.SSL_TLS)
                            ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_TLSv1;
                        else
                            ssltype = SendMailLib.MAIL_SSL_TYPE.MAIL_SSL_TYPE_NONE;

                        SendMailLib.smSetSMTPInfo(m_szSmtpHost, m_nSmtpPort, m_szEmailFrom, m_szSmtpID, szPassword, (int)ssltype);

                        iKey = SendMailLib.smAddMailToList(er.UserEmail, er.EmailTitle, er.EmailBody, "", "");
                        if (iKey > 0)
                        {
                            if (FormMain.EnableTrace)
                                Hlp.DbgOut("smAddMailToList() returned success.");

                            iKey = SendMailLib.smWaitAndGetResult(30000, ref iSendResult);
                            if (iKey > 0)
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("smWaitAndGetResult() returned success.");
                                // Fixed modes also update the remembered type, so a later switch
                                // to AUTO starts from the type that worked here.
                                m_iPrevSuccessSSLType = ssltype;
                                returnResult = true;
                            }
                            else
                            {
                                if (FormMain.EnableTrace)
                                    Hlp.DbgOut("smWaitAndGetResult() returned failure with " + iSendResult.ToString());
                                returnResult = false;
                            }
                        }
                        else
                        {
                            if (FormMain.EnableTrace)
                                Hlp.DbgOut("smAddMailToList() returned failure with " + SendMailLib.smGetError().ToString());
                            returnResult = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (FormMain.EnableTrace)
                        Hlp.DbgOut("Error in SMTPSend() - " + ex.Message);
                    returnResult = false;
                }
            }

            return returnResult;
        }
        
	    /// <summary>
	    /// Closes the database connection once the loop has ended; the connection object itself is
	    /// kept.
	    /// </summary>
	    private void StopWorking()
        {
            CloseDB();

            return;
        }
    }
}
