using System.Linq;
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
            Assert.Equal(new[] { 1 }, program.PostedConnectionInfo());

            program.Exit();
            Assert.Equal(new[] { 1, 0 }, program.PostedConnectionInfo());
            Assert.Equal(1, program.TraceCount("DoWork() - outside loop"));
        }
    }
}
