/*
 * Sends every file in the upload directory to the device's FTP root, one STOR request per file,
 * and waits for each reply before starting the next file. Fixed sleeps around each transfer give
 * the device time to accept and process data, so every file costs at least 9 s beyond the transfer
 * itself. Any exception shows a message box, logs the error and makes the step return false.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Windows;

namespace Bratazo.Tools
{
    class UploadFiles : SequenceItem
    {
        IUploadFilesContext context;

        public UploadFiles(IUploadFilesContext context)
        {
            action = "upload files ...";
            error = "failed to upload files";
            this.context = context;
        }

        public override bool Execute()
        {
            bool ok = false;
            DirectoryInfo di = null;
            FtpWebRequest request = null;
            FtpWebResponse response = null;
            FtpStatusCode code;
            FileStream fsin = null;
            Stream fsout = null;
            try
            {
                // iterate the upload directory
                di = new DirectoryInfo(context.UploadPath);
                foreach (FileInfo fi in di.GetFiles())
                {
                    // The file is sent in 1476-byte reads. The last read may be shorter, and only
                    // count bytes are written.
                    const UInt32 bufferSize = 1476;
                    Int32 count;
                    Byte[] buffer = new Byte[bufferSize];

                    // Each file goes to the FTP root under its local name, so the part names from
                    // the extracted package decide the names on the device.
                    String url = "ftp://" + context.Address + "/" + fi.Name;
                    request = (FtpWebRequest)WebRequest.Create(url);
                    request.Method = "STOR";
                    request.UsePassive = true;
                    request.UseBinary = true;
                    request.KeepAlive = false;
                    // The user name is fixed. The password comes from the context.
                    request.Credentials = new NetworkCredential("ADMIN", context.Password);
                    fsin = fi.OpenRead();
                    // ContentLength is taken from the file size before the request stream is
                    // opened.
                    request.ContentLength = fsin.Length;
                    fsout = request.GetRequestStream();
                    // Pauses 3 s after the data connection opens and before any byte is written.
                    Thread.Sleep(3000);

                    while ((count = fsin.Read(buffer, 0, (Int32)bufferSize)) > 0)
                        fsout.Write(buffer, 0, count);

                    Thread.Sleep(1000);
                    fsout.Close();
                    fsin.Close();
                    // !!! make sure the device has receieved and processed all data !!!
                    Thread.Sleep(5000);

                    // With KeepAlive false, each file uses its own connection, which ends once
                    // this reply has been read and closed.
                    response = (FtpWebResponse)request.GetResponse();
                    code = response.StatusCode;
                    response.Close();
                    response = null;
                }
                ok = true;
            }
            catch (Exception ex)
            {
                // This runs on the sequence's worker thread, so the message box holds that thread,
                // and with it the step, until the user closes it.
                MessageBox.Show("Please, check connection or ETS Parameter to enable Firmware Upgrade");
                context.Log("UploadFiles failed");
                context.Log(ex.Message);
            }

            // Releases whatever an exception left open. On success, the streams were already
            // closed inside the loop and response was set to null.
            if (fsin != null)
                fsin.Close();

            if (fsout != null)
                fsout.Close();

            if (di != null)
                di = null;

            if (request != null)
                request.Abort();

            if (response != null)
                response.Close();
            time = EstimatedTime();

            return ok;
        }
    }
}
