/*
 * Allows one running copy per session through a named mutex and parses the arguments into the
 * shared service. It shows the hidden main form only if the watched process is already running;
 * otherwise Main returns and the program ends. On exit it waits for every upload thread still in
 * the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TimeClockOBMENOWebExtensions.Classes;
using System.Threading;
using CommandLine;

namespace TimeClockOBMENOWebExtensions
{
    static class Program
    {
        /// <summary>
        /// Created already owned; only the first process to create this name gets ownership.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{B5024521-7512-40C2-98BF-11EB82CDCA5B}");
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            CommandLineOptions options = new CommandLineOptions();
            WebExtensionsService WebExtensionsService = WebExtensionsService.Instance;
            Application.ApplicationExit += new EventHandler(OnApplicationExit);

            // Zero timeout: in the owning process this succeeds at once, while in a second copy it
            // fails and Main ends without doing anything further.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                // WithParsed replaces options only when parsing succeeds; the Tag test decides the
                // branch.
                if (Parser.Default.ParseArguments<CommandLineOptions>(args).WithParsed(parsed => options = parsed).Tag == ParserResultType.Parsed)
                {
                    // Missing folders don't stop startup here; the scan logs them when it runs.
                    WebExtensionsService.mapCommandLineOptions(options);
                    Application.SetCompatibleTextRenderingDefault(false);
                    if (WebExtensionsService.processRunning())
                    {
                        WebExtensionsService.writeLog("CheckExe Process Running setting bReadyToUpload to true");
                        WebExtensionsService.bReadyToUpload = true;

                        // Blocks until Application.Exit, which the form calls when the watched
                        // process stops.
                        Application.Run(new frmMain());
                    }
                    else
                    {
                        WebExtensionsService.writeLog("CheckExe Process Not Running");
                    }
                }
                else
                {
                    WebExtensionsService.writeLog("Invalid CommandLine Parameters");
                    Application.Exit();
                }
            }

        }

        private static void OnApplicationExit(object sender, EventArgs e)
        {
            WebExtensionsService WebExtensionsService = WebExtensionsService.Instance;
            WebExtensionsService.writeLog("Closing TimeClockOBMENOWebExtensions");
            // ToList copies the table, under its lock, because uploader threads remove their own
            // entries while this loop runs. Each Join blocks until that upload finishes.
            List<KeyValuePair<string, Thread>> entries;
            lock (WebExtensionsService.UploaderThreads)
            {
                entries = WebExtensionsService.UploaderThreads.ToList();
            }
            foreach (KeyValuePair<string, Thread> entry in entries)
            {
                entry.Value.Join();
                WebExtensionsService.writeLog("Waiting for " + entry.Key + " uploader thread to finish");
            }
            WebExtensionsService.writeLog("Closed TimeClockOBMENOWebExtensions");
        }
    }
}
