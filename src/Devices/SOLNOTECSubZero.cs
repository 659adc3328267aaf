using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	///<summary>
	///	The cloud model: signs in to the appliance maker's cloud, finds the appliances that an
	///account and its API keys can see, keeps their state fresh and sends their commands.
	///</summary>
	public class SOLNOTECSubZero : IDisposable
	{
		#region Settings

		// The cloud's address; the environment variable points it elsewhere, such as a stand-in.
		public const String cCloudSetting = "SUBZERO_CLOUD";
		public const String cCloudUrl = "https://platform.subzero-wolf.com";

		// Points the one-off appliance connections of ask() at an address of this machine.
		public const String cApplianceSetting = "SUBZERO_APPLIANCE";

		// How often every appliance's state is fetched again.
		public static Int32 refreshSeconds = 60;

		#endregion

		#region Events and Callbacks

		public Action<String, Exception> onException;
		public Action<String> onError;
		public Action<SOLNOTECBaseDevice> onAdd, onUpdate;
		public Action<SOLNOTECBaseDevice, String> onAlert;
		public Action<String> onToken;
		public Action onInvalidLogin;

		#endregion

		#region Internals

		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

		readonly String url = (Environment.GetEnvironmentVariable(cCloudSetting) ?? cCloudUrl).TrimEnd('/');
		readonly Dictionary<String, SubZeroAppliance> appliances = new Dictionary<String, SubZeroAppliance>();

		// The credential (token or API key) each appliance was found with.
		readonly Dictionary<String, String> credentials = new Dictionary<String, String>();

		Action<String> onConsole;
		String token = String.Empty;
		Timer refresher;
		volatile Boolean disposed;

		#endregion

		#region Addresses

		///<summary>
		///	Splits "host" or "host:port"; no port gives the appliance's default port.
		///</summary>
		public static void split(String address, out String addr, out Int32 port)
		{
			address = (address ?? String.Empty).Trim();
			var pos = address.LastIndexOf(':');

			if (pos > 0 && Int32.TryParse(address.Substring(pos + 1), out port))
			{
				addr = address.Substring(0, pos);
				return;
			}

			addr = address;
			port = SubZeroAppliance.cPort;
		}

		///<summary>
		///	Sends one message on a connection of its own and returns the first reply line parsed,
		///or null on a timeout or an error.
		///</summary>
		public static JObject ask(String address, JObject msg, Action<String> console, Action<String, Exception> exception, Int32 seconds, Boolean tls)
		{
			split(Environment.GetEnvironmentVariable(cApplianceSetting) ?? address, out var addr, out var port);

			var buf = new StringBuilder();
			var line = new TaskCompletionSource<String>();

			using (var tcp = new SOLNOTECTcp { useTls = tls, onConsole = console, onException = exception })
			{
				tcp.onRx = bytes =>
				{
					lock (buf)
					{
						buf.Append(Encoding.UTF8.GetString(bytes));
						var str = buf.ToString();
						var pos = str.IndexOf('\n');

						if (pos >= 0)
							line.TrySetResult(str.Substring(0, pos));
					}
				};

				tcp.Link(addr, port, true);

				if (!tcp.TxSend(msg.ToString(Formatting.None) + ai.ib(1822981404)) || !line.Task.Wait(seconds * 1000))
					return null;
			}

			try
			{
				return JObject.Parse(line.Task.Result);
			}
			catch (Exception ex)
			{
				exception?.Invoke("SOLNOTECSubZero => Ask", ex);
				return null;
			}
		}

		#endregion

		#region Cloud

		///<summary>
		///	Signs in: a saved token that the cloud still takes is used as is, else the email and
		///password get a new one.
		///</summary>
		public Boolean signIn(String email, String password, String token)
		{
			onConsole?.Invoke("SOLNOTECSubZero => Sign in " + email);

			if (!String.IsNullOrEmpty(token) && call(HttpMethod.Get, "/appliances", token, null, out _) != null)
			{
				this.token = token;
				return true;
			}

			var res = call(HttpMethod.Post, "/login", null, new JObject { ["email"] = email, ["password"] = password }, out var status);
			var fresh = (String) res?["token"];

			if (String.IsNullOrEmpty(fresh))
			{
				if (status == 401)
					onInvalidLogin?.Invoke();

				return false;
			}

			this.token = fresh;
			onToken?.Invoke(fresh);

			return true;
		}

		///<summary>
		///	Lists the appliances that each API key and, with an email, the signed-in account can
		///see; adds the new ones and refreshes the known ones. Starts the periodic refresh.
		///</summary>
		public void Link(String[] keys, String email, String password, String token)
		{
			onConsole?.Invoke("SOLNOTECSubZero => Link");

			var creds = (keys ?? new String[0]).ToList();

			if (!String.IsNullOrEmpty(email) && (this.token.Length > 0 || signIn(email, password, token)))
				creds.Add(this.token);

			foreach (var cred in creds)
			{
				if (call(HttpMethod.Get, "/appliances", cred, null, out _) is JArray list)
				{
					foreach (var en in list.OfType<JObject>())
						found(en, cred);
				}
				else
					onError?.Invoke("SubZero cloud refused a key or the account's token");
			}

			lock (appliances)
			{
				if (refresher == null && !disposed)
					refresher = new Timer(o => refreshAll(), null, refreshSeconds * 1000, refreshSeconds * 1000);
			}
		}

		///<summary>
		///	Sends a command to an appliance through the cloud, then refreshes its state. Null on
		///failure.
		///</summary>
		public JObject command(String cloudId, String name, JObject values)
		{
			onConsole?.Invoke($"SOLNOTECSubZero => Command {cloudId} {name}");

			var res = call(HttpMethod.Post, "/appliances/" + cloudId + "/commands", credentialOf(cloudId), new JObject { ["name"] = name, ["params"] = values }, out _) as JObject;

			if (res != null)
				refresh(cloudId);

			return res;
		}

		public void setConsole(Action<String> console)
		{
			onConsole = console;

			lock (appliances)
			{
				foreach (var en in appliances.Values)
					en.onConsole = console;
			}
		}

		public void Dispose()
		{
			List<SubZeroAppliance> toss;

			lock (appliances)
			{
				disposed = true;
				refresher?.Dispose();
				refresher = null;
				toss = appliances.Values.ToList();
			}

			foreach (var en in toss)
				en.Dispose();
		}

		#endregion

		#region Internals

		void found(JObject entry, String cred)
		{
			var id = (String) entry["id"] ?? String.Empty;
			var state = entry["state"] as JObject ?? new JObject();
			SubZeroAppliance known;
			var added = false;

			lock (appliances)
			{
				if (disposed)
					return;

				credentials[id] = cred;
				appliances.TryGetValue(id, out known);

				if (known == null)
				{
					known = new SubZeroAppliance((String) entry["mac"], state, this, id)
					{
						onConsole = onConsole,
						onException = onException,
						onUpdate = a => onUpdate?.Invoke(a),
						onAlert = (a, msg) => onAlert?.Invoke(a, msg),
						onError = msg => onError?.Invoke(msg)
					};
					appliances[id] = known;
					added = true;
				}
			}

			if (added)
				onAdd?.Invoke(known);
			else
				known.setState(state);
		}

		void refreshAll()
		{
			List<String> ids;

			lock (appliances)
				ids = appliances.Keys.ToList();

			foreach (var id in ids)
				refresh(id);
		}

		void refresh(String cloudId)
		{
			SubZeroAppliance app;

			lock (appliances)
			{
				if (disposed || !appliances.TryGetValue(cloudId, out app))
					return;
			}

			if (call(HttpMethod.Get, "/appliances/" + cloudId, credentialOf(cloudId), null, out _) is JObject state)
				app.setState(state);
			else
				app.setAvailable(false);
		}

		String credentialOf(String cloudId)
		{
			lock (appliances)
				return credentials.TryGetValue(cloudId, out var cred) ? cred : token;
		}

		///<summary>
		///	One request to the cloud. The reply's JSON on success, else null; status is the HTTP
		///status, or 0 when the cloud could not be reached.
		///</summary>
		JToken call(HttpMethod method, String path, String cred, JObject body, out Int32 status)
		{
			status = 0;

			try
			{
				using (var req = new HttpRequestMessage(method, url + path))
				{
					if (!String.IsNullOrEmpty(cred))
						req.Headers.TryAddWithoutValidation("Authorization", cred);

					if (body != null)
						req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

					using (var res = http.Send(req))
					{
						status = (Int32) res.StatusCode;
						var text = new StreamReader(res.Content.ReadAsStream()).ReadToEnd();

						return res.IsSuccessStatusCode ? JToken.Parse(text) : null;
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECSubZero => " + method + " " + path, ex);
				return null;
			}
		}

		#endregion
	}
}
