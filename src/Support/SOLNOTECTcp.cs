/*
 * Keeps a TCP link, with TLS as an option, to one host and port. Link starts connect unless a link
 * is already up or being made; connect stores client and stream under sync and starts a reader
 * thread that passes each chunk to onRx. When the reader ends, it clears the link, raises
 * onDisconnected and, like a failed connect, calls relink, which with autoReconnect schedules Link
 * again after reconnectDelay. Disconnect sets stopped, which relink and a connect that finishes
 * late both check, so no new link is kept after it.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    // A TCP client, with TLS when useTls is set. The server's certificate is taken as it comes. With
    // autoReconnect it links again reconnectDelay seconds after a drop or a failed link, until Disconnect.
    public class SOLNOTECTcp : IDisposable
    {
        public bool useTls;
        public string tlsHost = string.Empty;
        public bool autoReconnect;
        public int reconnectDelay = 10;
        public int connectTimeout = 10;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected;
        public Action<byte[]> onRx;
        public Action onDisconnected;
        readonly object sync = new object();
        /// <summary>
        /// Kept apart from sync, so a slow write does not hold up Link or Disconnect, while writes
        /// from different threads still do not interleave.
        /// </summary>
        readonly object writeLock = new object();
        TcpClient client;
        Stream stream;
        SOLNOTECTimer reconnectTimer;
        bool linking;
        bool stopped;
        string host = string.Empty;
        int port;

        // Connects now, or on the thread pool when background is set; returns whether it could.
        public bool Link(string host, int port, bool background)
        {
            lock (sync)
            {
                // A new Link clears stopped and updates the target even when a link is already up;
                // the current link keeps its old target until it drops.
                stopped = false;
                this.host = host;
                this.port = port;
                // linking marks a connect in progress, so two calls do not open two sockets; the
                // answer is true either way.
                if (client != null || linking) return true;
                linking = true;
            }
            // With background set, the true returned does not say whether the link came up.
            if (background) { ThreadPool.QueueUserWorkItem(o => connect()); return true; }
            return connect();
        }

        bool connect()
        {
            onConsole?.Invoke("[TCP] link " + host + ":" + port + (useTls ? " (TLS)" : string.Empty));
            TcpClient c = new TcpClient();
            Stream s;
            try
            {
                // One timeout covers both the TCP connect and the TLS handshake: with
                // connectTimeout at 10, both together must finish within ten seconds.
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(connectTimeout)))
                {
                    c.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                    s = c.GetStream();
                    if (useTls)
                    {
                        // false: disposing the SslStream also disposes the network stream inside
                        // it.
                        SslStream ssl = new SslStream(s, false);
                        ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                        {
                            TargetHost = tlsHost,
                            RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true
                        }, timeout.Token).GetAwaiter().GetResult();
                        s = ssl;
                    }
                }
            }
            catch (Exception e)
            {
                // linking is cleared before relink, so the Link that the timer calls can start a
                // new attempt.
                c.Dispose();
                onConsole?.Invoke("[TCP] link " + host + ":" + port + " failed: " + e.Message);
                lock (sync) { linking = false; }
                relink();
                return false;
            }
            lock (sync)
            {
                linking = false;
                // A Disconnect made during the attempt wins: the new socket is dropped and
                // onConnected is not raised.
                if (stopped) { c.Dispose(); return false; }
                client = c;
                stream = s;
            }
            onConnected?.Invoke();
            // The reader gets this socket and stream as arguments, so later it can tell whether it
            // still owns the link.
            new Thread(() => read(c, s)) { IsBackground = true }.Start();
            return true;
        }

        void read(TcpClient c, Stream s)
        {
            // Each onRx gets a new array holding exactly the bytes read, so the buffer can be
            // reused.
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = new byte[count];
                    Array.Copy(buffer, chunk, count);
                    onRx?.Invoke(chunk);
                }
            }
            catch (Exception e) { onConsole?.Invoke("[TCP] read ended: " + e.Message); }
            lock (sync)
            {
                // If the link is no longer this socket, the reader returns without reporting a
                // drop.
                if (client != c) return;
                client = null;
                stream = null;
            }
            c.Dispose();
            onConsole?.Invoke("[TCP] disconnected from " + host + ":" + port);
            onDisconnected?.Invoke();
            relink();
        }

        void relink()
        {
            lock (sync)
            {
                if (stopped || !autoReconnect) return;
                reconnectTimer?.Dispose();
                // A one-shot timer; the old one is disposed, so only one retry is pending.
                reconnectTimer = new SOLNOTECTimer(() => Link(host, port, false), reconnectDelay, false, false);
            }
        }

        public void Transmit(byte[] data)
        {
            Stream s;
            lock (sync) { s = stream; }
            // With no link, the data is logged as dropped, not queued.
            if (s == null) { onConsole?.Invoke("[TCP] not linked, " + data.Length + " bytes dropped"); return; }
            try { lock (writeLock) { s.Write(data, 0, data.Length); } }
            catch (Exception e) { onException?.Invoke("[TCP] transmit", e); }
        }

        // Closes the link; the reader then reports onDisconnected.
        public void Disconnect()
        {
            TcpClient c;
            lock (sync)
            {
                stopped = true;
                reconnectTimer?.Dispose();
                c = client;
            }
            // Closed outside the lock; the reader's Read then ends or throws, and the reader
            // clears the link.
            c?.Close();
        }

        public void Dispose() { Disconnect(); }
    }
}
