/*
 * Runs a cloud-backed driver platform that collects an email, a password and API keys on a
 * configuration page. It signs in to the cloud client, then links appliances on a thread-pool
 * thread. Applying the platform page authenticates on an add, or on a platform-step edit, when the
 * page has no errors and this is the first start or a credential changed. A successful start
 * queues Running. Cloud callbacks wired in SettingUL create paired appliances, forward updates and
 * route alerts. The sign-in token is saved together with its email, so it is reused only for that
 * same email.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.SubZero.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Serializes cloud.Link, so two queued Running calls from successive applies never link at
        /// the same time.
        /// </summary>
        private readonly object hubLock = new object();

        /// <summary>
        /// isStarted is set after the first successful authenticate, so later applies
        /// re-authenticate only when a credential changed. loginError is set by the cloud's
        /// invalid-login callback during signIn and read right after it.
        /// </summary>
        private bool isStarted, loginError;

        private readonly Devices.SOLNOTECSubZero cloud = new Devices.SOLNOTECSubZero();
        /// <summary>
        /// Keyed by appliance ID and locked on every access. A second appliance with the same ID
        /// replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedAppliance> pairedAppliances = new Dictionary<string, CPLLCSDKPairedAppliance>();
        /// <summary>
        /// Static, so every Platform instance shares this one target device object.
        /// </summary>
        private static SOLNOTECBaseDevice baseDevice       = new SOLNOTECBaseDevice()
            {
                Name = "https://platform.subzero-wolf.com",
                URL  = "https://platform.subzero-wolf.com"
            };

        /// <summary>
        /// Failures while building the page or wiring the cloud callbacks are reported through
        /// onException, not thrown.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args: args, resources: resources, targetDevice: baseDevice,
                                                                                        supportsCategory: SOLNOTECType.SubZero, deviceDescription: SOLNOTECType.SubZero_Description)
        {
            try
            {
                SettingUp();
                SettingUL();
            }
            catch (Exception ex) { onException("Platform => Constructor", ex); }
        }
        public override void Dispose()
        {
            onConsole?.Invoke("SubZeroPlatform =>  Dispose");
            // Disposes the cloud client before the base class tears down the platform.
            cloud.Dispose();

            base.Dispose();
        }
        #region ++++++++++ Debugging ++++++++++
        protected override void handleDebug()
        {
            onConsole?.Invoke("SubZero Platform => Handle debug output");
            base.handleDebug();
            // Passes the console delegate again after the base has handled debugging, so the cloud
            // client receives whichever delegate is current.
            cloud.setConsole(onConsole);
        }
        #endregion
        #region ++++++++++ Defaults ++++++++++
        private void SettingUp()
        {
            onConsole?.Invoke("Platform => SettingUp");
            fillPlatformInputs(new CPLLCIO(Args, Resources));
            // Console output from the inputs is hooked only when testing; exceptions are always
            // hooked.
            if (isTesting) PlatformInputs.onConsole = toConsole;
            PlatformInputs.onException = onException;

            PlatformInputs.addStep(PlatformStep);
            PlatformInputs.addLabel(baseDevice.URL);
            PlatformInputs.addString("email", "Email: ", "Email Address", string.Empty, false, false);
            PlatformInputs.addString("password", "Password: ", "Password", string.Empty, false, false);
            PlatformInputs.addString(HiddenApi, "API: ", "API Key", string.Empty, false, false);
            // Holds the trimmed email, a newline and then the token. It starts empty, so getToken
            // returns empty until a token is saved.
            PlatformInputs.addSaved(HiddenToken, string.Empty);

            PlatformInputs.errorsOn(OtherStep, "email", "password");
            CPLLCIO.fillIn(PlatformInputs.Args.Definition.Items);

            // Wraps this class's ApplyConfigurationItems as the controller and hands it to the
            // inputs, so storeSaved can persist through it.
            ConfigurationController = new DelegateDataDrivenConfigurationController(PlatformInputs.Args,
                                                new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems), null, null);

            PlatformInputs.ConfigurationController = ConfigurationController;
        }
        private void SettingUL()
        {
            onConsole?.Invoke("Platform => Setting up Ui3 Licensing");

            cloud.onException = onException;
            cloud.onError     = onError;
            cloud.onAdd       = addSubZero;
            cloud.onUpdate    = updateDevice;
            cloud.onAlert     = onAlert;
            cloud.onToken     = saveToken;
            cloud.onInvalidLogin = setLoginError;
            cloud.setConsole(onConsole);
        }
        private void saveToken(string value)
        {
            onConsole?.Invoke("Platform => SaveToken");
            // Prefixing the email lets getToken reject a token that was saved under a different
            // account.
            try { PlatformInputs.storeSaved<string>(HiddenToken, PlatformInputs.getString("email").Trim() + "\n" + value, ConfigurationController); }
            catch (Exception ex) { onException("Platform => SaveToken", ex); }
        }
        private string getToken(string email)
        {
            onConsole?.Invoke("Platform => Get Token");
            string saved = PlatformInputs.getSaved(HiddenToken, string.Empty) ?? string.Empty;

            int split = saved.IndexOf('\n');
            // split is -1 when there is no newline and 0 when the saved email is empty; both cases
            // return no token.
            if(split <= 0) return string.Empty;

            // The comparison ignores case. "User@X" matches a saved "user@x", which returns the
            // text after the first newline.
            return (saved.Substring(0, split).Equals(email, StringComparison.OrdinalIgnoreCase)) ? saved.Substring(split + 1) : string.Empty;
        }
        #endregion
        #region ++++++++++ Connectify Methods ++++++++++
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{SOLNOTECType.SubZero} => Apply Config; action: {action}; step: {stepId}");

            try
            {
                // Edits on the other step only carry per-device values: they are stored and their
                // errors returned, and they never trigger sign-in.
                if(stepId == OtherStep) return base.ApplyConfigurationItems(action, stepId, values);

                // Errors from this store are dropped; the result comes from
                // handleApplyConfigurationItemsReturn.
                base.ApplyConfigurationItems(action, stepId, values);
                // Example: an Edit on PlatformStep with no errors, after a start, where only the
                // password changed, makes changeOptions true and authenticates. An Add with any
                // error skips sign-in.
                if( (action == DataDrivenConfigurationController.ApplyConfigurationAction.Add ||
                    (action == DataDrivenConfigurationController.ApplyConfigurationAction.Edit && stepId == PlatformStep)) &&
                    (PlatformInputs.errorCount == 0 && (!isStarted || changeOptions())) )
                {
                    if(authenticate())
                    {
                        // Set before queueing, so an apply that arrives while Running is still
                        // linking needs a credential change to start again.
                        isStarted = true;
                        ThreadPool.QueueUserWorkItem(start);
                    }
                }
            }
            catch (Exception ex) { onException("SubZero Platform => ApplyConfigurationItems", ex); }
            return handleApplyConfigurationItemsReturn();
        }
        /// <summary>
        /// True when any of the API, email or password inputs is flagged Changed. A key missing
        /// from inputs counts as unchanged.
        /// </summary>
        private bool changeOptions()
        {
            onConsole?.Invoke("Platform => ChangeOptions");
            string[] keys = { HiddenApi, "email", "password" };
            return keys.Any(isOptionChange);
        }
        private bool authenticate()
        {
            onConsole?.Invoke("Platform => Authenticate");

            string email = PlatformInputs.getString("email").Trim();
            // An empty email skips signIn and reports success, so Running is queued without
            // credentials.
            if(email.Length == 0) return true;

            // Reset before signIn, so only an invalid-login callback during this call marks the
            // failure as bad credentials.
            loginError = false;

            if(cloud.signIn(email, PlatformInputs.getString("password"), getToken(email)))
                return true;

            // A rejected login flags the username and password; any other failure puts a gateway
            // error on the email field.
            if (loginError)                 invalidUsernamePassword();
            else                            invalidOption("email", "Unable to authenticate to api gateway");

            return false;
        }

        private void start(object obj) { Running(); }
        private void Running()
        {
            onConsole?.Invoke("Platform => Running");
            try
            {
                // Keys are split on commas, semicolons or spaces, with empty entries dropped: "a,
                // b;;c" gives a, b and c.
                string[] keys = PlatformInputs.getString(HiddenApi).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string email = PlatformInputs.getString("email").Trim();
                lock (hubLock) { cloud.Link(keys, email, PlatformInputs.getString("password"), getToken(email)); }
                // onEnd runs only after Link returns; if Link throws, onEnd is skipped and the
                // exception goes to onException.
                onEnd();
            }
            catch (Exception ex) { onException("Platform => Running", ex); }
        }
        private void addSubZero(SOLNOTECBaseDevice d)
        {
            onConsole?.Invoke($"Platform => Add appliance id : {d.ID} Name : {d.Name}");
            try
            {
                var appliance = d as Devices.SubZeroAppliance;
                // Devices that are not appliances, and those filterPairedDevice rejects, are not
                // paired.
                if(appliance == null || filterPairedDevice(d)) return;

                // onWolfSetup is handed to the paired appliance, so it adds the setup inputs that
                // companionApplied later reads.
                var paired = new CPLLCSDKPairedAppliance(this, appliance, isTesting, onWolfSetup);
                paired.onApplied = (applied) => companionApplied(applied, appliance);

                lock (pairedAppliances) { pairedAppliances[appliance.ID] = paired; }

                establishPairedDevice(paired, d, paired.UxCategory);

                // Appliances that arrive after the start call onEnd again, so each late addition
                // is finalized too.
                if(isStarted) onEnd();
            }
            catch (Exception ex) { onException("Platform => AddSubZero", ex); }
        }
        private void onWolfSetup(CPLLCSDKPairedAppliance paired)
        {
            onConsole?.Invoke("Platform => On Wolf Setup");
            // The setup page carries a JSON text "tgsetup" and a boolean "act"; companionApplied
            // reads both.
            paired.EISC.addString("tgsetup", "Select Values", "Select Values", string.Empty, false, false);
            paired.EISC.addBoolean("act", "Unknown Action", "Unknown Action", false, false, false);
        }
        private void companionApplied(CPLLCSDKPairedAppliance paired, Devices.SubZeroAppliance appliance)
        {
            onConsole?.Invoke($"Platform => Companion App Applied device address : {appliance.Address}");
            // The values are read on the calling thread; JSON conversion and setValues run on the
            // thread pool.
            bool enable = paired.EISC.getBool("act");
            string json = paired.EISC.getString("tgsetup");
            ThreadPool.QueueUserWorkItem((o) =>
            {
                string temps = temperaturesTo(json, enable);
                string cmds  = commandsTo(json, enable);
                appliance.setValues(temps, cmds);
            });
        }
        // The page's numeric values are setpoints, its true/false values commands; each set goes
        // out as a JSON object, or empty when the page's act is off or it has none.
        private string temperaturesTo(string json, bool enable) { return valuesTo(json, enable, JTokenType.Integer, JTokenType.Float); }
        private string commandsTo(string json, bool enable)     { return valuesTo(json, enable, JTokenType.Boolean); }
        /// <summary>
        /// Only top-level properties of a JSON object are kept. {"a":38,"b":true,"c":"x"} gives
        /// {"a":38} as setpoints and {"b":true} as commands. Text that is not a JSON object fails
        /// to parse and yields empty.
        /// </summary>
        private string valuesTo(string json, bool enable, params JTokenType[] types)
        {
            if (!enable || string.IsNullOrWhiteSpace(json)) return string.Empty;
            try
            {
                var values = new JObject(JObject.Parse(json).Properties().Where(p => types.Contains(p.Value.Type)));
                return values.Count == 0 ? string.Empty : values.ToString(Formatting.None);
            }
            catch (JsonException ex) { onException("Platform => Companion values", ex); return string.Empty; }
        }
        private void updateDevice(SOLNOTECBaseDevice d)
        {
            onConsole?.Invoke($"Platform => Calling Update id: {d.ID}");
            try { onUpdate(d); }
            catch(Exception ex) { onException("Platform => Update", ex); }
        }
        private void onAlert(SOLNOTECBaseDevice d, string a)
        {
            onConsole?.Invoke($"Platform => Calling OnAlert id: {d.ID}; Alert: {a}");
            try
            {
                CPLLCSDKPairedAppliance paired = null;
                // Alerts for an ID that was never paired are ignored.
                lock (pairedAppliances) { pairedAppliances.TryGetValue(d.ID, out paired); }

                if(paired != null) paired.alert(a);
            }
            catch(Exception ex) { onException("Platform => OnAlert", ex); }
        }
        private void setLoginError()                    { onConsole?.Invoke("Platform => Set Login Error"); loginError = true; }
        #endregion
        #region ++++++++++ Latches ++++++++++
        /// <summary>
        /// A key that is not among the inputs counts as unchanged.
        /// </summary>
        private bool isOptionChange(string option)      { return PlatformInputs.inputs.ContainsKey(option) && PlatformInputs.inputs[option].Changed; }
        #endregion
    }
}
