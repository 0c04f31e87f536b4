/*
 * Reads the device's firmware version with one HTTP GET, lets the context parse the reply, and
 * returns the context's CheckVersion verdict. Unlike HttpCheckFirmware, it uses a different query
 * key and makes no manufacturer query. If the request fails, the version is marked invalid and a
 * verdict is still requested.
 */
using System;
using System.IO;
using System.Text;
using System.Net;

namespace Bratazo.Tools
{
    class HttpCheckFirmwareVersion : SequenceItem
    {
        IHttpCheckFirmwareVersionContext context;

        public HttpCheckFirmwareVersion(IHttpCheckFirmwareVersionContext context)
        {
            action = "check version ...";
            error = "failed to check version";
            this.context = context;
        }

        public override bool Execute()
        {
            Boolean ok = false;
            HttpWebRequest request = null;
            Stream responseStream = null;
            StreamReader streamReader = null;
            
            try
            {
                String url = "http://" + context.Address + "/?f=FCC352014100010001&z=88";
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 5000;
                request.Method = "GET";
                request.MediaType = "HTTP/1.1";
                request.ContentType = "text/xml";
                request.UserAgent = "e64UpgradeTool";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                streamReader = new StreamReader(responseStream, Encoding.UTF8);
                String tmp = streamReader.ReadToEnd();
                context.VersionFromString(tmp);
                // CheckVersion blocks until the verdict is given, so the response stream and
                // reader stay open until after that answer.
                ok = context.CheckVersion();
            }
            catch (Exception ex)
            {
                // Null marks the version invalid, so the caller of CheckVersion decides how an
                // unavailable version is reported and whether the step fails.
                context.VersionFromString(null);
                ok = context.CheckVersion();    
                context.Log("Check Version failed");
                context.Log(ex.Message);
            }
            time = EstimatedTime();

            if (request != null)
                request.Abort();
            if (responseStream != null)
                responseStream.Close();
            if (streamReader != null)
                streamReader.Close();

            return ok;
        }
    }
}
