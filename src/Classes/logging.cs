/*
 * Writes timestamped lines to a log file, opening it in append mode, writing and closing it for
 * each message. Unless a debugger is attached, the constructor recreates the file empty and then
 * logs product and machine details. The stream, the in-use flag and the lock are static, so every
 * instance shares them. With a debugger attached, writeMessage writes nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace TimeClockOBMENOWebExtensions.Classes
{
    public class logging
    {
        private static FileStream _fsLogFile;
        private static bool bLogFileOpen = false;
        private static readonly object padlock = new object();
        private string _sPathToLogFile = String.Empty;
        private string _sLogFile = String.Empty;
        
        public logging(string pPathToLogFile, string pLogFile)
        {
            _sPathToLogFile = pPathToLogFile;
            _sLogFile = pLogFile;
            initialize();
        }

        private void initialize()
        {
            if (!Debugger.IsAttached)
            {
                try
                {
                    // FileMode.Create truncates an existing log to zero length. If it throws, the
                    // error is ignored and the static stream keeps its earlier value, which is
                    // null before any successful open; writeMessage skips writing while it is
                    // null.
                    _fsLogFile = File.Open(FullPathLogFile, FileMode.Create);
                    _fsLogFile.Close();
                }
                catch (Exception)
                {

                }
            }
            writeInitialEntries();
        }

        public void writeMessage(string sMessage = "")
        {
            // The "g" format is the short date and short time of the current culture.
            sMessage = DateTime.Now.ToString("g") + ": " + sMessage + Environment.NewLine;
            if (!Debugger.IsAttached && (_fsLogFile != null))
            {
                // Read before taking the lock: if another write was in progress when this call
                // began, the message gets a marker prefix.
                bool bLastWasOpen = bLogFileOpen;
                // The flag and the lock are static, so all instances wait on the same file.
                lock (padlock)
                {
                    // Sleeps at least 1 ms on every write, then waits while the flag shows a write
                    // in progress.
                    do
                    {
                        Thread.Sleep(1);
                    } while (bLogFileOpen);
                    try
                    {
                        _fsLogFile = File.Open(FullPathLogFile, FileMode.Append);
                        bLogFileOpen = true;
                        if( bLastWasOpen ) 
                        {
                            sMessage = "**WRITE AFTER FILE OPEN**" + sMessage;
                        }
                        // GetBytes emits no byte-order mark, so appended lines carry none.
                        byte[] encodedValue = (new UTF8Encoding(true)).GetBytes(sMessage);
                        _fsLogFile.Write(encodedValue, 0, encodedValue.Length);
                        _fsLogFile.Close();
                        bLogFileOpen = false;
                    }
                    catch (Exception )
                    {
                        // A failed write loses this message, not the file for the next ones.
                        bLogFileOpen = false;
                        closeLogFile();
                    }
                }
            }
        }

        private void writeInitialEntries()
        {
            writeMessage(Application.ProductName + " " + Application.ProductVersion);
            OperatingSystem os = Environment.OSVersion;
            writeMessage("Operating System:" + os.Platform);
            writeMessage("OS Version:" + os.Version);
            writeMessage("OS SP:" + os.ServicePack);
            writeMessage("OS Version String:" + os.VersionString);
            writeMessage("Net Assembly Version:" + Environment.Version);
            writeMessage("Computer Name:" + Environment.MachineName);
        }

        public string sPathtoLogCopy()
        {
            string sPathToLogCopy = String.Empty;
            closeLogFile();
            // Copies to log_email.txt beside the log, replacing any earlier copy; errors here are
            // not caught and reach the caller.
            sPathToLogCopy = _sPathToLogFile + "\\log_email.txt";
            if( File.Exists(sPathToLogCopy))
            {
                File.Delete(sPathToLogCopy);
            }
            File.Copy(sLogFile,sPathToLogCopy);
            // OpenWrite does not truncate, so the log keeps its contents; this only leaves the
            // static stream pointing at a closed, non-null stream.
            _fsLogFile = File.OpenWrite(sLogFile);            
            _fsLogFile.Close();
            return sPathToLogCopy;
        }

        private string sLogFile
        {
            get
            {
                return PathToLogFile + "\\" + LogFile;
            }
        }

        public string PathToLogFile
        {
            get
            {
                return _sPathToLogFile;
            }
            set
            {
                _sPathToLogFile = value;
            }
        }

        public string LogFile
        {
            get
            {
                return _sLogFile;
            }
            set
            {
                _sLogFile = value;
            }
        }

        public string FullPathLogFile
        {
            get {
                return _sPathToLogFile + "\\" + _sLogFile;
            }
        }

        static public void closeLogFile()
        {
            try
            {
                // Any error, including a null stream, is swallowed.
                _fsLogFile.Close();
            }
            catch { }
        }
    }
        
    
}
