/*
 * Runs the program against the database and a netDumbster SMTP sink, and checks what the worker
 * sends and what it writes back to email_sendresult. Each test resets the tables, queues records
 * with Db.Queue, and then polls current_state until the worker's pass is over before calling Exit.
 * The states seen here are 0 while queued, 2 after a send and 3 after a failed send, and
 * number_of_trial counts the attempts.
 */
using System;
using System.Linq;
using netDumbster.smtp;
using Xunit;

namespace UCEmailSender.Tests
{
    /// <summary>The worker as FormMain starts it, on the database and a local SMTP sink.</summary>
    public class SendingTests : IDisposable
    {
        /// <summary>
        /// Db.Reset stores this port as the SMTP server's, and the other test classes use it too.
        /// The assembly turns off parallel tests, so only one sink listens at a time.
        /// </summary>
        public const int SmtpPort = 2526;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh sink, and Dispose
        /// stops it.
        /// </summary>
        readonly SimpleSmtpServer m_smtp = SimpleSmtpServer.Start(SmtpPort);

        public void Dispose()
        {
            m_smtp.Stop();
        }

        [Fact]
        public void SendsEachQueuedNewAccountRecordFromTheTemplate()
        {
            // Sending is on, with a retry count of 5.
            Db.Reset(1, 5, SmtpPort);
            Db.Query("INSERT INTO email_useradded VALUES ('Welcome', 'Dear %userName%, your ID is %userID%.')");
            int john = Db.Queue("jdoe", "John", "john@example.com");
            int anna = Db.Queue("asmith", "Anna", "anna@example.com");
            int other = Db.Queue("bjones", "Bob", "bob@example.com", kind: 0);

            RunningProgram program = new RunningProgram();
            RunningProgram.WaitFor(() => Db.State(john) == 2 && Db.State(anna) == 2);
            // Waiting for the kind-0 record's trace makes sure the worker has passed it before
            // Exit.
            program.WaitForTrace("kind: 0");
            program.Exit();

            // A record of another kind has no contents to send, so it stays queued.
            Assert.Equal(0, Db.State(other));
            Assert.Equal(2, m_smtp.ReceivedEmailCount);
            SmtpMessage mail = m_smtp.ReceivedEmail.Single(m => m.ToAddresses[0].Address == "john@example.com");
            Assert.Equal("Welcome", mail.Subject);
            // %userName% is filled from first_name and %userID% from user_id.
            Assert.Equal("Dear John, your ID is jdoe.", mail.MessageParts[0].BodyData);
            Assert.Contains(m_smtp.ReceivedEmail, m => m.ToAddresses[0].Address == "anna@example.com");
            // A mail that goes through on the first try counts as one attempt.
            Assert.Equal(1, Db.Trials(john));
        }

        [Fact]
        public void WritesTheDefaultMailWithoutATemplate()
        {
            Db.Reset(1, 5, SmtpPort);
            // With no email_useradded row, the worker writes its own subject and body.
            int key = Db.Queue("asmith", "Anna", "anna@example.com");

            RunningProgram program = new RunningProgram();
            RunningProgram.WaitFor(() => Db.State(key) == 2);
            program.Exit();

            SmtpMessage mail = Assert.Single(m_smtp.ReceivedEmail);
            Assert.Equal("UCS Account was created for Anna", mail.Subject);
            Assert.StartsWith("Dear Anna," + Environment.NewLine + "Your new UCS account", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void SendsOnceATemplateWithoutContentIsMended()
        {
            Db.Reset(1, 5, SmtpPort);
            Db.Query("INSERT INTO email_useradded VALUES ('Welcome', NULL)");
            int key = Db.Queue("jdoe", "John", "john@example.com");

            RunningProgram program = new RunningProgram();
            // The title trace shows the template was read, yet the record stays queued while its
            // content is NULL. Start Server then runs another pass on the mended row.
            program.WaitForTrace("Email Title : Welcome");
            Db.Query("UPDATE email_useradded SET email_content = 'Dear %userName%.'");
            program.Click(program.ServerMenu("S&tart Server"));
            RunningProgram.WaitFor(() => Db.State(key) == 2);
            program.Exit();

            Assert.Equal("Dear John.", Assert.Single(m_smtp.ReceivedEmail).MessageParts[0].BodyData);
        }

        [Fact]
        public void MarksTheRecordFailedWhenTheSmtpServerIsDownAndStopsAtTheRetryCount()
        {
            // With a retry count of 1, a single failed attempt reaches the limit.
            Db.Reset(1, 1, SmtpPort + 1); // nothing listens there
            int key = Db.Queue("jdoe", "John", "john@example.com");

            RunningProgram program = new RunningProgram();
            RunningProgram.WaitFor(() => Db.State(key) == 3);
            Assert.Equal(1, Db.Trials(key));

            // At the retry count the record is no longer taken.
            program.Click(program.ServerMenu("S&tart Server"));
            // This trace counts the records the pass took.
            program.WaitForTrace("We have 0 record(s) in the table, emailtosend.");
            program.Exit();
            Assert.Equal(1, Db.Trials(key));
        }

        [Fact]
        public void SendsNothingWhenSendingIsOff()
        {
            // Sending is off, so the worker logs the setting, never contacts the sink and leaves
            // the record at state 0.
            Db.Reset(0, 5, SmtpPort);
            int key = Db.Queue("jdoe", "John", "john@example.com");

            RunningProgram program = new RunningProgram();
            program.WaitForTrace("We have EnableEmailSending = 0");
            program.Exit();

            Assert.Equal(0, m_smtp.ReceivedEmailCount);
            Assert.Equal(0, Db.State(key));
        }
    }
}
