/*
 * Serves HTTP on a free loopback port from its own background thread, one request at a time,
 * answering each path through reply and keeping the last request body for a test to check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Tests
{
    // A small HTTP server on 127.0.0.1 that stands for the cloud: reply maps a request's path to the body it
    // answers with, and null to an HTTP 500.
    sealed class CloudListener : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string address;
        public Func<string, string> reply = path => null;
        public string lastBody = string.Empty;

        public CloudListener()
        {
            // freePort asks the system for an unused loopback port by binding port 0, then frees
            // it for the listener.
            address = "http://127.0.0.1:" + freePort() + "/";
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static int freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends the thread.
                try { context = listener.GetContext(); } catch { return; }
                using (StreamReader reader = new StreamReader(context.Request.InputStream)) lastBody = reader.ReadToEnd();
                string body = reply(context.Request.Url.AbsolutePath);
                // A null from reply gives 500 with an empty body; any string, even an empty one,
                // gives 200.
                context.Response.StatusCode = body == null ? 500 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
