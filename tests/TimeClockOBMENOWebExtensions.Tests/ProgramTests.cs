/*
 * Runs the built program as its own process under mono against the XmlUploader server shared by
 * the class fixture, and checks its life from start to end. While the watched TimeClockOBMENO
 * process runs, files are posted and moved; once that process is killed the program closes; if it
 * never ran, the program exits at once. The other tests drive the logging class directly,
 * including writes on a nearly full tmpfs mount, and check that Verbose gates writeLog. Test and
 * program exchange state only through the base folder's files and log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TimeClockOBMENOWebExtensions.Classes;
using Xunit;
using static TimeClockOBMENOWebExtensions.Tests.StandIns;

namespace TimeClockOBMENOWebExtensions.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit start one UploadServer for all tests in this class, pass it to the
    /// constructor and dispose it after the last test.
    /// </summary>
    public class ProgramTests : IClassFixture<UploadServer>
    {
        private readonly UploadServer _server;

        public ProgramTests(UploadServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Starts the built program under mono, as the README does.
        /// </summary>
        private static Process StartProgram(string sArguments)
        {
            // The program's executable is expected beside the test assembly in the test output
            // folder.
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TimeClockOBMENOWebExtensions.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + sExe + "\" " + sArguments) { UseShellExecute = false });
        }

        [Fact]
        public void PostsWhileTheWatchedProgramRunsAndEndsWithIt()
        {
            string sBase = NewBase();
            File.WriteAllText(Path.Combine(sBase, "XML", "first.xml"), "<first>" + sBase + "</first>");
            File.WriteAllText(Path.Combine(sBase, "XML", "second.xml"), "<second>" + sBase + "</second>");
            // The watched process starts first, since the program run with -e TimeClockOBMENO is
            // expected to end once no process of that name runs.
            Process watched = Start("TimeClockOBMENO", "");
            Process program = StartProgram("-b \"" + sBase + "\" -e TimeClockOBMENO -u " + _server.URL);
            try
            {
                // Both files reaching XMLComplete shows each was posted and moved; the
                // running-event line is awaited next, before the watched process is killed.
                Assert.True(WaitFor(() => File.Exists(Path.Combine(sBase, "XMLComplete", "first.xml")) && File.Exists(Path.Combine(sBase, "XMLComplete", "second.xml"))));
                Assert.True(WaitFor(() => ReadLog(sBase).Contains("Time CLock OBMENO running event!")));
                watched.Kill();

                // Up to 15 seconds are allowed for the program to notice that the watched process
                // is gone and to close.
                Assert.True(program.WaitForExit(15000), "the program did not end with the watched program");
                string sLog = ReadLog(sBase);
                Assert.Contains("Time CLock OBMENO not running event!", sLog);
                // EndsWith checks that the closing line is the very last text in the log.
                Assert.EndsWith("Closed TimeClockOBMENOWebExtensions" + Environment.NewLine, sLog);
                // XmlUploader saves a file only when the MD5 sent with it matches, so equal bytes
                // show a correct post as well as an intact move.
                Assert.Equal(File.ReadAllBytes(Path.Combine(sBase, "XMLComplete", "first.xml")), File.ReadAllBytes(Path.Combine(_server.Folder, "first.xml")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(sBase, "XMLComplete", "second.xml")), File.ReadAllBytes(Path.Combine(_server.Folder, "second.xml")));
            }
            finally
            {
                // This cleanup runs even when an assertion fails, so neither process outlives the
                // test.
                if (!watched.HasExited) watched.Kill();
                if (!program.HasExited) program.Kill();
            }
        }

        [Fact]
        public void EndsAtOnceWithoutTheWatchedProgram()
        {
            string sBase = NewBase();
            File.WriteAllText(Path.Combine(sBase, "XML", "waiting.xml"), "<waiting/>");
            Process program = StartProgram("-b \"" + sBase + "\" -e NoSuchProcess -u " + _server.URL);

            // NoSuchProcess never runs, so the program must exit on its own with the not-running
            // line last, leaving waiting.xml in XML.
            Assert.True(program.WaitForExit(30000));
            Assert.EndsWith("CheckExe Process Not Running" + Environment.NewLine, ReadLog(sBase));
            Assert.True(File.Exists(Path.Combine(sBase, "XML", "waiting.xml")));
        }

        [Fact]
        public void LogWritesHeaderAndMessagesAndCopiesForEmail()
        {
            string sBase = NewBase();
            logging log = new logging(sBase, "test-log.txt");
            log.writeMessage("a message");
            // The copy is taken between the two messages, so it holds only the first; StartsWith
            // then checks that the copy is a prefix of the full log.
            string sCopy = log.sPathtoLogCopy();
            log.writeMessage("after the copy");
            logging.closeLogFile();

            string sLog = ReadLog(sBase, "test-log.txt");
            string sCopied = ReadLog(sBase, "log_email.txt");
            // The header is expected to name the running assembly, here the test assembly, and the
            // machine.
            Assert.Contains(": TimeClockOBMENOWebExtensions.Tests ", sLog);
            Assert.Contains("Computer Name:" + Environment.MachineName, sLog);
            Assert.EndsWith(": a message" + Environment.NewLine, sCopied);
            Assert.Equal(sBase + "\\log_email.txt", sCopy);
            Assert.StartsWith(sCopied, sLog);
            Assert.EndsWith(": after the copy" + Environment.NewLine, sLog);
        }

        [Fact]
        public void AFailedLogWriteDoesNotBlockLaterMessages()
        {
            // A full filesystem takes the open and then fails the write, as a full disk does.
            string sFull = NewBase();
            // A 16 KiB tmpfs is mounted over the base folder; the 16384-byte filler then uses all
            // of it, so the constructor's write fails.
            Process.Start("mount", "-t tmpfs -o size=16k tmpfs " + sFull).WaitForExit();
            try
            {
                File.WriteAllBytes(Path.Combine(sFull, "filler"), new byte[16384]);
                // The constructor runs on a task with a 10-second limit, so a hang fails the test
                // instead of stalling the whole run.
                Assert.True(Task.Run(() => new logging(sFull, "test-log.txt")).Wait(10000), "logging hung after a failed write");
                File.Delete(Path.Combine(sFull, "filler"));
                // Once space is freed, a new logger must write again, which shows that the failed
                // write does not block later messages.
                new logging(sFull, "test-log.txt").writeMessage("logged again");
                Assert.EndsWith(": logged again" + Environment.NewLine, ReadLog(sFull, "test-log.txt"));
            }
            finally
            {
                // A lazy unmount detaches the tmpfs even if a file on it is still open.
                Process.Start("umount", "-l " + sFull).WaitForExit();
            }
        }

        [Fact]
        public void NothingIsLoggedWhenNotVerbose()
        {
            string sBase = NewBase();
            WebExtensionsService WebExtensionsService = WebExtensionsService.Instance;
            WebExtensionsService.mapCommandLineOptions(Parse("-b", sBase));
            WebExtensionsService.Verbose = false;
            WebExtensionsService.writeLog("hidden message");
            // Verbose is turned back on so the second message appears, and it stays on for later
            // tests that share the instance.
            WebExtensionsService.Verbose = true;
            WebExtensionsService.writeLog("shown message");

            Assert.DoesNotContain("hidden message", ReadLog(sBase));
            Assert.Contains("shown message", ReadLog(sBase));
        }
    }
}
