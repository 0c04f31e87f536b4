/*
 * Triggers a device reset with a single HTTP GET and never reads the reply body. ok starts as true
 * and every exception is swallowed, so this step always returns true and a connection dropped
 * during the reset does not stop the sequence.
 */
using System;
using System.IO;
using System.Net;

namespace Bratazo.Tools
{
    class HttpReset : SequenceItem
    {
        IHttpResetContext context;

        public HttpReset(IHttpResetContext context)
        {
            action = "reset device ...";
            error = "failed to reset device";
            this.context = context;
        }

        public override bool Execute()
        {
            HttpWebRequest request = null;
            Stream responseStream = null;
            Boolean ok = true;

            // The upper bound of Random.Next is exclusive, so z takes a value from 1000000000 to
            // 1999999999 that differs from call to call.
            Int32 tw = new Random().Next(1000000000, 2000000000);

            // trigger a reset
            try
            {
                String url = "http://" + context.Address +
                                                 "/?x=F6C35101DA000100011A0000&z=" + tw;
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 5000;
                request.Method = "GET";
                request.MediaType = "HTTP/1.1";
                request.ContentType = "text/xml";
                request.UserAgent = "e64UpgradeTool";
                // Only the response headers are awaited. The stream is closed below without being
                // read.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                ok = true;
            }
            catch (Exception)
            {
            }

            if (request != null)
                request.Abort();
            if (responseStream != null)
                responseStream.Close();
            time = EstimatedTime();

            return ok;
        }
    }
}
