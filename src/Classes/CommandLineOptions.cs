/*
 * Declares the command-line switches that Program parses with the CommandLine library.
 * WebExtensionsService.mapCommandLineOptions then copies them into the service, joins the folder
 * options onto the base folder with a backslash and clamps the numeric ones.
 */
using CommandLine;

namespace TimeClockOBMENOWebExtensions.Classes
{
    public class CommandLineOptions
    {
        /// <summary>
        /// Null or empty is replaced with the common application data folder plus a fixed subfolder
        /// name.
        /// </summary>
        [Option('b', "base-folder", Required = false, HelpText = "The base program data folder for Time Clock OBMENO")]
        public string BaseFolder { get; set; }

        [Option('x', "xml-folder", Default = "XML", Required = false, HelpText = "The folder (relative to base-folder) where Time Clock OBMENO puts XML files to be posted")]
        public string XMLFolder { get; set; }

        [Option('k', "keep-complete", Default = true, Required = false, HelpText = "Set to true to keep XML files after posting")]
        public bool KeepComplete { get; set; }

        [Option('c', "complete-folder", Default = "XMLComplete", HelpText = "The folder (relative to the base-folder) where posted files should be placed after processing")]
        public string CompleteFolder { get; set; }

        /// <summary>
        /// Empty means the two default process names in processRunning are checked instead.
        /// </summary>
        [Option('e', "check-exe", Default = "", HelpText = "A process to check to keep this one running")]
        public string CheckExe { get; set; }

        [Option('u', "url", Default = "http://www.vendor.example/web-extensions", HelpText = "The URL that XML files should be posted to")]
        public string URL { get; set; }

        [Option('s', "script", Default = "xml-uploader.php", HelpText = "The script the XML files should be posted to")]
        public string Script { get; set; }

        /// <summary>
        /// Out-of-range values are clamped, not rejected: 5 becomes 10 and 900 becomes 600.
        /// </summary>
        [Option('f', "frequency", Default = 10, HelpText = "The update frequency in seconds (10-600)")]
        public int Frequency { get; set; }

        [Option('m', "max-threads", Default = 5, HelpText = "The maximum number of file uploaded threads (1-10)")]
        public int MaxThreads { get; set; }

        [Option('v', "verbose", Default = true, HelpText = "Prints all messages to standard output.")]
        public bool Verbose { get; set; }

    }
}
