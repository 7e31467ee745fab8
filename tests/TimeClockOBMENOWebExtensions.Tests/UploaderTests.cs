/*
 * Runs single scans of the shared WebExtensionsService against the XmlUploader server and checks
 * where each file ends up: posted and moved to XMLComplete, left in XML, or deleted. Scan maps the
 * options, writes the files, sets bReadyToUpload and calls checkForXMLFiles. It then polls until
 * UploaderThreads is empty and returns the log. AssertPosted compares the bytes the server saved
 * with the moved copy. Failure paths use a port with nothing listening, or a complete folder that
 * does not exist.
 */
using System.IO;
using System.Threading;
using TimeClockOBMENOWebExtensions.Classes;
using Xunit;
using static TimeClockOBMENOWebExtensions.Tests.StandIns;

namespace TimeClockOBMENOWebExtensions.Tests
{
    public class UploaderTests : IClassFixture<UploadServer>
    {
        private readonly WebExtensionsService WebExtensionsService = WebExtensionsService.Instance;
        private readonly UploadServer _server;

        public UploaderTests(UploadServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Maps the options as Program does, writes the files into XML, runs one scan and waits
        /// until every uploader thread has finished.
        /// </summary>
        private string Scan(string sBase, CommandLineOptions options, params string[] files)
        {
            WebExtensionsService.mapCommandLineOptions(options);
            foreach (string sFile in files)
            {
                // Each file's content includes its base folder, so same-named files from different
                // tests differ.
                File.WriteAllText(Path.Combine(sBase, "XML", sFile), "<" + sFile + " base=\"" + sBase + "\"/>");
                // The 20 ms pause gives the files distinct write times in the given order, which
                // the MaxThreads test needs to tell older from newer.
                Thread.Sleep(20);
            }
            // The flag is set just before the single direct call to checkForXMLFiles.
            WebExtensionsService.bReadyToUpload = true;
            WebExtensionsService.checkForXMLFiles();
            // Waiting for UploaderThreads to empty means the files and log are read only after
            // every upload thread has finished.
            Assert.True(WaitFor(() => WebExtensionsService.UploaderThreads.Count == 0));
            return ReadLog(sBase);
        }

        private void AssertPosted(string sBase, string sFile)
        {
            // XmlUploader saves nothing unless the MD5 matches, so equal bytes also show that the
            // service sent a correct hash.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Folder, sFile)), File.ReadAllBytes(Path.Combine(sBase, "XMLComplete", sFile)));
            Assert.False(File.Exists(Path.Combine(sBase, "XML", sFile)));
        }

        [Fact]
        public void XmlFilesOfAnyCaseArePostedAndMoved()
        {
            string sBase = NewBase();
            // other.txt is not an XML file and must stay, while both lower-case and upper-case
            // .xml extensions must be posted.
            Scan(sBase, Parse("-b", sBase, "-u", _server.URL), "lower.xml", "UPPER.XML", "other.txt");

            AssertPosted(sBase, "lower.xml");
            AssertPosted(sBase, "UPPER.XML");
            Assert.True(File.Exists(Path.Combine(sBase, "XML", "other.txt")));
        }

        [Fact]
        public void AFileInTheCompleteFolderIsReplaced()
        {
            string sBase = NewBase();
            // An older file of the same name already sits in XMLComplete, and the posted file must
            // replace it.
            File.WriteAllText(Path.Combine(sBase, "XMLComplete", "same.xml"), "older");
            Scan(sBase, Parse("-b", sBase, "-u", _server.URL), "same.xml");

            AssertPosted(sBase, "same.xml");
        }

        [Fact]
        public void MaxThreadsLimitsAScanToTheOldestFiles()
        {
            string sBase = NewBase();
            // With one thread, only older.xml, written first, is posted, and the busy message is
            // expected in the log.
            string sLog = Scan(sBase, Parse("-b", sBase, "-u", _server.URL, "-m", "1"), "older.xml", "newer-a.xml");

            AssertPosted(sBase, "older.xml");
            Assert.True(File.Exists(Path.Combine(sBase, "XML", "newer-a.xml")));
            Assert.Contains("MaxThreads 1 are busy", sLog);
        }

        [Fact]
        public void WithoutKeepCompleteThePostedFileIsDeleted()
        {
            string sBase = NewBase();
            CommandLineOptions options = Parse("-b", sBase, "-u", _server.URL);
            // KeepComplete is cleared on the parsed options before mapping, so the posted file is
            // expected to vanish from both folders.
            options.KeepComplete = false;
            Scan(sBase, options, "gone.xml");

            Assert.True(File.Exists(Path.Combine(_server.Folder, "gone.xml")));
            Assert.False(File.Exists(Path.Combine(sBase, "XML", "gone.xml")));
            Assert.False(File.Exists(Path.Combine(sBase, "XMLComplete", "gone.xml")));
        }

        [Fact]
        public void AFailedUploadLeavesTheFile()
        {
            string sBase = NewBase();
            // A free port with nothing listening makes the post fail.
            Scan(sBase, Parse("-b", sBase, "-u", "http://127.0.0.1:" + FreePort() + "/web-extensions"), "stays.xml");

            Assert.True(WaitFor(() => ReadLog(sBase).Contains("stays.xml  UPLOAD FAILED")));
            Assert.True(File.Exists(Path.Combine(sBase, "XML", "stays.xml")));
        }

        [Fact]
        public void AFailedMoveDeletesTheSource()
        {
            string sBase = NewBase();
            // A complete folder that does not exist makes the move fail after a good post, yet the
            // source is still expected to be gone from XML.
            Scan(sBase, Parse("-b", sBase, "-u", _server.URL, "-c", "NoSuchFolder"), "unmoved.xml");

            Assert.True(WaitFor(() => ReadLog(sBase).Contains("unmoved.xml  UPLOAD SUCCESSFUL MOVE FAILED")));
            Assert.True(File.Exists(Path.Combine(_server.Folder, "unmoved.xml")));
            Assert.False(File.Exists(Path.Combine(sBase, "XML", "unmoved.xml")));
        }
    }
}
