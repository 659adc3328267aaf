using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	///<summary>
	///	Represents a SubZero appliance and its current state.
	///</summary>
	public class SubZeroAppliance : SOLNOTECApplianceDevice
	{
		#region Constants

		// TCP port the appliance listens on by default.
		public const Int32 cPort = 10;

		// Appliance type names.
		public const String cRefrigerator = "Refrigerator";
		public const String cFreezer = "Freezer";
		public const String cWine = "Wine Storage";
		public const String cOven = "Oven";
		public const String cDishwasher = "Dishwasher";

		public const String cOperatingMode = "operating_mode";
		public const String cIceMaker = "ice_maker";
		public const String cNormal = "Normal";

		#endregion

		#region Events and Callbacks

		// Set by the module: fired when the state changes. OK to be null.
		public Action<SubZeroAppliance> onUpdate;

		// Set by the module: fired when an alert is sensed. OK to be null.
		public Action<SubZeroAppliance, String> onAlert;

		// Set by the module: fired when something reportable goes wrong. OK to be null.
		public Action<String> onError;

		#endregion

		#region Internals

		///<summary>
		///	Constructor with just the address. For a placeholder until the first update arrives.
		///
		///@param address
		///	The appliance's IP address, or an "ip:port" combination.
		///
		///@param shortState
		///	The initial state as a JSON object. May be null.
		///</summary>
		public SubZeroAppliance(String address, JObject shortState)
		{
			String addr;
			Int32 port;

			SOLNOTECSubZero.split(address, out addr, out port);

			Address = addr;
			Port = port;
			Manufacturer = ai.ib(1822981309);

			// The state must be merged before setup(), because setup() reads identity, settings
			// and the temperature key from it.
			update(shortState);

			setup();
		}

		///<summary>
		///	Internal constructor, used by the cloud model to create each appliance it describes -
		///which were discovered online, so have a MAC and a way to contact the appliance beyond
		///a plain address:port.
		///
		///@param mac
		///	The appliance's MAC address, resolved by the cloud.
		///
		///@param shortState
		///	The initial state as a JSON object.
		///
		///@param cloud
		///	The cloud connection that owns this device.
		///
		///@param cloudId
		///	The appliance's device id, as the cloud knows it.
		///</summary>
		internal SubZeroAppliance(String mac, JObject shortState, SOLNOTECSubZero cloud, String cloudId)
		{
			this.cloud = cloud;
			this.cloudId = cloudId;
			MAC = (mac ?? String.Empty).ToUpperInvariant();
			Manufacturer = ai.ib(1822981309);

			update(shortState);

			setup();

			// The appliance counts as available only when the initial state carries at least one
			// of these keys.
			isAvailable = shortState[ai.ib(1822979327)] != null || shortState[ai.ib(1822979306)] != null || shortState[ai.ib(1822979267)] != null;
		}
		#endregion

		#region SubZero references

		// Cook mode setting "id" and the name of its choice
		static readonly String[][] cookModes = new String[][] {
			new String[] { ai.ib(1822979128), ai.ib(1822979114) },
			new String[] { ai.ib(1822979099), ai.ib(1822979187) },
			new String[] { ai.ib(1822979174), ai.ib(1822979167) },
			new String[] { ai.ib(1822979507), ai.ib(1822979490) }
		};

		#endregion

		#region Data

		///<summary>
		///	The port the appliance is contacted on.
		///</summary>
		public Int32 Port { get; private set; } = cPort;

		///<summary>
		///	SubZero's type code for the appliance. Two numbers separated by a period, or an empty
		///String until the first update has been received.
		///</summary>
		public String applianceTypeCode { get; private set; } = String.Empty;

		///<summary>
		///	The "module" number of the type code. Zero until the first update has been received.
		///</summary>
		public Int32 module { get; private set; }

		///<summary>
		///	The "category" number of the type code - what kind of appliance this is. Zero until
		///the first update has been received.
		///</summary>
		public Int32 category { get; private set; }

		///<summary>
		///	The PIN used to control the appliance. Empty if it hasn't been set.
		///</summary>
		public String pin { get; private set; } = String.Empty;

		///<summary>
		///	Whether the appliance has been unlocked with a valid PIN this session.
		///</summary>
		public Boolean isUnlocked { get; private set; }

		///<summary>
		///	Whether the appliance refused the PIN since it was set.
		///</summary>
		public Boolean pinRefused { get; private set; }

		///<summary>
		///	Whether the connection to the appliance is secured with TLS. Ignored for cloud devices.
		///</summary>
		public Boolean useTls { get; set; } = true;

		///<summary>
		///	The appliance's cloud device id, or an empty String if it isn't a cloud device.
		///</summary>
		public String cloudId { get; private set; } = String.Empty;

		///<summary>
		///	True if this device was discovered through the SubZero cloud service.
		///</summary>
		public Boolean isCloud { get { return cloud != null; } }

		///<summary>
		///	The appliance's current state, merged from the updates received.
		///</summary>
		public JObject state { get; } = new JObject();

		#endregion

		#region Internals

		readonly Object stateLock = new Object();
		readonly StringBuilder rxBuf = new StringBuilder();

		// The cloud connection that owns this device, or null if it isn't a cloud device.
		private readonly SOLNOTECSubZero cloud;

		// The current connection to the appliance. Null if there isn't one.
		SOLNOTECTcp tcp;

		// What we're waiting for when a reply arrives
		String pending = String.Empty;

		// True once we've been asked to go away
		volatile Boolean disposing;

		///<summary>
		///	Indicates if this appliance is currently reachable.
		///
		///@param isAvailable
		///	True if the appliance responded to the last query.
		///</summary>
		internal void setAvailable(Boolean isAvailable)
		{
			onConsole?.Invoke(String.Format(ai.ib(1822979472), this.Name, isAvailable));

			// Reachability also sets the unlocked flag, so control follows availability.
			isUnlocked = isAvailable;

			if (isAvailable)
				return;
			
			// Connection was lost

			this.isAvailable = false;
			derive();

			onUpdate?.Invoke(this);
		}

		///<summary>
		///	Sets a new state from an update the appliance sent.
		///
		///@param state
		///	The new state.
		///</summary>
		internal void setState(JObject state)
		{
			// A state update is taken as proof the connection is unlocked.
			isUnlocked = true;

			updateState(state);
		}

		///<summary>
		///	Derives the identity, settings and modes of the appliance from its state.
		///</summary>
		private void setup()
		{
			onConsole?.Invoke(ai.ib(1822979553) + Address);

			applianceTypeCode = text(ai.ib(1822978886));

			var tc = applianceTypeCode.Split('.');

			// A missing or malformed type code leaves module and category at zero. Category zero
			// falls through to the default type, the default alerts and no settings.
			module = tc.Length > 0 && Int32.TryParse(tc[0], out var mod) ? mod : 0;
			category = tc.Length > 1 && Int32.TryParse(tc[1], out var cat) ? cat : 0;

			Model = text(ai.ib(1822979520));
			SerialNumber = text(ai.ib(1822978191));
			FirmwareVersion = text(ai.ib(1822979382));
			applianceType = typeOf(category);

			// Narrow the refrigeration type down from the temperature setting it reports.
			if (isRefrigeration)
			{
				if (hasProperty(ai.ib(1822979369)))
					applianceType = ai.ib(1822979354);
				else if (hasProperty(ai.ib(1822979343)))
					applianceType = ai.ib(1822979424);
				else if (hasProperty(ai.ib(1822979438)))
					applianceType = ai.ib(1822979394);
			}

			if (category == 3 || category == 4 || category == 8)
				Manufacturer = ai.ib(1822976695);
			if (category == 6)
				Manufacturer = ai.ib(1822976672);

			// An appliance without a serial number still needs a unique id and a displayable name,
			// so fall back to its address, or its cloud id.
			var uid = SerialNumber.Length > 0 ? SerialNumber : cloudId.Length > 0 ? cloudId : Port == cPort ? Address : String.Format(ai.ib(1822976685), Address, Port);

			ID = ai.ib(1822976667) + new String(uid.Select(ch => Char.IsLetterOrDigit(ch) ? ch : '_').ToArray());

			var dn = text(ai.ib(1822978223));
			Name = dn.Length > 0 ? dn : Manufacturer + ai.ib(1822981043) + applianceType;

			// The per-category alerts

			alerts = alertsOf(category);

			// The per-category settings

			settings = settingsOf(category);

			if (isRefrigeration)
			{
				if (hasProperty(ai.ib(1822979369)) || hasProperty(ai.ib(1822979343)) || hasProperty(ai.ib(1822979438)))
					settings = settingsOf(1).Concat(settingsOf(5)).GroupBy(en => en.id).Select(gr => gr.First()).Where(en => hasProperty(en.id)).ToList();
			}

			// The per-category modes

			if (isRefrigeration)
				modes = modesOf(settings);

			// Universal fields

			hasDoor = true;
			// temperatureOf checks which keys are present, so the answer depends on the state
			// merged so far.
			hasTemperature = temperatureOf(category).Length > 0;
			isCelsius = false;
			hasCycle = isOven || isDishwasher;
			hasTimer = isDishwasher;
		}
		#endregion

		#region Decoding

		///<summary>
		///	Identifies if this is a refrigerator/freezer/wine unit.
		///</summary>
		public Boolean isRefrigeration { get { return category == 1 || category == 2 || category == 5; } }

		///<summary>
		///	Identifies if this is an oven or range.
		///</summary>
		public Boolean isOven { get { return category == 3 || category == 4 || category == 8; } }

		///<summary>
		///	Identifies if this is a dishwasher.
		///</summary>
		public Boolean isDishwasher { get { return category == 6; } }

		///<summary>
		///	Determines the appliance type name for a type code category.
		///
		///@param category
		///	The category number of the appliance's type code.
		///</summary>
		public static String typeOf(Int32 category)
		{
			switch (category)
			{
				case 1: return ai.ib(1822979354);
				case 2: return ai.ib(1822979424);
				case 3:
				case 4:
				case 8: return ai.ib(1822976648);
				case 5: return ai.ib(1822979394);
				case 6: return ai.ib(1822976757);
				default: return ai.ib(1822980768);
			}
		}

		///<summary>
		///	Determines the alerts a category can report, in display order.
		///
		///@param category
		///	The category number of the appliance's type code.
		///</summary>
		public static List<String> alertsOf(Int32 category)
		{
			switch (category)
			{
				case 1:
				case 2: return new List<String> { ai.ib(1822976740), ai.ib(1822976724), ai.ib(1822976717), ai.ib(1822976550) };
				case 5: return new List<String> { ai.ib(1822976740), ai.ib(1822976724) };
				case 3:
				case 4:
				case 8: return new List<String> { ai.ib(1822976513), ai.ib(1822976625), ai.ib(1822976619), ai.ib(1822976582), ai.ib(1822976724) };
				case 6: return new List<String> { ai.ib(1822976931), ai.ib(1822976919), ai.ib(1822976724) };
				default: return new List<String> { ai.ib(1822976724) };
			}
		}

		///<summary>
		///	Builds the collection of settings a category reports, with no values.
		///
		///@param category
		///	The category number of the appliance's type code.
		///</summary>
		public static List<SOLNOTECApplianceSetting> settingsOf(Int32 category)
		{
			var res = new List<SOLNOTECApplianceSetting>();

			switch (category)
			{
				case 1:
				case 2:
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979507), name = ai.ib(1822976904) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979243), name = ai.ib(1822977021) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979228), name = ai.ib(1822977005) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976987), name = ai.ib(1822976972) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979128), name = ai.ib(1822979114) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979099), name = ai.ib(1822979187) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979174), name = ai.ib(1822979167) });
					if (category == 1)
						res.Add(settingNumeric(ai.ib(1822979369), ai.ib(1822979354), 34, 45));
					res.Add(settingNumeric(ai.ib(1822979343), ai.ib(1822979424), -5, 5));
					break;

				case 5:
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979507), name = ai.ib(1822976904) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979099), name = ai.ib(1822979187) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979174), name = ai.ib(1822979167) });
					res.Add(settingNumeric(ai.ib(1822979438), ai.ib(1822976828), 40, 65));
					break;

				case 3:
				case 4:
				case 8:
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822979507), name = ai.ib(1822976904) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976809), name = ai.ib(1822976794) });
					break;

				case 6:
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976781), name = ai.ib(1822976865) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976848), name = ai.ib(1822976838) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976187), name = ai.ib(1822976147) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976134), name = ai.ib(1822976250) });
					res.Add(new SOLNOTECApplianceSetting { id = ai.ib(1822976237), name = ai.ib(1822976194) });
					break;
			}

			return res;
		}

		#region Modes

		///<summary>
		///	Builds the choice-based modes a category supports from the settings being reported -
		///modes only appear once the settings backing them are present.
		///
		///@param settings
		///	The appliance's settings.
		///</summary>
		private static List<SOLNOTECApplianceMode> modesOf(List<SOLNOTECApplianceSetting> settings)
		{
			var has = new HashSet<String>(settings.Select(en => en.id));
			var res = new List<SOLNOTECApplianceMode>();

			var cook = cookModes.Where(en => has.Contains(en[0])).ToList();

			if (cook.Count > 0)
			{
				var choices = new List<String> { ai.ib(1822976054) };
				choices.AddRange(cook.Select(en => en[1]));

				res.Add(new SOLNOTECApplianceMode { id = ai.ib(1822976037), name = ai.ib(1822976024), choices = choices, value = ai.ib(1822976054) });

				// This mutates the caller's settings list. Settings taken over by a mode must not
				// also appear as plain settings.
				settings.RemoveAll(en => cook.Any(cm => cm[0] == en.id));				// now modes
			}

			if (has.Contains(ai.ib(1822979243)))
			{
				var choices = new List<String> { ai.ib(1822976015), ai.ib(1822976121) };

				if (has.Contains(ai.ib(1822979228)))
                    choices.Add(ai.ib(1822977005));

				res.Add(new SOLNOTECApplianceMode { id = ai.ib(1822976096), name = ai.ib(1822977021), choices = choices, value = ai.ib(1822976121) });

				// Both keys are removed because the mode now drives them together.
				settings.RemoveAll(en => en.id == ai.ib(1822979243) || en.id == ai.ib(1822979228));		// now a mode
			}

			return res;
		}

		///<summary>
		///	A numeric setting that doesn't report the step size or allowed range, so supply both.
		///
		///@param id
		///	The setting id.
		///
		///@param name
		///	The setting name.
		///
		///@param min
		///	The lowest allowed value.
		///
		///@param max
		///	The highest allowed value.
		///</summary>
		private static SOLNOTECApplianceSetting settingNumeric(String id, String name, Double min, Double max)
        {
			return new SOLNOTECApplianceSetting { id = id, name = name, isNumber = true, min = min, max = max, step = 1, units = ai.ib(1822976080), value = min };
		}
		#endregion

		///<summary>
		///	Determines which state key reports each category's temperature.
		///
		///@param category
		///	The category number of the appliance's type code.
		///</summary>
		private String temperatureOf(Int32 category)
        {
			switch (category)
			{
				case 1:
					if (hasProperty(ai.ib(1822979306)))
						return ai.ib(1822979306);
					if (hasProperty(ai.ib(1822979267)))
						return ai.ib(1822979267);
					return String.Empty;

				case 2:
					if (hasProperty(ai.ib(1822979306)))
						return ai.ib(1822979306);
					if (hasProperty(ai.ib(1822979267)))
						return ai.ib(1822979267);
					return String.Empty;

				case 5:
					return ai.ib(1822976091);

				case 3:
				case 4:
                case 8:
					return ai.ib(1822976435);

				default:
					return String.Empty;
			}
        }
        #endregion

        #region Functions

        ///<summary>
        ///	Sets the PIN used to control the appliance and opens a connection to it.
        ///
        ///@param value
        ///	The new PIN.
        ///</summary>
        public void setPin(String value)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822976408) + (String.IsNullOrEmpty(value) ? ai.ib(1822981483) : ai.ib(1822976392)));

			if (isCloud)
				return;			// Online, doesn't need a PIN

			value = (value ?? String.Empty).Trim();

			lock (stateLock)
			{
				// The same PIN with a live link needs no reconnect. Any other case tears down and
				// relinks.
				if (value == pin && (tcp?.isLinked ?? false))
					return;

				// A refusal belongs to the old PIN, so a different PIN clears it. Re-sending the
				// refused PIN keeps it set.
				if (value != pin)
					pinRefused = false;

				pin = value;
			}

			disconnect();

			// An empty PIN leaves the appliance unconnected. derive() then shows the PIN-missing
			// status.
			if (pin.Length == 0)
            {
				derive();

				return;
			}
			
			// Only a PIN of exactly six digits is tried. Anything else reports an error without
			// connecting.
			if (pin.Length != 6 || !pin.All(Char.IsDigit))
            {
				onError?.Invoke(Name + ai.ib(1822976500));

				derive();

				return;
			}

			link();
		}

		///<summary>
		///	Opens the TCP connection.
		///</summary>
		private void link()
		{
			onConsole?.Invoke(String.Format(ai.ib(1822976456), Name, Address, Port));
			
			lock (stateLock)
			{
				// Once disposing is set, no new connection is made. Dispose sets the flag before
				// disconnecting for this reason.
				if (disposing)
					return;

				tcp = new SOLNOTECTcp
				{
					useTls = useTls,
					autoReconnect = true,
					reconnectDelay = 15,
					traceRx = false,
					onConsole = onConsole,
					onException = onException,
					onConnected = connected,
					onDisconnected = disconnected,
					onRx = rx
				};

				tcp.Link(Address, Port, false);
			}
		}

		///<summary>
		///	Tears down the current connection, if there is one.
		///</summary>
		private void disconnect()
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822976275));

			SOLNOTECTcp toss;

			lock (stateLock)
			{
				// The connection is swapped out under the lock and disposed outside it, so a
				// callback taking stateLock during disposal cannot block on this thread.
				toss = tcp;
				tcp = null;
				isUnlocked = false;
				pending = String.Empty;
				rxBuf.Clear();
			}

			toss?.Dispose();
		}

		///<summary>
		///	Called when the TCP connection is made.
		///</summary>
		void connected()
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822976257));

			lock (stateLock)
			{
				rxBuf.Clear();
				// The handshake runs in this order: the PIN reply, then the state request, then
				// idle. pending records which reply is expected next.
				pending = ai.ib(1822976371);
			}

			send(new JObject
			{
				[ai.ib(1822981125)] = ai.ib(1822976371),
				[ai.ib(1822978429)] = new JObject { [ai.ib(1822976358)] = pin }
			});
		}

		///<summary>
		///	Called when the TCP connection goes away.
		///</summary>
		void disconnected()
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822976336));

			lock (stateLock)
			{
				isUnlocked = false;
				pending = String.Empty;
			}

			if (isAvailable)
			{
				isAvailable = false;
				derive();

				onUpdate?.Invoke(this);
			}
		}

		///<summary>
		///	Sends a message to the appliance.
		///
		///@param msg
		///	The message to send.
		///</summary>
		private Boolean send(JObject msg)
		{
			var str = msg.ToString(Formatting.None);

			// Any message containing the marker text is logged as the fixed label instead of its
			// content.
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822976327) + (str.Contains(ai.ib(1822977717)) ? ai.ib(1822976371) : str));

			SOLNOTECTcp link;

			lock (stateLock)
				link = tcp;

			// Returns false when there is no connection, or when the transmit fails.
			return link != null && link.TxSend(str + ai.ib(1822981404));
		}

		///<summary>
		///	Called when the driver is about to be unloaded.
		///</summary>
		public void Dispose()
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822977697));

			disposing = true;

			disconnect();
		}

		///<summary>
		///	Called when bytes arrive from the appliance. Messages are newline delimited.
		///
		///@param bytes
		///	The bytes received.
		///</summary>
		void rx(Byte[] bytes)
		{
			onConsole?.Invoke(String.Format(ai.ib(1822977681), Name, bytes.Length));

			// Reassemble messages split across reads, then treat each newline delimited message separately

			var complete = new List<String>();

			lock (stateLock)
			{
				rxBuf.Append(Encoding.UTF8.GetString(bytes));

				var str = rxBuf.ToString();
				var pos = str.LastIndexOf('\n');

				// No newline yet means the message is still partial, so keep it buffered and
				// handle nothing.
				if (pos < 0)
					return;

				// Only text up to the last newline is handled. Anything after it stays in rxBuf
				// for the next read. For example, "a\nb\nc" handles "a" and "b", and "c" waits.
				// Blank lines are dropped.
				complete.AddRange(str.Substring(0, pos).Split('\n').Select(en => en.Trim()).Where(en => en.Length > 0));

				// Removes the handled messages and their final newline, leaving only the partial
				// tail.
				rxBuf.Remove(0, pos + 1);
			}

			foreach (var en in complete)
				rxResponse(en);
		}

		///<summary>
		///	Called when a message arrives from the appliance.
		///
		///@param data
		///	The message received.
		///</summary>
		void rxResponse(String data)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822977784) + data);

			JObject msg;

			try
			{
				msg = JObject.Parse(data);
			}
			catch (Exception ex)
			{
				onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822977768) + ex.Message);
				return;
			}

			// Plain messages are the appliance's own updates

			if (msg[ai.ib(1822979902)] is JObject update)
            {
				updateState(update);
				return;
			}

			// Anything else answers one of the messages we've sent

			if (msg[ai.ib(1822981224)] != null)
				rxReply(msg);
		}

		///<summary>
		///	Called when the appliance answers a message we've sent.
		///
		///@param msg
		///	The message.
		///</summary>
		private void rxReply(JObject msg)
		{
			var status = (Int32?) num(msg[ai.ib(1822981224)]) ?? -1;
			var info = msg[ai.ib(1822981247)] as JObject;

			var awaiting = String.Empty;

			lock (stateLock)
				awaiting = pending;

			onConsole?.Invoke(String.Format(ai.ib(1822977757), Name, awaiting, status));

			// A non-zero status on the PIN reply marks the PIN as refused. pinRefused stays set
			// until a different PIN is given or the appliance accepts one.
			if (awaiting == ai.ib(1822976371))
			{
				if (status != 0)
				{
					// SubZero refuses the PIN

					lock (stateLock)
						pinRefused = true;

					var desc = (String) info?[ai.ib(1822977575)];

					onError?.Invoke(Name + ai.ib(1822977564) + (String.IsNullOrEmpty(desc) ? String.Empty : ai.ib(1822977634) + desc + ai.ib(1822977622)) + ai.ib(1822977600));

					// Drop the connection. Back on a separate thread so this one can finish up first.

					new Thread(disconnect) { IsBackground = true }.Start();

					derive();
					onUpdate?.Invoke(this);

					return;
				}

				lock (stateLock)
				{
					isUnlocked = true;
					pinRefused = false;
					pending = ai.ib(1822981135);
				}

				// State is requested only after the PIN is accepted, because it needs the unlocked
				// connection.
				send(new JObject { [ai.ib(1822981125)] = ai.ib(1822981135) });			// Ask for the current state

				return;
			}

			if (awaiting == ai.ib(1822981135))
			{
				lock (stateLock)
					pending = String.Empty;

				// A failed or empty state reply clears pending but leaves availability as it was.
				if (status == 0 && info != null)
				{
					isAvailable = true;
					updateState(info);
				}

				return;
			}

			// Replies to commands other than the handshake only report failures. Their data is not
			// merged.
			if (status != 0)
				onError?.Invoke(Name + ai.ib(1822977939) + ((String) msg[ai.ib(1822978042)] ?? status.ToString()) + ai.ib(1822978029));
		}

		///<summary>
		///	Called when the appliance sends a new state.
		///
		///@param data
		///	The new state.
		///</summary>
		void updateState(JObject data)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822978005) + data.ToString(Formatting.None));

			// The clone must be taken before update() merges the new data, because check()
			// compares the new state against this copy to find alert transitions.
			var old = (JObject) state.DeepClone();

			update(data);

			// A placeholder made from an address takes its identity from the first state that
			// carries a type code.
			if (applianceTypeCode.Length == 0)
				setup();

			lastSeen = DateTime.Now;
			isAvailable = true;

			derive();
			check(old);

			onUpdate?.Invoke(this);
		}

		///<summary>
		///	Merges a new state into the current state.
		///
		///@param data
		///	The part to merge in.
		///</summary>
		void update(JObject data)
		{
			if (data == null)
				return;

			// The state JObject is guarded by its own lock, separate from stateLock. That lock
			// covers the connection fields.
			lock (state)
			{
				foreach (var en in data.Properties())
					state[en.Name] = en.Value.DeepClone();
			}
        }

        ///<summary>
        ///	The value of a status key, as its text.
        ///
        ///@param key
        ///	The key of the value required.
        ///</summary>
        public String text(String key)
		{
			lock (state)
            {
				// A key containing a dot is read as a JSON path into nested objects. Any other key
				// is read as a top-level property.
				var tk = key.Contains('.') ? state.SelectToken(key) : state[key];

				return tk == null || tk.Type == JTokenType.Null ? String.Empty : tk.ToString();
			}
		}

		///<summary>
		///	A True/False value of a status key.
		///
		///@param key
		///	The key of the value required.
		///</summary>
		public Boolean? boolean(String key)
		{
			lock (state)
			{
				var tk = state[key];

				if (tk == null)
					return null;

				if (tk.Type == JTokenType.Boolean)
					return (Boolean) tk;

				// SubZero reports most of its on/off state as 0/1

				return tk.Type == JTokenType.Integer ? num(tk) != 0 : (Boolean?) null;
			}
		}

		///<summary>
		///	A numeric value of a status key.
		///
		///@param key
		///	The key of the value required.
		///</summary>
		public Double? number(String key)
		{
			lock (state)
			{
				var tk = state[key];

				return tk != null ? num(tk) : (Double?) null;
			}
		}

		///<summary>
		///	The numeric value of a status key, if it has one.
		///
		///@param t
		///	The token carrying the value.
		///</summary>
		public static Double? num(JToken t)
		{
			var val = t as JValue;

			if (val == null || val.Value == null)
				return null;

			// Null tokens and non-value tokens such as objects and arrays give null.
			if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
				return Convert.ToDouble(val.Value, CultureInfo.InvariantCulture);

			if (t.Type == JTokenType.Boolean)
				return (Boolean) val.Value ? 1 : 0;

			// Strings are parsed with the invariant culture, so "3.5" reads as 3.5 whatever the
			// controller's locale. Unparsable text gives null.
			return Double.TryParse(val.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dbl) ? dbl : (Double?) null;
		}

		///<summary>
		///	True if the whole message from SubZero includes a key starting with this one that
		///reads on.
		///
		///@param key
		///	The key we're looking for.
		///</summary>
		private Boolean hasAlert(String key)
		{
			lock (state)
				return isOn(state, key);
		}

		static Boolean isOn(JObject obj, String prefix)
		{
			return obj.Properties().Any(en => en.Name.StartsWith(prefix) && (num(en.Value) ?? 0) != 0);
		}

		///<summary>
		///	True if SubZero reports a particular status key at all.
		///
		///@param key
		///	The key we're looking for.
		///</summary>
		private Boolean hasProperty(String key)
		{
			lock (state)
				return state[key] != null;
		}

		///<summary>
		///	True if SubZero reports any status key starting with a particular string.
		///
		///@param prefix
		///	The start of the keys we're looking for.
		///</summary>
		private Boolean hasPrefix(String prefix)
		{
			lock (state)
				return state.Properties().Any(en => en.Name.StartsWith(prefix));
		}

		///<summary>
		///	Figures out all the universal values.
		///</summary>
		public void derive()
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822977988));

			// Generic values

			var key = temperatureOf(category);

			// A missing or unreadable temperature keeps the last known value rather than clearing
			// it.
			temperature = (key.Length > 0 ? number(key) : null) ?? temperature;
			isDoorOpen = hasAlert(ai.ib(1822979215));

			foreach (var en in settings)
			{
				if (en.isNumber)
					en.value = number(en.id) ?? en.value;
				else
					en.isOn = boolean(en.id) ?? en.isOn;
			}

			foreach (var en in modes)
			{
				if (en.id == ai.ib(1822976037))
					en.value = cookModes.Where(cm => en.choices.Contains(cm[1]) && (boolean(cm[0]) ?? false)).Select(cm => cm[1]).LastOrDefault() ?? ai.ib(1822976054);
				else if (en.id == ai.ib(1822976096))
					en.value = (boolean(ai.ib(1822979243)) ?? true) ? (boolean(ai.ib(1822979228)) ?? false) ? ai.ib(1822977005) : ai.ib(1822976121) : ai.ib(1822976015);
			}

			if (isOven)
				deriveOven();
			else if (isDishwasher)
				deriveDishwasher();
			else
			{
				status = SOLNOTECApplianceStatus.idle;
				statusText = (boolean(ai.ib(1822979507)) ?? false) ? ai.ib(1822979490) : (boolean(ai.ib(1822977845)) ?? false) ? ai.ib(1822976724) : ai.ib(1822976121);
			}

			// The PIN overrides everything if it's missing or has been rejected

			if (isCloud)
			{
				if (!isAvailable)
				{
					status = SOLNOTECApplianceStatus.offline;
					statusText = String.Empty;
				}
			}
			else if (pin.Length == 0)
            {
				status = SOLNOTECApplianceStatus.unknown;
				statusText = ai.ib(1822977834);
			}
            else if (pinRefused)
            {
				status = SOLNOTECApplianceStatus.unknown;
				statusText = ai.ib(1822977821);
			}
			else if (!isAvailable)
			{
				status = SOLNOTECApplianceStatus.offline;
				statusText = String.Empty;
			}

			// Cloud devices are controlled through the cloud service, which doesn't need the local PIN.

			canControl = isCloud || isUnlocked;

		}

		///<summary>
		///	Derives an oven's cooking state from its status keys.
		///</summary>
		void deriveOven()
		{
			var cooking = boolean(ai.ib(1822977807)) ?? false;
			// A missing mode reads as 0, which cookMode maps to an empty name.
			var mode = (Int32) (number(ai.ib(1822977889)) ?? 0);

			status = cooking ? SOLNOTECApplianceStatus.running : SOLNOTECApplianceStatus.idle;
			cycle = cooking ? cookMode(mode) : String.Empty;

			statusText = !cooking ? ai.ib(1822976015) : (boolean(ai.ib(1822977877)) ?? false) ? ai.ib(1822976513) : ai.ib(1822977867);

			// The stage is shown only while cooking and only when the stage key is present.
			stage = !cooking || number(ai.ib(1822977209)) == null ? String.Empty : String.Format(ai.ib(1822977194), number(ai.ib(1822977209)));
			hasStage = true;
		}

		///<summary>
		///	Derives a dishwasher's cycle state from its status keys.
		///</summary>
		void deriveDishwasher()
		{
			// A missing state key reads as 0 and takes the default branch.
			switch ((Int32) (number(ai.ib(1822977183)) ?? 0))
			{
				// Codes 2 and 5 both count as running, and 3 as paused, so these three show a
				// cycle name and time remaining.
				case 2: status = SOLNOTECApplianceStatus.running; statusText = ai.ib(1822977265); break;
				case 3: status = SOLNOTECApplianceStatus.paused; statusText = ai.ib(1822977279); break;
				case 5: status = SOLNOTECApplianceStatus.running; statusText = ai.ib(1822977258); break;
				case 6: status = SOLNOTECApplianceStatus.finished; statusText = ai.ib(1822977241); break;
				case 4: status = SOLNOTECApplianceStatus.idle; statusText = ai.ib(1822977222); break;
				case 1: status = SOLNOTECApplianceStatus.idle; statusText = ai.ib(1822977079); break;
				default: status = SOLNOTECApplianceStatus.idle; statusText = ai.ib(1822977059); break;
			}

			// Paused counts as running here, so the cycle and time remaining stay visible while
			// paused.
			var running = status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused;

			cycle = !running ? String.Empty : washCycle((Int32) (number(ai.ib(1822977068)) ?? 0));

			// The completion key holds an absolute time the current cycle will be done at

			var done = text(ai.ib(1822977055));

			// The completion time is read as UTC and compared with UtcNow, then clamped at zero.
			// For example, 90 seconds from now gives 90, and a time already past gives 0. An
			// unparsable time, or a dishwasher not running or paused, gives 0.
			secondsRemaining = running && DateTime.TryParse(done, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time) ? Math.Max(0, (Int64) (time - DateTime.UtcNow).TotalSeconds) : 0;
		}

		///<summary>
		///	The name of a cook mode.
		///
		///@param mode
		///	The cook mode number.
		///</summary>
		public static String cookMode(Int32 mode)
		{
			switch (mode)
			{
				case 1: return ai.ib(1822977145);
				case 2: return ai.ib(1822977122);
				case 3: return ai.ib(1822977134);
				case 4: return ai.ib(1822977114);
				case 5: return ai.ib(1822977101);
				case 6: return ai.ib(1822977443);
				case 7: return ai.ib(1822977432);
				case 8: return ai.ib(1822977521);
				case 9: return ai.ib(1822977504);
				case 10: return ai.ib(1822977516);
				case 11: return ai.ib(1822977500);
				case 12: return ai.ib(1822977487);
				case 13: return ai.ib(1822977336);
				default: return String.Empty;
			}
		}

		///<summary>
		///	The name of a dishwasher wash cycle.
		///
		///@param cycle
		///	The wash cycle number.
		///</summary>
		public static String washCycle(Int32 cycle)
		{
			switch (cycle)
			{
				case 1: return ai.ib(1822977314);
				case 2: return ai.ib(1822976054);
				case 3: return ai.ib(1822977327);
				case 4: return ai.ib(1822977307);
				case 5: return ai.ib(1822977287);
				case 6: return ai.ib(1822977403);
				case 7: return ai.ib(1822977390);
				case 8: return ai.ib(1822977370);
				case 9: return ai.ib(1822974642);
				case 10: return ai.ib(1822974633);
				case 11: return ai.ib(1822974614);
				case 12: return ai.ib(1822974597);
				default: return String.Empty;
			}
		}

		///<summary>
		///	Identifies changes in the message that read as alerts.
		///
		///@param old
		///	The state before the update arrived.
		///</summary>
		void check(JObject old)
		{
			var has = new Func<String, Boolean>(k => (num(old[k]) ?? 0) != 0);

			// Door keys are matched by prefix, so any key starting with the door prefix counts.
			// Comparing against the old state fires the door alert only on the transition from no
			// such key reading on to at least one.
			var wasOpen = isOn(old, ai.ib(1822979215));

			if (isRefrigeration && hasAlert(ai.ib(1822979215)) && !wasOpen)
				callAlert(ai.ib(1822976740));

			// has() looks at the state before the merge, so this alert fires only when the key was
			// absent or off before and now reads true. A key that stays true across updates raises
			// no repeat alert.
			if ((boolean(ai.ib(1822977845)) ?? false) && !has(ai.ib(1822977845)))
				callAlert(ai.ib(1822976724));

			if (number(ai.ib(1822974711)) == 0)
			{
				var u = num(old[ai.ib(1822974711)]);

				// Alert only on a change to zero from a value that was present and non-zero. A key
				// that was absent before gives a null u, which also passes u != 0, so the old[...]
				// != null test is what excludes it. For example, 2 then 0 alerts, but missing then
				// 0 does not.
				if (u != 0 && old[ai.ib(1822974711)] != null)
					callAlert(ai.ib(1822976717));
			}

			if (number(ai.ib(1822974678)) == 0)
			{
				var u = num(old[ai.ib(1822974678)]);

				if (u != 0 && old[ai.ib(1822974678)] != null)
					callAlert(ai.ib(1822976550));
			}

			if ((boolean(ai.ib(1822977877)) ?? false) && !has(ai.ib(1822977877)))
            {
				if (boolean(ai.ib(1822977807)) ?? false)
					callAlert(ai.ib(1822976513));
			}

			if ((boolean(ai.ib(1822974519)) ?? false) && !has(ai.ib(1822974519)))
				callAlert(ai.ib(1822976625));

			if ((boolean(ai.ib(1822974485)) ?? false) && !has(ai.ib(1822974485)))
				callAlert(ai.ib(1822976619));

			if ((boolean(ai.ib(1822974576)) ?? false) && !has(ai.ib(1822974576)))
				callAlert(ai.ib(1822976582));

			if ((boolean(ai.ib(1822974572)) ?? false) && !has(ai.ib(1822974572)))
				callAlert(ai.ib(1822976931));

			if ((boolean(ai.ib(1822974528)) ?? false) && !has(ai.ib(1822974528)))
				callAlert(ai.ib(1822976919));
		}

		///<summary>
		///	Sends an alert to the UI.
		///
		///@param message
		///	The text of the alert.
		///</summary>
		private void callAlert(String message)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822974901) + message);

			lastAlert = message;
			lastAlertTime = DateTime.Now;

			onAlert?.Invoke(this, message);
		}
		#endregion

		#region Settings

		///<summary>
		///	Switches a setting on or off.
		///
		///@param id
		///	The setting id.
		///
		///@param on
		///	The new state.
		///</summary>
		public override void setSetting(String id, Boolean on)
		{
			onConsole?.Invoke(String.Format(ai.ib(1822974882), Name, id, on));

			if (String.IsNullOrEmpty(id))
				return;

			set(id, on);
		}

		///<summary>
		///	Changes a mode's value - a name from its choices.
		///
		///@param id
		///	The mode id.
		///
		///@param choice
		///	The new value.
		///</summary>
		public override void setMode(String id, String choice)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822980672) + id + ai.ib(1822981043) + choice);

			var mode = modes.FirstOrDefault(en => en.id == id);

			// Unknown modes, and choices not offered for that mode, are ignored. A null choice is
			// treated as empty and rejected.
			if (mode == null || !mode.choices.Contains(choice ?? String.Empty))
				return;

			var add = new JObject();

			if (id == ai.ib(1822976037))
			{
				foreach (var en in cookModes.Where(cm => mode.choices.Contains(cm[1])))
				{
					var on = en[1] == choice;

					// Keys that already read off are left out, so only the selected key and any
					// currently on are sent.
					if (!on && !(boolean(en[0]) ?? false))
						continue;					// Already off

					add[en[0]] = on;
				}
			}
			else if (id == ai.ib(1822976096))
			{
				// Every choice except the first sets this key on. The second key is sent only if
				// this unit offers that choice.
				add[ai.ib(1822979243)] = choice != ai.ib(1822976015);
				if (mode.choices.Contains(ai.ib(1822977005)))
					add[ai.ib(1822979228)] = choice == ai.ib(1822977005);
			}

			// Nothing is sent if no keys changed.
			if (add.Count > 0)
				setValues(add);
		}

		///<summary>
		///	Changes a numeric setting's value.
		///
		///@param id
		///	The setting id.
		///
		///@param value
		///	The new value.
		///</summary>
		public override void setSettingValue(String id, Double value)
		{
			onConsole?.Invoke(String.Format(ai.ib(1822974963), Name, id, value));

			if (String.IsNullOrEmpty(id))
				return;

			set(id, (Int64) Math.Round(value));
		}

		///<summary>
		///	Sets a single status key.
		///
		///@param key
		///	The key to set.
		///
		///@param value
		///	The new value.
		///</summary>
		public Boolean set(String key, JToken value)
		{
			onConsole?.Invoke(String.Format(ai.ib(1822974919), Name, key, value));

			return setValues(new JObject { [key] = value });
		}

		///<summary>
		///	Changes some of the appliance's current values, through the cloud service for a cloud
		///device, or over the unlocked local connection otherwise.
		///
		///@param values
		///	The keys to set, and the values to set them to.
		///</summary>
		public Boolean setValues(JObject values)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822974767) + values.ToString(Formatting.None));

			var which = String.Join(ai.ib(1822974720), values.Properties().Select(en => en.Name));

			if (isCloud)
			{
				// Cloud devices skip the PIN check entirely, because the command goes through the
				// owning cloud connection.
				var res = cloud.command(cloudId, ai.ib(1822974731), values);
				
				// A null result from the cloud command counts as a failure.
				if (res == null)
					onError?.Invoke(Name + ai.ib(1822974837) + which);

				return res != null;
			}


			// Locally, writes need the unlocked connection. Otherwise the write is reported as an
			// error and nothing is sent.
			if (!isUnlocked)
			{
				onError?.Invoke(Name + ai.ib(1822974811) + which + ai.ib(1822974115));
				
				return false;
			}

			return send(new JObject
			{
				[ai.ib(1822981125)] = ai.ib(1822974731),
				[ai.ib(1822978429)] = values
			});
		}

		///<summary>
		///	Sends the setpoints and the on/off values, each a JSON object, as one set. Nothing is
		///sent when both are empty.
		///</summary>
		public Boolean setValues(String temperatures, String commands)
		{
			var values = new JObject();

			foreach (var json in new[] { temperatures, commands }.Where(en => !String.IsNullOrWhiteSpace(en)))
				values.Merge(JObject.Parse(json));

			return values.Count > 0 && setValues(values);
		}

		///<summary>
		///	Asks the appliance to display its PIN.
		///
		///@param console
		///	An optional logging callback to use instead, overriding the module's.
		///
		///@param exception
		///	An optional exception callback to use instead, overriding the module's.
		///</summary>
		public Boolean showPin(Action<String> console = null, Action<String, Exception> exception = null)
		{
			onConsole?.Invoke(ai.ib(1822976416) + Name + ai.ib(1822974103));

			if (isCloud)
            {
				// Cloud devices route the same request through the cloud service instead.
				var res = cloud.command(cloudId, ai.ib(1822974087), new JObject
				{
					[ai.ib(1822974201)] = 30
				});
				
				if (res == null)
					onError?.Invoke(Name + ai.ib(1822974182));
				
				return res != null;
			}

			// This opens its own one-off connection to address:port rather than using the current
			// link, so it works before a PIN is known.
			var reply = SOLNOTECSubZero.ask(String.Format(ai.ib(1822982075), Address, Port), new JObject
			{
				[ai.ib(1822981125)] = ai.ib(1822974087),
				[ai.ib(1822978429)] = new JObject
                {
					[ai.ib(1822974201)] = 30
				}
			}, console ?? onConsole, exception ?? onException, 8, useTls);

			// It succeeds only when a reply arrives and its status is zero. A missing status gives
			// null, which fails.
			var ok = reply != null && num(reply[ai.ib(1822981224)]) == 0;

			if (!ok)
				onError?.Invoke(Name + ai.ib(1822974182));

			return ok;
		}
		#endregion

		#region Debug Support

		///<summary>
		///	String representation of something
		///</summary>
		public override String ToString()
		{
			return String.Format(
				ai.ib(1822973975),
				Name, Manufacturer, applianceType, Model, SerialNumber,
				Address, applianceTypeCode,
				isAvailable ? ai.ib(1822974389) : ai.ib(1822974023),
				isUnlocked ? ai.ib(1822974383) : ai.ib(1822974368),
				status, statusText,
				temperature, isDoorOpen ? ai.ib(1822974347) : ai.ib(1822974364),
				String.Join(ai.ib(1822981043), settings));
		}
		#endregion
	}
}
