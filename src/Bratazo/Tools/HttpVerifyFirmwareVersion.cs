/*
 * Reads the device's version after the restart and returns context.VerifyVersion, which waits for
 * the user to acknowledge the result in the window. The query is tried up to three times because
 * the device may not answer yet, and each attempt cleans up its own request objects.
 */
using System;
using System.IO;
using System.Text;
using System.Net;

namespace Bratazo.Tools
{
    class HttpVerifyFirmwareVersion : SequenceItem
    {
        IHttpVerifyFirmwareVersionContext context;

        public HttpVerifyFirmwareVersion(IHttpVerifyFirmwareVersionContext context)
        {
            action = "verify version ...";
            error = "failed to verify version";
            this.context = context;
        }

        public override bool Execute()
        {
            HttpWebRequest request = null;
            Stream responseStream = null;
            StreamReader streamReader = null;
            Boolean ok = false;
            // answered becomes true only after a reply has been parsed and VerifyVersion has
            // returned. It is the retry loop's exit condition.
            Boolean answered = false;

            Int32 retry = 0;
            // Attempts follow each other with no pause. Each GetResponse can wait up to its 5000
            // ms timeout, so three failed attempts take about 15 s.
            while (retry < 3)
            {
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
                    streamReader.Close();
                    context.VersionFromString(tmp);
                    // A parsed reply ends the loop even when VerifyVersion returns false. Only an
                    // exception leads to another attempt.
                    ok = context.VerifyVersion();
                    answered = true;
                }
                catch (Exception)
                {
                }

                // Cleanup runs after every attempt and nulls each reference, so the next attempt
                // starts with fresh objects and nothing is closed twice.
                if (request != null)
                {
                    request.Abort();
                    request = null;
                }
                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream = null;
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader = null;
                }

                if (answered) break;
                retry++;
            }

            // After three failed attempts, the version is marked invalid and VerifyVersion is
            // still called, so the user sees a failure message and the window's answer becomes the
            // result.
            if (!answered)
            {
                context.VersionFromString(null);
                ok = context.VerifyVersion();
            }

            time = EstimatedTime();
            return ok;
        }
    }
}
