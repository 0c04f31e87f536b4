/*
 * Queries the device over HTTP for its version and, if enabled, its manufacturer, and passes each
 * reply text to the context to parse. It then blocks in context.CheckVersion until the window has
 * shown the result to the user and recorded an answer. That answer is the step's return value, so
 * a refusal stops the whole sequence before anything is extracted or uploaded. Requests, streams
 * and readers that are still open are released after the try, on both success and failure.
 */
using System;
using System.IO;
using System.Text;
using System.Net;

namespace Bratazo.Tools
{
    class HttpCheckFirmware : SequenceItem
    {
        IHttpCheckFirmwareContext context;

        public HttpCheckFirmware(IHttpCheckFirmwareContext context)
        {
            action = "check version ...";
            error = "failed to check version/manufacturer";
            this.context = context;
        }

        public override bool Execute()
        {
            Boolean ok = false;
            String url;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Stream responseStream = null;
            StreamReader streamReader = null;

            try
            {
                // Each query is a GET with a 5000 ms timeout. The whole response body is read as
                // UTF-8 text and handed to the parser, which keeps only the text before the last
                // line break.
                if (context.VersionCheckEnabled)
                {
                    url = "http://" + context.Address + "/?x=FCC352014100010001&z=88";
                    request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "UpgradeTool";
                    response = (HttpWebResponse)request.GetResponse();
                    responseStream = response.GetResponseStream();
                    streamReader = new StreamReader(responseStream, Encoding.UTF8);
                    String tmp = streamReader.ReadToEnd();
                    context.VersionFromString(tmp);
                    // After a successful query, the references are nulled so that the cleanup
                    // after the try touches only objects left open by an exception. The
                    // manufacturer query then reuses the same variables.
                    request.Abort();
                    responseStream.Close();
                    request = null;
                    responseStream = null;
                }

                if (context.ManufacturerCheckEnabled)
                {
                    url = "http://" + context.Address + "/?x=FCC352010C00010001&z=88";
                    request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "UpgradeTool";
                    response = (HttpWebResponse)request.GetResponse();
                    responseStream = response.GetResponseStream();
                    streamReader = new StreamReader(responseStream, Encoding.UTF8);
                    String tmp = streamReader.ReadToEnd();
                    context.ManufacturerFromString(tmp);
                    request.Abort();
                    responseStream.Close();
                    request = null;
                    responseStream = null;
                }

                // CheckVersion does not return until the window's timer handler calls
                // VersionChecked. The request objects are already closed at this point.
                ok = context.CheckVersion();
            }
            catch (Exception ex)
            {
                // Passing null marks the version invalid, but CheckVersion is still called, so the
                // window tells the user the version is unavailable. With e64Context that answer is
                // always false, so the step fails after the message is acknowledged.
                context.VersionFromString(null);
                ok = context.CheckVersion();
                context.Log("Check Version failed");
                context.Log(ex.Message);
            }
            // time is set on both paths, so progress advances whether the step succeeded or not.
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
