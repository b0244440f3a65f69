/*
 * Gives a test its own HTTP endpoint on the loopback address. The constructor finds a free port,
 * registers it as the listener prefix and starts a background loop. For each request the loop
 * records a Received snapshot, calls the handler and writes its JSON reply. The Requests list is
 * shared between that loop and the test thread, so additions are made under a lock. Dispose closes
 * the listener, and the pending GetContext then throws and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VallaBex.Addin.Tests
{
    /// <summary>
    /// The server a test talks to: an HttpListener on a free 127.0.0.1 port that records each request
    /// and answers with the handler's status and JSON (UTF-8).
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// One request as recorded. Header names are matched ignoring case.
        /// </summary>
        internal sealed class Received
        {
            public string Method, Path, Query, Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The loop adds to this list under lock(Requests), so reads made while requests may still
        /// arrive should take the same lock.
        /// </summary>
        public readonly List<Received> Requests = new List<Received>();
        /// <summary>http://127.0.0.1:port/</summary>
        public readonly string Url;

        public LocalHttpServer(Func<Received, (int Status, string Json)> answer)
        {
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // HttpListener prefixes must end with "/", which Url does.
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are handled one at a time on a single thread-pool task.
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which is how the loop ends.
                    try { context = _listener.GetContext(); } catch { return; }
                    var received = new Received { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Query = context.Request.Url.Query };
                    foreach (string key in context.Request.Headers.AllKeys) received.Headers[key] = context.Request.Headers[key];
                    // The body is read as UTF-8 whatever charset the client declared.
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) received.Body = reader.ReadToEnd();
                    lock (Requests) Requests.Add(received);
                    (int status, string json) = answer(received);
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    // The content length is set before writing, and the response is closed to send
                    // it.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
