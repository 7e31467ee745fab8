/*
 * Checks that mapping parsed command-line options into the shared WebExtensionsService sets its
 * folders, upload URL and limits as expected. Each test parses arguments with Parse, maps them,
 * and reads back the properties or the log. Every test uses a fresh base folder from NewBase, so
 * no test sees another's files.
 */
using System.IO;
using TimeClockOBMENOWebExtensions.Classes;
using Xunit;
using static TimeClockOBMENOWebExtensions.Tests.StandIns;

namespace TimeClockOBMENOWebExtensions.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Instance is one object shared by every test, which is why parallel test runs are turned
        /// off; each test maps its own options before it reads anything.
        /// </summary>
        private readonly WebExtensionsService WebExtensionsService = WebExtensionsService.Instance;

        [Fact]
        public void MapJoinsFoldersToBaseAndLogsEverySetting()
        {
            string sBase = NewBase();
            // The expected forms are backslash-joined folder paths and the script name appended to
            // the -u URL; the log is expected directly in the base folder.
            Assert.True(WebExtensionsService.mapCommandLineOptions(Parse("-b", sBase, "-e", "Watched", "-u", "http://127.0.0.1:1/x")));

            Assert.Equal(sBase + "\\XML", WebExtensionsService.XMLFolder);
            Assert.Equal(sBase + "\\XMLComplete", WebExtensionsService.CompleteFolder);
            Assert.Equal("http://127.0.0.1:1/x/xml-uploader.php", WebExtensionsService.UploadLocation);
            string sLog = ReadLog(sBase);
            Assert.Contains("XMLFolder::" + sBase + "\\XML", sLog);
            Assert.Contains("CheckExe::Watched", sLog);
            Assert.Contains("MaxThreads::5", sLog);
        }

        /// <summary>
        /// Out-of-range values are expected to be clamped: a frequency of 5 rises to 10 and 900
        /// falls to 600, while 0 threads rise to 1 and 12 fall to 10.
        /// </summary>
        [Theory]
        [InlineData("5", "0", 10, 1)]
        [InlineData("900", "12", 600, 10)]
        public void MapClampsFrequencyAndMaxThreads(string sFrequency, string sMaxThreads, int iFrequency, int iMaxThreads)
        {
            WebExtensionsService.mapCommandLineOptions(Parse("-b", NewBase(), "-f", sFrequency, "-m", sMaxThreads));

            Assert.Equal(iFrequency, WebExtensionsService.Frequency);
            Assert.Equal(iMaxThreads, WebExtensionsService.MaxThreads);
        }

        [Fact]
        public void MapReturnsFalseForAMissingFolderButKeepsTheSetting()
        {
            string sBase = NewBase();
            // NoSuchFolder is never created under the new base, so mapping reports false, yet
            // XMLFolder still holds the joined path.
            Assert.False(WebExtensionsService.mapCommandLineOptions(Parse("-b", sBase, "-x", "NoSuchFolder")));
            Assert.Equal(sBase + "\\NoSuchFolder", WebExtensionsService.XMLFolder);
        }
    }
}
