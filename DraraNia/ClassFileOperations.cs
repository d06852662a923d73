/*
 * Downloads a remote resource to a local file, creates folders, and unpacks zip archives through
 * the CDUnZipNET component, logging failures through FTLog. ProcessConfigFile ties these together:
 * it creates a new randomly named folder under the system temp path, unzips the given file into
 * it, and returns that path even when extraction fails. DownloadFile logs and rethrows errors,
 * while UnzipFile and CreateDirectory report failure only through a false result or the log.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

using JaldaRel.Log;

namespace DraraNia
{
    public class ClassFileOperations
    {
        public int DownloadFile(string remoteFilename, string localFilename)
        {
            // Running total of bytes written; stays 0 if no response is obtained.
            int bytesRead = 0;
            // Declared outside the try so the finally block can close whatever was opened before a
            // failure.
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;

            try
            {
                // Create a request for the specified remote file name
                WebRequest request = null;
                try
                {
                    request = WebRequest.Create(remoteFilename);
                }
                catch
                { }
                if (request == null)
                {
                    // This retry is not guarded, so if it also throws, the outer catch logs and
                    // rethrows.
                    request = WebRequest.Create("http://" + remoteFilename);
                }
                if (request != null)
                {
                    // Send the request to the server and retrieve the
                    // WebResponse object 
                    response = request.GetResponse();
                    if (response != null)
                    {
                        // Once the WebResponse object has been retrieved,
                        // get the stream object associated with the response's data
                        remoteStream = response.GetResponseStream();

                        // Create the local file
                        localStream = File.Create(localFilename);

                        // Allocate a 1k buffer
                        Byte[] buffer = new Byte[1024];
                        // Read may return fewer bytes than the buffer holds, so only sizeRead
                        // bytes are written each pass. For 2500 bytes the reads are 1024, 1024,
                        // 452, then 0, giving bytesRead 2500; the final zero-length write is
                        // harmless.
                        int sizeRead;

                        // Simple do/while loop to read from stream until
                        // no bytes are returned
                        do
                        {
                            // Read data (up to 1k) from the stream
                            sizeRead = remoteStream.Read(buffer, 0, buffer.Length);

                            // Write the data to the local file
                            localStream.Write(buffer, 0, sizeRead);

                            // Increment total bytes processed
                            bytesRead += sizeRead;
                        } while (sizeRead > 0);
                    }
                }
            }
            catch (Exception e)
            {
                FTLog.Error(e.Message, "ClassFileOperations", "DownloadFile()");
                // Rethrows with the original stack after logging; the finally block still closes
                // everything.
                throw;
            }
            finally
            {
                if (response != null)
                    // Close the response and streams objects here 
                    // to make sure they're closed even if an exception
                    // is thrown at some point
                    response.Close();
                if (remoteStream != null)
                    remoteStream.Close();
                if (localStream != null)
                    localStream.Close();
            }

            // Return total bytes processed to caller.
            return bytesRead;
        }

        public bool UnzipFile(string SourceFile, string DestinationPath)
        {
            try
            {
                // The using block disposes the component on every return path, including the early
                // false returns.
                using (CDUnZipNET MyUnzip = new CDUnZipNET())
                {
                    if (MyUnzip != null)
                    {
                        MyUnzip.QuietFlag = true;
                        MyUnzip.ZIPFile = SourceFile;
                        MyUnzip.Filespec = @"*.*";
                        MyUnzip.RecurseFlag = true;
                        MyUnzip.OverwriteFlag = true;
                        MyUnzip.Destination = DestinationPath;
                        MyUnzip.UnzipSubOptions = CDUnZipNET.UNZIPSUBOPTION.UZPUNZIP;
                        MyUnzip.ActionDZ = CDUnZipNET.DUZACTION.DUZACT_UnzipAll;

                        // ErrorCode is read straight after the settings with no other call, so any
                        // value other than UZR_OK is logged as Information, not Error, and
                        // reported as false.
                        if (MyUnzip.ErrorCode != CDUnZipNET.UNZIPRESPONSE.UZR_OK)
                        {
                            FTLog.Information(Properties.Resources.msgZipError + MyUnzip.ErrorCode.ToString(), "ClassFileOperations", "UnzipFile()");
                            return false;
                        }
                        // Kept in its own try so a failure while formatting or logging the success
                        // message cannot turn a successful unzip into false.
                        try
                        {
                            FTLog.Information(string.Format(Properties.Resources.msgZipOK, DestinationPath), "", "");
                        }
                        catch
                        { }
                        return true;
                    }
                    else
                        return false;
                }
            }
            catch (Exception e)
            {
                FTLog.Error(e.Message, "ClassFileOperations", "UnzipFile()");
                return false;
            }
        }

        /// <summary>
        /// Creates the folder only if it is missing; errors are only logged, so callers carry on as
        /// if it exists.
        /// </summary>
        public void CreateDirectory(string Path)
        {
            try
            {
                DirectoryInfo CurrInfo = new DirectoryInfo(Path);
                if ((CurrInfo != null) && (!CurrInfo.Exists))
                    CurrInfo.Create();
                CurrInfo = null;
            }
            catch (Exception e)
            {
                FTLog.Error(e.Message, "ClassFileOperations", "CreateDirectory()");
            }
        }

        public string ProcessConfigFile(string sourceFile)
        {
            string newFilename = string.Empty;
            string TempPath = string.Empty;
            string mError = Properties.Resources.msgNoFileURL;
            ClassFileOperations mFile = new ClassFileOperations();
            try
            {
                // The random file name gives a fresh folder per call; GetTempPath ends with a
                // separator, so plain concatenation forms a valid path.
                TempPath = Path.GetTempPath() + Path.GetRandomFileName();

                mFile.CreateDirectory(TempPath);
                // When the file is missing, newFilename stays string.Empty and is still passed to
                // UnzipFile.
                if (System.IO.File.Exists(sourceFile))
                {
                    newFilename = sourceFile;
                }

                if (!mFile.UnzipFile(newFilename, TempPath))
                {
                    // A bare exception routes a failed unzip into the same message box and log
                    // path as any other error.
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(mError);
                FTLog.Error(e.Message, "ClassFileOperations", "ProcessConfigFile()");
            }
            finally
            {
                mFile = null;
            }

            // The temp folder path is returned even after a failure, so callers cannot tell from
            // it alone whether it holds extracted files.
            return (TempPath);
        }
    }    
}
