/*
 * Holds the configuration, the table of running upload threads and two timers in one shared object
 * reached through Instance. Program fills the settings with mapCommandLineOptions and sets
 * bReadyToUpload when the watched process is found; frmMain then calls startTimers. One timer
 * checks every second whether the watched process is running and raises TimeClockOBMENOStarted or
 * TimeClockOBMENOStopped when that changes. The other timer scans the XML folder every Frequency
 * seconds and starts Uploader threads, oldest files first, up to MaxThreads at a time. All logging
 * goes through writeLog, which writes nothing when Verbose is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using System.Threading;
using System.Diagnostics;


namespace TimeClockOBMENOWebExtensions.Classes
{
    public class WebExtensionsService
    {
        private static WebExtensionsService instance = null;
        private static readonly object padlock = new object();
        private bool _bKeepComplete = false;
        private bool _bReadyToUpload = false;
        private bool _bTimersRunning = false;
        /// <summary>
        /// Starts false, so the first tick that finds the process running raises the Started event
        /// once.
        /// </summary>
        private bool _bTimeClockOBMENORunning = false;

        public event EventHandler TimeClockOBMENOStopped;
        public event EventHandler TimeClockOBMENOStarted;
        private string _sBaseFolder = String.Empty;
        private string _sXMLFolder = String.Empty;
        private string _sCompleteFolder = String.Empty;        
        private string _sURL = String.Empty;
        private string _sScript = String.Empty;
        private int _iFrequency = 60;
        private bool _bVerbose = true;
        private string _sEmailPostURL = String.Empty;
        private int _iMaxThreads = 4;
        private string _sCheckExe = String.Empty;
        /// <summary>
        /// Keyed by file name, so a file already being uploaded is never started twice. Timer
        /// callbacks and uploader threads both touch this table, under a lock on it.
        /// </summary>
        private Dictionary<string, Thread> uploaderThreads = new Dictionary<string,Thread>();
        /// <summary>
        /// mapCommandLineOptions replaces this with a logger writing WebExtensionsLog.txt in the
        /// base folder.
        /// </summary>
        private logging logging;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so the handlers below run off
        /// the UI thread and a slow scan can overlap the next tick.
        /// </summary>
        private System.Timers.Timer timCheckFiles = new System.Timers.Timer();
        private System.Timers.Timer timCheckForClose = new System.Timers.Timer();
             
        private WebExtensionsService()
        {
            logging = new logging(String.Empty, String.Empty);
        }
        
        public static WebExtensionsService Instance
        {
            get
            {
                // Every caller gets the same object; the lock keeps two threads that race on first
                // use from each creating one.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new WebExtensionsService();
                        instance.initialize();
                    }
                    return instance;
                }
            }
        }

        private void initialize()
        {
        }

        public void startTimers()
        {
            // Scans once right away so files already waiting don't sit for a full interval.
            checkForXMLFiles();
            writeCommandLineOptions();
            timCheckForClose.Interval = 1000;
            timCheckForClose.AutoReset = true;
            timCheckForClose.Elapsed += new ElapsedEventHandler(timCheckForClose_Elapsed);
            timCheckForClose.Start();

            // Frequency is in seconds. After mapCommandLineOptions it is 10 to 600, giving 10,000
            // to 600,000 ms; the unmapped default of 60 gives 60,000.
            timCheckFiles.Interval = Frequency * 1000;
            timCheckFiles.AutoReset = true;
            timCheckFiles.Elapsed += new ElapsedEventHandler(timCheckFiles_Elapsed);
            timCheckFiles.Start();
            TimersRunning = true;
        }

        protected virtual void OnTimeClockOBMENONotRunning(EventArgs e)
        {
            // Copying the delegate to a local means an unsubscribe on another thread between the
            // null check and the call can't leave it null. Handlers run on the timer's thread.
            EventHandler handler = TimeClockOBMENOStopped;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnTimeClockOBMENORunning(EventArgs e)
        {
            EventHandler handler = TimeClockOBMENOStarted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        void timCheckForClose_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Events fire only on a change: ticks of running, running, stopped raise one Started
            // and then one Stopped.
            if (!processRunning())
            {
                if (_bTimeClockOBMENORunning)
                {
                    _bTimeClockOBMENORunning = false;
                    OnTimeClockOBMENONotRunning(EventArgs.Empty);
                }
            }
            else
            {
                if (!_bTimeClockOBMENORunning)
                {
                    _bTimeClockOBMENORunning = true;
                    OnTimeClockOBMENORunning(EventArgs.Empty);
                }
            }

        }

        public bool processRunning()
        {
            bool bRunning = false;

            // GetProcessesByName matches names without the .exe extension; any single match counts
            // as running.
            if (CheckExe.Length > 0)
            {
                Process[] myProc = Process.GetProcessesByName(CheckExe);
                if (myProc.Count() > 0)
                {
                    bRunning = true;
                }
            }
            else //default client executables
            {
                // With no CheckExe, either of these two names counts.
                Process[] myProc = Process.GetProcessesByName("timeclockmts");
                Process[] myClientProc = Process.GetProcessesByName("timeclockmtsclient");
                if (myProc.Count() > 0 || myClientProc.Count() > 0)
                {
                    bRunning = true;
                }
            }
            return bRunning;
        }

        void timCheckFiles_Elapsed(object sender, ElapsedEventArgs e)
        {
            checkForXMLFiles();
        }


        public void checkForXMLFiles()
        {
            // Stays closed until Program sets bReadyToUpload, which it does only when the watched
            // process was found at startup.
            if (!_bReadyToUpload)
            {
                return;
            }



            // A finishing uploader removes its entry from another thread, so the table is read
            // and changed under its lock.
            lock (uploaderThreads)
            {
                // Example: with MaxThreads 5 and 5 entries, this logs that all are busy and starts
                // nothing.
                if (UploaderThreads.Count < MaxThreads)
                {
                    if (bDirectoryExists(XMLFolder))
                    {
                        Uploader uploader;
                        DirectoryInfo dir = new DirectoryInfo(XMLFolder);
                        // Oldest files by creation time are started first. The extension test
                        // below is case-insensitive, so .XML also matches.
                        FileInfo[] infos = dir.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                        foreach (FileInfo finfo in infos)
                        {
                            if (finfo.Extension.ToLower() == ".xml")
                            {
                                // A file whose upload is still running keeps its entry, so it is
                                // skipped rather than started twice.
                                if (!UploaderThreads.ContainsKey(finfo.Name))
                                {
                                    uploader = new Uploader();
                                    uploader.Filename = finfo.Name;
                                    Thread t = new Thread(uploader.DoWork);
                                    // Added while the lock is held, and DoWork needs the same lock
                                    // to remove it, so the entry can't be removed before it
                                    // exists.
                                    UploaderThreads.Add(finfo.Name, t);
                                    t.Start();
                                    writeLog("Starting uploader thread " + UploaderThreads.Count + " of " + MaxThreads);
                                }
                                // Counts every entry, old and new: with MaxThreads 5 and 3 busy,
                                // the two oldest new files start and the loop stops.
                                if (uploaderThreads.Count >= MaxThreads)
                                {
                                    writeLog("checkForXMLFile:: MaxThreads " + MaxThreads.ToString() + " are busy");
                                    break; //break if we are at max uploaders
                                }
                            }
                        }
                    }
                    else //log message
                    {
                        // A missing folder is only logged; the next tick checks again.
                        writeLog("checkForXMLFile::" + XMLFolder + " doesn't exist");
                    }
                }
                else //log if we have our max
                {
                    writeLog("checkForXMLFile:: MaxThreads " + MaxThreads.ToString() + " are busy"); 
                }
            }
        }
        

        /// <summary>
        /// Returns false when any of the three folders is missing, yet still assigns every setting.
        /// An exception stops the mapping where it was thrown and also returns false.
        /// </summary>
        public bool mapCommandLineOptions(CommandLineOptions pOptions)
        {
            bool bReturn = true;
            try
            {
                if (pOptions.BaseFolder == null || pOptions.BaseFolder.Length == 0)
                {
                    pOptions.BaseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + '\\' + "Time Clock OBMENO";
                }

                if (bDirectoryExists(pOptions.BaseFolder))
                {
                    BaseFolder = pOptions.BaseFolder;
                }
                else
                {
                    // Stored even when missing; the XML, complete and log paths are still built
                    // from it.
                    BaseFolder = pOptions.BaseFolder;
                    bReturn = false;
                }

                // Folder options are relative: base C:\Data with XML gives C:\Data\XML.
                if (bDirectoryExists(pOptions.BaseFolder + "\\" + pOptions.XMLFolder))
                {
                    XMLFolder = pOptions.BaseFolder + "\\" + pOptions.XMLFolder;
                }
                else
                {
                    XMLFolder = pOptions.BaseFolder + "\\" + pOptions.XMLFolder;
                    bReturn = false;
                }

                KeepComplete = pOptions.KeepComplete;

                if (bDirectoryExists(pOptions.BaseFolder + "\\" + pOptions.CompleteFolder))
                {
                    CompleteFolder = pOptions.BaseFolder + "\\" + pOptions.CompleteFolder;
                }
                else
                {

                    CompleteFolder = pOptions.BaseFolder + "\\" + pOptions.CompleteFolder;
                    bReturn = false;
                }

                URL = pOptions.URL;
                Script = pOptions.Script;

                Frequency = pOptions.Frequency;

                // Clamped here, before startTimers reads it for the scan interval.
                if (Frequency < 10)
                {
                    Frequency = 10;
                }

                if (Frequency > 600)
                {
                    Frequency = 600;
                }

                MaxThreads = pOptions.MaxThreads;

                // Clamped into 1 to 10, so at least one upload can always run: 0 becomes 1 and 20
                // becomes 10.
                if (MaxThreads < 1)
                {
                    MaxThreads = 1;
                }

                if (MaxThreads > 10)
                {
                    MaxThreads = 10;
                }


                Verbose = pOptions.Verbose;
                CheckExe = pOptions.CheckExe;

                // Built after BaseFolder is set, so the new log file lands there, and its
                // constructor truncates any earlier log. The options are then logged into it.
                logging = new logging(BaseFolder, "WebExtensionsLog.txt");
                writeCommandLineOptions();

            }
            catch (Exception exc)
            {
                writeError(exc);               
                bReturn = false;
            }

            return bReturn;
        }

        public void writeCommandLineOptions()
        {
            writeLog("BaseFolder::" + BaseFolder);
            writeLog("XMLFolder::" + XMLFolder);
            writeLog("KeepComplete::" + KeepComplete.ToString());
            writeLog("CompleteFolder::" + CompleteFolder);
            writeLog("URL::" + URL);
            writeLog("Script::" + Script);
            writeLog("Frequency::" + Frequency.ToString());
            writeLog("MaxThreads::" + MaxThreads.ToString());
            writeLog("Verbose::" + Verbose.ToString());
            writeLog("CheckExe::" + CheckExe);
        }

        public void writeLog(string pLogMessage)
        {
            // Nothing is written when Verbose is false, including errors from writeError.
            if (Verbose && logging.FullPathLogFile.Length > 0)
            {
                logging.writeMessage(pLogMessage);
            }
        }

        /// <summary>
        /// Logs the message, source and target method as three lines, not the stack trace.
        /// </summary>
        public void writeError(Exception e)
        {
                writeLog("Error: " + e.Message);
                writeLog("Source: " + e.Source);
                writeLog("Raised By: " + e.TargetSite);               
        }


        public string BaseFolder
        {
            get
            {
                return _sBaseFolder;
            }
            set
            {
                _sBaseFolder = value;
            }
        }

        public string XMLFolder
        {
            get
            {
                return _sXMLFolder;
            }
            set
            {
                _sXMLFolder = value;
            }
        }


        public bool KeepComplete
        {
            get
            {
                return _bKeepComplete;
            }
            set
            {
                _bKeepComplete = value;
            }
        }

        public bool Verbose
        {
            get
            {
                return _bVerbose;
            }
            set
            {
                _bVerbose = value;
            }
        }

        public string CheckExe
        {
            get
            {
                return _sCheckExe;
            }
            set
            {
                _sCheckExe = value;
            }
        }

        public string URL
        {
            get
            {
                return _sURL;
            }
            set
            {
                _sURL = value;
            }
        }

        public string Script
        {
            get
            {
                return _sScript;
            }
            set
            {
                _sScript = value;
            }
        }



        public int Frequency {

            get 
            {
                return _iFrequency;
            }
            set 
            {
                _iFrequency = value;
            }
        }

        public int MaxThreads
        {
            get
            {
                return _iMaxThreads;
            }
            set
            {
                _iMaxThreads = value;
            }
        }

        public string CompleteFolder
        {
            get
            {
                return _sCompleteFolder;
            }
            set
            {
                _sCompleteFolder = value;
            }
        }

        public bool TimersRunning
        {
            get
            {
                return _bTimersRunning;
            }
            set
            {
                _bTimersRunning = value;
            }
        }

        /// <summary>
        /// Joined with one slash, so a URL ending in a slash gives a double slash before the script
        /// name.
        /// </summary>
        public string UploadLocation
        {
            get
            {
                return URL + "/" + Script;
            }
        }

        /// <summary>
        /// Returns the live table, not a copy. Callers that read or change it lock on it, as
        /// Uploader, checkForXMLFiles and Program do.
        /// </summary>
        public Dictionary<string, Thread> UploaderThreads
        {
            get
            {
                return uploaderThreads;
            }
        }

        /// <summary>
        /// Read-only here; only the one-second timer updates it.
        /// </summary>
        public bool TimeClockOBMENORunning
        {
            get
            {
                return _bTimeClockOBMENORunning;
            }
        }



        /// <summary>
        /// With the default empty path, Directory.Exists returns false.
        /// </summary>
        private bool bDirectoryExists(string sPath = "")
        {
            return Directory.Exists(sPath);
        }


        /// <summary>
        /// Gate read by checkForXMLFiles; Program sets it once when the watched process is found at
        /// startup.
        /// </summary>
        public bool bReadyToUpload
        {
            get
            {
                return _bReadyToUpload;
            }
            set
            {
                _bReadyToUpload = value;
            }
        }
    }
}
