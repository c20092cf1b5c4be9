/*
 * Runs a loopback-only HTTP server that hands each request to a handler registered by path. Start
 * opens the HttpListener and a background thread running Serve, which blocks on GetContext and
 * queues each request to the thread pool for Dispatch. Dispatch looks the path up in the shared
 * handler table and answers 404 or 500 itself through Send, while handlers answer through
 * SendResponse. mBusy counts requests from queueing until Dispatch ends, and Stop waits on it
 * before closing the listener, which also ends the Serve loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace GladCoreLib
{
    /// <summary>
    /// A handler must write and close the response itself, normally with SendResponse; an exception
    /// it throws becomes a 500 reply.
    /// </summary>
    public delegate void HttpRequestHandler(HttpListenerContext context);

    /// <summary>
    /// The answer of a local web request; each value is the HTTP status it is sent with.
    /// Ok/InternalError and Success/Failure name the same two answers.
    /// </summary>
    public enum WebResultCode
    {
        Ok = 200,
        Success = 200,
        InternalError = 500,
        Failure = 500,
    }

    /// <summary>
    /// The local control web server of the management console: an HttpListener on 127.0.0.1 at
    /// the port the LocalWebServerPort setting names (DefaultPort when unset). Each request goes to
    /// the handler registered for its path, on a pool thread; a path with no handler gets 404.
    /// </summary>
    public static class LocalWebServer
    {
        public const uint DefaultPort = 18181;

        /// <summary>
        /// Paths are matched ignoring case, and registering a path again replaces its handler. The
        /// table is read from pool threads, so every access takes its lock.
        /// </summary>
        private static readonly Dictionary<string, HttpRequestHandler> mHandlers = new Dictionary<string, HttpRequestHandler>(StringComparer.OrdinalIgnoreCase);
        private static HttpListener mListener = null;
        /// <summary>
        /// Changed only through Interlocked; Stop polls it.
        /// </summary>
        private static int mBusy = 0;

        public static int Port { get; private set; }

        public static void AddRequestHandler(string Path, HttpRequestHandler Handler)
        {
            lock (mHandlers) mHandlers[Path] = Handler;
        }

        public static void RemoveRequestHandler(string Path)
        {
            lock (mHandlers) mHandlers.Remove(Path);
        }

        public static WOSRESULT Start()
        {
            try
            {
                // A second Start while running opens nothing and returns the same WOSRESULT(0) as
                // a fresh start.
                if (mListener != null) return new WOSRESULT(0);
                // Port is set before anything can throw, so the error trace below names the port
                // that was tried.
                Port = (int)WOSSettings.GetDWORD("LocalWebServerPort", DefaultPort);
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                listener.Start();
                mListener = listener;
                new Thread(() => Serve(listener)) { IsBackground = true, Name = "LocalWebServer" }.Start();
                GTrace.TraceI("[websvr][start]" + Port);
                return new WOSRESULT(0);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][start]" + Port + ":" + e.Message);
                return new WOSRESULT(e);
            }
        }

        public static void Stop()
        {
            HttpListener listener = mListener;
            // Cleared before the wait, so a Start called during the wait opens a new listener
            // instead of returning early.
            mListener = null;
            if (listener == null) return;
            // Requests being answered (a sign-out's, say) are let finish first, for up to 5 s.
            for (int i = 0; i < 50 && mBusy > 0; i++) Thread.Sleep(100);
            try { listener.Close(); } catch (Exception) { }
            GTrace.TraceI("[websvr][stop]");
        }

        private static void Serve(HttpListener Listener)
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                // Close in Stop makes the blocked GetContext throw, which ends this thread.
                try { context = Listener.GetContext(); }
                catch (Exception) { return; }
                // Counted before queueing, so Stop also waits for requests still queued and not
                // yet dispatched.
                Interlocked.Increment(ref mBusy);
                ThreadPool.QueueUserWorkItem(_ => { try { Dispatch(context); } finally { Interlocked.Decrement(ref mBusy); } });
            }
        }

        private static void Dispatch(HttpListenerContext context)
        {
            // AbsolutePath leaves out the query string, so /x?y=1 finds the handler of /x.
            string path = context.Request.Url.AbsolutePath;
            HttpRequestHandler handler;
            lock (mHandlers) mHandlers.TryGetValue(path, out handler);
            if (handler == null)
            {
                GTrace.TraceI("[websvr][notfound]" + path);
                Send(context, 404, "not found");
                return;
            }
            try
            {
                handler(context);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][handler]" + path + ":" + e);
                // If the handler had already closed the response, this write fails and Send only
                // traces it.
                Send(context, 500, e.Message);
            }
        }

        public static void SendResponse(HttpListenerContext context, WebResultCode Code, string Body)
        {
            Send(context, (int)Code, Body);
        }

        private static void Send(HttpListenerContext context, int Status, string Body)
        {
            try
            {
                // A null body is sent as an empty one. ContentLength64 is set before the first
                // write, and closing the stream finishes the reply.
                byte[] data = Encoding.UTF8.GetBytes(Body ?? "");
                HttpListenerResponse response = context.Response;
                response.StatusCode = Status;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
                response.OutputStream.Close();
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][send]" + e.Message);
            }
        }
    }
}
