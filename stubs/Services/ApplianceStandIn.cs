// Stand-in for one appliance on the local network: a TLS listener on 127.0.0.1 with a
// self-signed certificate, a six-digit PIN and a state. Requests are JSON objects ended by the
// driver's terminator token; replies and pushes are JSON lines. Keys are the driver's ai tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class ApplianceStandIn : IDisposable
    {
        const string Terminator = "1822981404", Name = "1822981125", Params = "1822978429", Status = "1822981224", Info = "1822981247";
        const string Unlock = "1822976371", Pin = "1822976358", ErrorText = "1822977575", State = "1822981135", Set = "1822974731", ShowPin = "1822974087", Update = "1822979902";

        public readonly JObject state;
        public readonly int Port;
        public int pinShown;
        public string pin;
        readonly TcpListener listener;
        readonly X509Certificate2 cert;
        readonly List<Stream> unlocked = new List<Stream>();

        public ApplianceStandIn(JObject state, string pin, int port = 0)
        {
            this.state = state;
            this.pin = pin;
            using (var rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=appliance", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var self = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    cert = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(accept);
        }

        // The appliance changes by itself: the keys merge into its state and go to every unlocked client.
        public void push(JObject changes)
        {
            lock (state) state.Merge(changes);
            send(new JObject { [Update] = changes }.ToString(Formatting.None) + "\n");
        }

        // Raw text to every unlocked client, in one write.
        public void send(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            lock (unlocked)
                foreach (var s in unlocked)
                    try { s.Write(bytes, 0, bytes.Length); s.Flush(); } catch (IOException) { }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (unlocked) { foreach (var s in unlocked) s.Dispose(); unlocked.Clear(); }
        }

        async Task accept()
        {
            try { while (true) { var c = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => serve(c)); } }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        void serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(cert);
                    var text = new StringBuilder();
                    var buf = new byte[4096];
                    int n;
                    while ((n = ssl.Read(buf, 0, buf.Length)) > 0)
                    {
                        text.Append(Encoding.UTF8.GetString(buf, 0, n));
                        int end;
                        while ((end = text.ToString().IndexOf(Terminator, StringComparison.Ordinal)) >= 0)
                        {
                            var msg = text.ToString(0, end);
                            text.Remove(0, end + Terminator.Length);
                            var reply = handle(ssl, JObject.Parse(msg)).ToString(Formatting.None) + "\n";
                            lock (unlocked) { var b = Encoding.UTF8.GetBytes(reply); ssl.Write(b, 0, b.Length); ssl.Flush(); }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is System.Security.Authentication.AuthenticationException || ex is ObjectDisposedException) { }
                finally { lock (unlocked) unlocked.Remove(ssl); }
            }
        }

        JObject handle(Stream client, JObject req)
        {
            var name = (string)req[Name];
            var args = req[Params] as JObject ?? new JObject();
            bool isUnlocked;
            lock (unlocked) isUnlocked = unlocked.Contains(client);

            if (name == Unlock)
            {
                if ((string)args[Pin] != pin)
                    return new JObject { [Status] = 1, [Info] = new JObject { [ErrorText] = "wrong PIN" } };
                lock (unlocked) if (!isUnlocked) unlocked.Add(client);
                return new JObject { [Status] = 0 };
            }
            if (name == ShowPin) { pinShown++; return new JObject { [Status] = 0 }; }
            if (!isUnlocked) return new JObject { [Status] = 2, [Info] = new JObject { [ErrorText] = "locked" } };
            if (name == State) lock (state) return new JObject { [Status] = 0, [Info] = state.DeepClone() };
            if (name == Set) { Task.Run(() => push(args)); return new JObject { [Status] = 0 }; }
            return new JObject { [Status] = 3, [Info] = new JObject { [ErrorText] = "unknown command" } };
        }
    }
}
