/*
 * Starts LocalWebServer on a free port taken from the "LocalWebServerPort" setting, registers two
 * handlers, and drives them with POST requests the same way the console does. Each handler reads
 * the request body and answers through SendResponse, and the test checks that the result code
 * chosen there arrives as an HTTP status. Unregistered or removed paths return 404, and the server
 * is always stopped in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using GladCoreLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClientShell.Tests
{
    public class LocalWebServerTests
    {
        /// <summary>
        /// Posts body to the local web server as the console does; gives the status and the text.
        /// </summary>
        public static string Post(string path, string body, out int status)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + LocalWebServer.Port + path);
            request.Method = "POST";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            HttpWebResponse response;
            // GetResponse throws for non-success statuses; reading the response from the exception
            // lets callers see 404 or 500 together with their body.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            {
                status = (int)response.StatusCode;
                return new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>
        /// The body must be exactly two newline-separated lines, local path then cloud folder. Any
        /// other count answers Failure, which reaches the client as 500, and a valid body echoes
        /// "cloud&lt;-local".
        /// </summary>
        static void Attach(HttpListenerContext context)
        {
            string[] paras = new StreamReader(context.Request.InputStream).ReadToEnd().Split('\n');
            if (paras.Length != 2)
            {
                LocalWebServer.SendResponse(context, WebResultCode.Failure, "Bad parameter");
                return;
            }
            LocalWebServer.SendResponse(context, WebResultCode.Success, paras[1] + "<-" + paras[0]);
        }

        static void SyncStatus(HttpListenerContext context)
        {
            var status = new ClientSyncStatus { TotalSub = 3, Failed = 1, TaskStatus = SyncTaskStatus.Error };
            // The status object is serialised with GetString, and the test parses that text as
            // JSON to read TotalSub and TaskStatus.
            LocalWebServer.SendResponse(context, WebResultCode.Ok, status.GetString());
        }

        [Fact]
        public void ServesRegisteredPathsAtTheSetPortWithTheStatusOfEachResult()
        {
            TestProfile.New();
            // The port is written to the settings before Start, which reads it from there; the
            // later assertion confirms LocalWebServer.Port matches it.
            int port = CloudServer.CloudServer.FreePort();
            WOSSettings.SetString("LocalWebServerPort", "" + port);
            Assert.True(LocalWebServer.Start().Success);
            try
            {
                Assert.Equal(port, LocalWebServer.Port);
                LocalWebServer.AddRequestHandler("/clientctrl/attachfolder", Attach);
                // Handlers can be registered either as a method group or as an explicit
                // HttpRequestHandler.
                LocalWebServer.AddRequestHandler("/clientctrl/syncstatus", new HttpRequestHandler(SyncStatus));
                int status;
                Assert.Equal("/Docs<-/home/ann/Docs", Post("/clientctrl/attachfolder", "/home/ann/Docs\n/Docs", out status));
                Assert.Equal(200, status);
                Assert.Equal("Bad parameter", Post("/clientctrl/attachfolder", "/home/ann/Docs", out status));
                Assert.Equal(500, status);

                JObject sync = JObject.Parse(Post("/clientctrl/syncstatus", "", out status));
                Assert.Equal(200, status);
                Assert.Equal(3, (int)sync["TotalSub"]);
                Assert.Equal((int)SyncTaskStatus.Error, (int)sync["TaskStatus"]);

                // A path with no registered handler answers 404, and so does a path whose handler
                // has been removed.
                Post("/clientctrl/nothing", "", out status);
                Assert.Equal(404, status);
                LocalWebServer.RemoveRequestHandler("/clientctrl/syncstatus");
                Post("/clientctrl/syncstatus", "", out status);
                Assert.Equal(404, status);
            }
            finally
            {
                LocalWebServer.Stop();
            }
        }
    }
}
