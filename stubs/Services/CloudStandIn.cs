// Stand-in for the appliance maker's cloud: HTTP on 127.0.0.1. Signs in with email and password,
// lists the appliances a token or an API key can see, serves one appliance's state and takes
// commands (a set merges into that appliance's state). Accounts, keys and appliances come from
// the data file; an appliance with "online": false can't be reached.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class CloudStandIn : IDisposable
    {
        const string Set = "1822974731";

        public readonly JObject data;
        public readonly int Port;
        public int logins;
        readonly HttpListener listener = new HttpListener();
        readonly JObject tokens = new JObject();

        public CloudStandIn(JObject data, int port = 0)
        {
            this.data = data;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(serve);
        }

        public string Url => $"http://127.0.0.1:{Port}";

        public JObject appliance(string id) => (JObject)data["appliances"][id];

        public void Dispose() => listener.Close();

        async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => answer(ctx));
            }
        }

        void answer(HttpListenerContext ctx)
        {
            int status;
            JToken reply;
            try
            {
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                lock (data) status = route(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath.Trim('/').Split('/'),
                                           body.Length > 0 ? JObject.Parse(body) : new JObject(), ctx.Request.Headers["Authorization"], out reply);
            }
            catch (JsonException) { status = 400; reply = new JObject(); }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        int route(string method, string[] path, JObject body, string auth, out JToken reply)
        {
            reply = new JObject();
            if (method == "POST" && path[0] == "login")
            {
                var account = ((JArray)data["accounts"]).FirstOrDefault(a => string.Equals((string)a["email"], (string)body["email"], StringComparison.OrdinalIgnoreCase)
                                                                        && (string)a["password"] == (string)body["password"]);
                if (account == null) return 401;
                logins++;
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = account["appliances"];
                reply = new JObject { ["token"] = token };
                return 200;
            }

            var visible = (auth == null ? null : tokens[auth] ?? data["keys"][auth]) as JArray;
            if (visible == null || path[0] != "appliances") return 401;
            var ids = visible.Select(v => (string)v).ToList();
            if (path.Length == 1)
            {
                reply = new JArray(ids.Select(id => new JObject { ["id"] = id, ["mac"] = appliance(id)["mac"], ["state"] = appliance(id)["state"].DeepClone() }));
                return 200;
            }

            var one = ids.Contains(path[1]) ? appliance(path[1]) : null;
            if (one == null) return 404;
            if (!(bool)one["online"]) return 503;
            if (path.Length == 2 && method == "GET")
            {
                reply = one["state"].DeepClone();
                return 200;
            }
            if (path.Length == 3 && path[2] == "commands" && method == "POST")
            {
                if ((string)body["name"] == Set) ((JObject)one["state"]).Merge(body["params"]);
                reply = new JObject { ["status"] = 0 };
                return 200;
            }
            return 404;
        }
    }
}
