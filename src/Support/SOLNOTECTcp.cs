/*
 * Keeps one TCP connection to a host and port, optionally wrapped in TLS, and passes each chunk it
 * reads to onRx as a new byte array. Link records the target and runs connect either on the
 * caller's thread or on the thread pool. connect publishes the client and stream under linkLock
 * and starts a background reader thread. When the peer closes or a read fails, that thread clears
 * the link, raises onDisconnected and calls retry. retry schedules another connect after
 * reconnectDelay seconds while autoReconnect is set and the object is not disposed. TxSend writes
 * UTF-8 text under the same lock, so a send sees either the whole link or none.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    ///<summary>
    /// A TCP client, optionally over TLS, that connects in the background, hands on what it reads
    /// and reconnects after a drop until it is disposed.
    ///</summary>
    public class SOLNOTECTcp : IDisposable
    {
        #region ++++++++++ Settings and Events ++++++++++
        /// <summary>
        /// useTls is read on each connect, so a change applies from the next connection; traceRx
        /// echoes every received chunk to onConsole as text.
        /// </summary>
        public bool useTls, autoReconnect, traceRx;
        /// <summary>
        /// Counted in seconds, because retry passes it to TimeSpan.FromSeconds: 15 waits fifteen
        /// seconds between attempts.
        /// </summary>
        public int reconnectDelay = 15;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected, onDisconnected;
        public Action<byte[]> onRx;
        #endregion
        #region ++++++++++ Variables ++++++++++
        /// <summary>
        /// Guards client and stream as a pair; isLinked, TxSend, Dispose, connect and read all take
        /// it before touching either one.
        /// </summary>
        private readonly object linkLock = new object();
        private TcpClient client;
        private Stream stream;
        private string host;
        private int port;
        /// <summary>
        /// Marked volatile because Dispose sets it on one thread while connect, read and retry
        /// check it on others without the lock.
        /// </summary>
        private volatile bool disposed;
        #endregion
        #region ++++++++++ Public ++++++++++
        /// <summary>
        /// True only while a connection is published and not yet torn down, so a connect still in
        /// progress reads as false.
        /// </summary>
        public bool isLinked { get { lock (linkLock) { return stream != null; } } }

        /// <summary>
        /// With wait true the call blocks until the first attempt succeeds or fails; a failure goes
        /// to onException and retry, not to the caller as an exception.
        /// </summary>
        public void Link(string address, int port, bool wait)
        {
            host = address;
            this.port = port;
            if (wait) connect();
            else Task.Run(connect);
        }
        public bool TxSend(string text)
        {
            lock (linkLock)
            {
                // Returns false at once when no link is up, so text sent while disconnected is
                // dropped, not queued.
                if (stream == null) return false;
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    // The write happens while linkLock is held, so neither Dispose nor the reader
                    // can clear the stream partway through it; a slow write holds them up too.
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    return true;
                }
                catch (Exception ex) { onException?.Invoke("SOLNOTECTcp => TxSend", ex); return false; }
            }
        }
        /// <summary>
        /// Sets disposed first so that any connect or retry already in flight stops. It then takes
        /// the link out under the lock and disposes the client outside it.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            TcpClient toss;
            lock (linkLock)
            {
                toss = client;
                client = null;
                stream = null;
            }
            // Disposing the client closes its stream, which ends the reader's blocked Read with an
            // exception that is not reported, because disposed is already set.
            toss?.Dispose();
        }
        #endregion
        #region ++++++++++ Connection ++++++++++
        private void connect()
        {
            // The same check runs again under the lock below, because Dispose can run while
            // Connect or the TLS handshake is still blocking.
            if (disposed) return;
            var c = new TcpClient();
            try
            {
                c.Connect(host, port);
                Stream s = c.GetStream();
                if (useTls)
                {
                    // The appliance presents a self-signed certificate.
                    var ssl = new SslStream(s, false, (o, cert, chain, errors) => true);
                    // The address given to Link is also the host name used for the TLS handshake.
                    ssl.AuthenticateAsClient(host);
                    s = ssl;
                }
                lock (linkLock)
                {
                    // If Dispose ran during the handshake, the new connection is closed here and
                    // never published, so no reader starts and no retry follows.
                    if (disposed) { c.Dispose(); return; }
                    client = c;
                    stream = s;
                }
                // These events are raised after the lock is released. onConnected returns before
                // the reader thread starts, so onRx can fire only after it.
                onConsole?.Invoke($"SOLNOTECTcp => Connected to {host}:{port}");
                onConnected?.Invoke();
                // The thread is a background thread, so it does not keep the process alive. It
                // gets c and s directly, so it can later tell whether its link is still the
                // current one.
                new Thread(() => read(c, s)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                // A failure at any step, whether Connect or the TLS handshake, disposes only this
                // attempt's client and hands over to retry.
                c.Dispose();
                onException?.Invoke($"SOLNOTECTcp => Connect {host}:{port}", ex);
                retry();
            }
        }
        /// <summary>
        /// Blocks on Read until the peer closes (Read returns 0) or an error occurs. Chunks are
        /// passed on as they arrive, with no framing, so one message can be split across calls or
        /// several can come in one.
        /// </summary>
        private void read(TcpClient c, Stream s)
        {
            var buf = new byte[4096];
            try
            {
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    // Decodes just the n bytes read; a multi-byte character cut at a chunk
                    // boundary shows as a replacement character in the trace, but onRx still gets
                    // the raw bytes.
                    if (traceRx) onConsole?.Invoke($"SOLNOTECTcp => Rx {Encoding.UTF8.GetString(buf, 0, n)}");
                    // The copy is sized to the read: a 10-byte read gives a 10-element array,
                    // which stays valid after buf is reused by the next Read.
                    var bytes = new byte[n];
                    Array.Copy(buf, bytes, n);
                    onRx?.Invoke(bytes);
                }
            }
            catch (Exception ex) { if (!disposed) onException?.Invoke("SOLNOTECTcp => Read", ex); }

            // A link that Dispose already took away goes quietly.
            lock (linkLock)
            {
                // stream differs from s once Dispose has cleared it or another connect has
                // replaced it; in either case this reader leaves the current link untouched.
                if (stream != s) return;
                client = null;
                stream = null;
            }
            c.Dispose();
            // Runs on the reader thread; retry then may queue a new connect after reconnectDelay.
            onDisconnected?.Invoke();
            retry();
        }
        /// <summary>
        /// Schedules one delayed connect per failure or drop. connect calls retry again when it
        /// fails, so attempts repeat every reconnectDelay seconds until one succeeds or the object
        /// is disposed.
        /// </summary>
        private void retry()
        {
            // disposed is checked here and again at the start of connect, so a Dispose during the
            // delay still stops the pending attempt.
            if (autoReconnect && !disposed)
                Task.Delay(TimeSpan.FromSeconds(reconnectDelay)).ContinueWith(t => connect());
        }
        #endregion
    }
}
