/*
 * Uploads one XML file from the service's XML folder on its own thread, then moves it to the
 * complete folder or deletes it. checkForXMLFiles sets Filename, adds the thread to
 * UploaderThreads and starts DoWork. When DoWork finishes, it removes that entry under the table's
 * lock, which frees a slot for a later timer pass. Each step appends to sResult, which is logged
 * as one line at the end. A failed upload leaves the file in place, so a later pass retries it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;

namespace TimeClockOBMENOWebExtensions.Classes
{
    public class Uploader
    {
        /// <summary>
        /// volatile because RequestStop may set it from another thread while DoWork reads it.
        /// </summary>
        private volatile bool _bShouldStop;

        private WebExtensionsService WebExtensionsService;

        private string _sFilename = String.Empty;

        private String sResult = String.Empty;


        public Uploader()
        {
            WebExtensionsService = WebExtensionsService.Instance;
        }

        public void DoWork()
        {
            // Runs at most once, because the body sets the stop flag at its end. If RequestStop
            // came first, nothing is uploaded, but the table entry is still removed and the line
            // is still logged.
            while (!_bShouldStop)
            {
                sResult = Filename + " ";

                if( uploadFile() )
                {
                    if (WebExtensionsService.KeepComplete)
                    {
                        moveFile();
                    }
                    else
                    {
                        deleteFile();
                    }

                }

                _bShouldStop = true;
            }
            
            lock (WebExtensionsService.UploaderThreads)
            {
                if (WebExtensionsService.UploaderThreads.ContainsKey(Filename))
                {
                    WebExtensionsService.UploaderThreads.Remove(Filename);
                }
            }

           
            WebExtensionsService.writeLog(sResult);


        }

        public void RequestStop()
        {
            _bShouldStop = true;
        }

        public string Filename
        {
            get
            {
                return _sFilename;
            }
            set
            {
                _sFilename = value;
            }
        }

        private string md5Hash
        {
            get {

                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(WebExtensionsService.XMLFolder + "\\" + Filename))
                    {
                        byte[] hash = md5.ComputeHash(stream);
                        // Uppercase hex with no separators: hash bytes 0A FF give "0A-FF" from
                        // BitConverter, then "0AFF".
                        return BitConverter.ToString(hash).Replace("-","");
                    }             
                }          
            }
        }

        private bool uploadFile()
        {
            bool bSuccess = false;
            String sResponse = "No Response";

                    
            using (var client = new WebClient())
            {
                try
                {
                    // The hash is computed before the upload by reading the whole file, so the
                    // file is read twice. Network and file errors land in the catch and leave the
                    // response as "No Response".
                    byte[] retval = client.UploadFile(WebExtensionsService.UploadLocation + "?md5=" + md5Hash, "POST", WebExtensionsService.XMLFolder + "\\" + Filename);
                    if (retval != null)
                    {
                        sResponse = Encoding.ASCII.GetString(retval);
                        WebExtensionsService.writeLog("Upload " + Filename + " Response :: " + sResponse);
                        // Only a body of exactly "1", decoded as ASCII, counts as success.
                        if (sResponse == "1")
                        {
                            bSuccess = true;
                        }
                    }
                }
                catch (Exception exc)
                {
                    WebExtensionsService.writeError(exc);                                       
                }
            }

            if (bSuccess)
            {
                sResult = sResult + " UPLOAD SUCCESSFUL";
            }
            else
            {
                sResult = sResult + " UPLOAD FAILED RESPONSE " + sResponse;
            }
            return bSuccess;
        }


        private bool moveFile()
        {
            bool bSuccess = false;
            try
            {
                // File.Move does not overwrite, so an existing copy in the complete folder is
                // deleted first.
                if (!File.Exists(WebExtensionsService.CompleteFolder + "\\" + Filename))
                {
                    File.Move(WebExtensionsService.XMLFolder + "\\" + Filename, WebExtensionsService.CompleteFolder + "\\" + Filename);
                    bSuccess = true;
                }
                else
                {
                    try
                    {
                        File.Delete(WebExtensionsService.CompleteFolder + "\\" + Filename);
                        File.Move(WebExtensionsService.XMLFolder + "\\" + Filename, WebExtensionsService.CompleteFolder + "\\" + Filename);
                        bSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        WebExtensionsService.writeError(ex);                        
                    }
                }
            }
            catch (Exception exc)
            {
                WebExtensionsService.writeError(exc);               
            }

            if (bSuccess)
            {
                sResult = sResult + " MOVED ";
            }
            else
            {
                // Deleting the source after a failed move keeps the next scan from uploading the
                // same file again.
                sResult = sResult + " MOVE FAILED ";
                try
                {
                    File.Delete(WebExtensionsService.XMLFolder + "\\" + Filename);
                }
                catch (Exception exc)
                {
                    WebExtensionsService.writeError(exc);               
                }
            }
            return bSuccess;
        }

        private bool deleteFile()
        {
            bool bReturn = false;
            try
            {
                // If this delete fails, the file stays in the XML folder and is uploaded again on
                // a later pass.
                File.Delete(WebExtensionsService.XMLFolder + "\\" + Filename);
                bReturn = true;
            }
            catch (Exception exc )
            {
                WebExtensionsService.writeError(exc);               
            }

            return bReturn;
        }
    }
}
