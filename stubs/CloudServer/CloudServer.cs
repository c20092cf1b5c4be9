// Stand-in for the client's cloud (the access point), which can't be had here: a small HTTP
// server on 127.0.0.1 that answers exactly the requests the client makes, computed from a data
// folder. Requests and replies are JSON; the session token travels in the X-Session-Token header.
// Each area of the cloud is a part of this class in a file of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class CloudRequest
    {
        public HttpListenerRequest Http;
        public JObject Body;
        public CloudUser User;
        public string Token;
    }

    public class CloudUser
    {
        public string Email;
        public string Password;
        public string FirstName;
        public string LastName;
        public bool IsAdmin;
        public bool SecondFactor;
        public Guid UserGuid;
        public Guid DomainId;
    }

    /// <summary>
    /// A reply with an HTTP status other than 200 (the body is still JSON).
    /// </summary>
    public class CloudError : Exception
    {
        public int Status;
        public CloudError(int status, string reason) : base(reason) { Status = status; }
    }

    public partial class CloudServer
    {
        private HttpListener mListener;
        private Thread mThread;
        private readonly Dictionary<string, Func<CloudRequest, object>> mRoutes = new Dictionary<string, Func<CloudRequest, object>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Action<CloudRequest, HttpListenerResponse>> mRawRoutes = new Dictionary<string, Action<CloudRequest, HttpListenerResponse>>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, CloudUser> mSessions = new ConcurrentDictionary<string, CloudUser>();

        public string DataDir { get; private set; }
        public int Port { get; private set; }
        public string AccessPoint { get { return "http://127.0.0.1:" + Port; } }

        public CloudServer(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            AddLoginRoutes();
            AddFileRoutes();
            AddBrandingRoutes();
            AddAccountRoutes();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CloudServer.exe <port> <data folder>");
                return 2;
            }
            var server = new CloudServer(args[1]);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("cloud stand-in listening on " + server.AccessPoint + ", data in " + server.DataDir);
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            server.Stop();
            return 0;
        }

        /// <summary>
        /// A port no one listens on now, for tests.
        /// </summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start(int port)
        {
            Port = port;
            mListener = new HttpListener();
            mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            mListener.Start();
            mThread = new Thread(Serve) { IsBackground = true, Name = "CloudServer" };
            mThread.Start();
        }

        public void Stop()
        {
            try { mListener.Stop(); mListener.Close(); } catch (Exception) { }
        }

        protected void Route(string path, Func<CloudRequest, object> handler)
        {
            mRoutes[path] = handler;
        }

        /// <summary>
        /// A route that writes its own reply (bytes, text files).
        /// </summary>
        protected void RawRoute(string path, Action<CloudRequest, HttpListenerResponse> handler)
        {
            mRawRoutes[path] = handler;
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = mListener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                var req = new CloudRequest { Http = ctx.Request, Token = ctx.Request.Headers["X-Session-Token"] };
                if (string.IsNullOrEmpty(req.Token))
                {
                    string auth = ctx.Request.Headers["Authorization"];
                    if (auth != null && auth.StartsWith("Bearer ")) req.Token = auth.Substring(7);
                }
                CloudUser user;
                if (req.Token != null && mSessions.TryGetValue(req.Token, out user)) req.User = user;
                string path = ctx.Request.Url.AbsolutePath;
                Action<CloudRequest, HttpListenerResponse> raw;
                Func<CloudRequest, object> handler;
                if (mRawRoutes.TryGetValue(path, out raw))
                {
                    raw(req, resp);
                    return;
                }
                if (!mRoutes.TryGetValue(path, out handler))
                    throw new CloudError(404, "NotFound");
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                req.Body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                Reply(resp, 200, handler(req));
            }
            catch (CloudError e)
            {
                Reply(resp, e.Status, new { Success = false, Reason = e.Message });
            }
            catch (Exception e)
            {
                Reply(resp, 500, new { Success = false, Reason = e.Message });
            }
        }

        private static void Reply(HttpListenerResponse resp, int status, object body)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                resp.StatusCode = status;
                resp.ContentType = "application/json";
                resp.ContentLength64 = data.Length;
                resp.OutputStream.Write(data, 0, data.Length);
                resp.OutputStream.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The signed-in user of a request, or a 401 reply.
        /// </summary>
        protected static CloudUser Need(CloudRequest r)
        {
            if (r.User == null) throw new CloudError(401, "InvalidToken");
            return r.User;
        }

        protected string DataPath(params string[] parts)
        {
            return Path.Combine(new[] { DataDir }.Concat(parts).ToArray());
        }

        protected List<CloudUser> Users()
        {
            return JsonConvert.DeserializeObject<List<CloudUser>>(File.ReadAllText(DataPath("users.json")));
        }

        protected string NewSession(CloudUser u)
        {
            string token = Guid.NewGuid().ToString("N");
            mSessions[token] = u;
            return token;
        }
    }
}
