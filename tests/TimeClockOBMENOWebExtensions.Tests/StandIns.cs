/*
 * Shared test helpers: fresh temporary base folders, option parsing with the CommandLineParser
 * library, log reading, polling with a time limit, free loopback ports, and starting the programs
 * built under stubs. UploadServer combines these to run XmlUploader on a free port. It waits until
 * the server accepts connections, then gives test classes an upload URL and the folder where
 * posted files land.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommandLine;
using TimeClockOBMENOWebExtensions.Classes;
using Xunit;

// WebExtensionsService is one shared instance, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeClockOBMENOWebExtensions.Tests
{
    /// <summary>
    /// Test folders, option parsing as Program does it, and the built stand-ins in stubs/.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// A new base folder holding XML and XMLComplete.
        /// </summary>
        public static string NewBase()
        {
            // A GUID in the name keeps each test's folders apart.
            string sBase = Path.Combine(Path.GetTempPath(), "webext-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(sBase, "XML"));
            Directory.CreateDirectory(Path.Combine(sBase, "XMLComplete"));
            return sBase;
        }

        public static CommandLineOptions Parse(params string[] args)
        {
            CommandLineOptions options = null;
            // WithParsed runs only when parsing succeeds, so options stays null on, for example,
            // an unknown option.
            Parser.Default.ParseArguments<CommandLineOptions>(args).WithParsed(parsed => options = parsed);
            return options;
        }

        public static string ReadLog(string sBase, string sLogFile = "WebExtensionsLog.txt")
        {
            try
            {
                // A missing or in-use log reads as empty, so callers polling through WaitFor
                // simply try again.
                return File.ReadAllText(Path.Combine(sBase, sLogFile));
            }
            catch (IOException)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Polls every 50 ms and returns true once the condition holds, or false after more than
        /// iSeconds have passed (20 by default).
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int iSeconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > iSeconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read back and then released
            // for the caller to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>
        /// Starts stubs/&lt;sName&gt;, built in the same configuration as the tests.
        /// </summary>
        public static Process Start(string sName, string sArguments)
        {
            DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // From the test output folder, five parents up is the folder holding stubs;
            // output.Parent.Name is the build configuration, so a Debug test run starts the Debug
            // build of the program.
            string sPath = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", sName, "bin", output.Parent.Name, "net10.0", sName);
            return Process.Start(new ProcessStartInfo(sPath, sArguments) { UseShellExecute = false });
        }
    }

    /// <summary>
    /// The XmlUploader stand-in on a free loopback port, saving into its own folder.
    /// </summary>
    public sealed class UploadServer : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own folder, so files saved by one class's server are kept apart
        /// from another's.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "webext-server-" + Guid.NewGuid().ToString("N"));
        public readonly string URL;
        private readonly Process _process;

        public UploadServer()
        {
            int iPort = StandIns.FreePort();
            // XmlUploader answers POST on any path, so the /web-extensions part only gives the
            // upload URL a path.
            URL = "http://127.0.0.1:" + iPort + "/web-extensions";
            _process = StandIns.Start("XmlUploader", "--urls http://127.0.0.1:" + iPort + " --folder \"" + Folder + "\"");
            // The constructor blocks until a TCP connection succeeds, so no test posts before the
            // server listens.
            Assert.True(StandIns.WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", iPort)) { return true; }
                }
                catch (SocketException)
                {
                    return false;
                }
            }), "XmlUploader did not start");
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }
}
