/*
 * Serves a scripted server feed to the code under test over loopback HTTP. The constructor picks a
 * free port, starts listening and publishes the origin through ELDERIO_SITE_ORIGIN before starting
 * a background thread. That thread records each raw URL and answers with whatever the current
 * Answer returns. Tests swap Answer while the server runs, and Requests gives them a snapshot of
 * what was asked. Dispose stops the listener, which ends the thread, and clears the variable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Elderio.Tests {
    /// <summary>
    /// The feed for a test: an HttpListener on 127.0.0.1 that records each query and answers what
    /// the test's Answer returns for it (null answers 500). ELDERIO_SITE_ORIGIN points at it.
    /// </summary>
    public sealed class FeedServer : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();
        /// <summary>
        /// A public field that tests reassign mid-test; it is read again for every request, so a
        /// new answer takes effect on the next request.
        /// </summary>
        public Func<NameValueCollection, string> Answer;

        public FeedServer(Func<NameValueCollection, string> answer) {
            Answer = answer;
            // Binding a TcpListener to port 0 lets the system pick a free port; the probe is
            // stopped so the HttpListener can then claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(origin);
            listener.Start();
            // The variable is set on the whole process, so both in-process code and processes
            // started afterwards see this origin until Dispose clears it.
            Environment.SetEnvironmentVariable("ELDERIO_SITE_ORIGIN", origin);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Copies under the same lock the server thread takes when adding, so a test never reads
        /// the list while it is changing.
        /// </summary>
        public string[] Requests { get { lock (requests) { return requests.ToArray(); } } }

        /// <summary>A reply as the feed writes it.</summary>
        internal static string Catalogue(int page, int pages, params Server[] servers) {
            // Produces the JSON shape the feed returns; count always equals the number of servers
            // passed, and game is fixed to cstrike.
            return new JavaScriptSerializer().Serialize(new { game = "cstrike", page, pages, count = servers.Length, servers });
        }

        private void Serve() {
            while (true) {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which is the only way this
                // loop ends.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                lock (requests) { requests.Add(context.Request.RawUrl); }
                string body = Answer(context.Request.QueryString);
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                // A null body becomes an empty 500 reply, and any string becomes a 200 reply.
                context.Response.StatusCode = body == null ? 500 : 200;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() {
            listener.Close();
            Environment.SetEnvironmentVariable("ELDERIO_SITE_ORIGIN", null);
        }
    }
}
