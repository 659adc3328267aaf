/*
 * Base for a platform driver. It keeps the host's args and resources, a debug switch, and a map
 * from device id to paired extension. A subclass must call fillPlatformInputs before any apply,
 * because ApplyConfigurationItems and the error helpers use PlatformInputs. establishPairedDevice
 * records an extension and tells the host; onUpdate sends device changes to that extension and
 * then calls its Update. Debug changes and Dispose reach every paired extension through a
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    ///<summary>
    /// A platform driver: its configuration inputs, the errors it hands the host, and the devices
    /// it has paired with the host.
    ///</summary>
    public class CPLLCSDKPlatform : IDisposable
    {
        #region ++++++++++ Constants ++++++++++
        public const string PlatformStep = "platform";
        public const string OtherStep    = "other";
        public const string HiddenApi    = "apiKeys";
        public const string HiddenToken  = "savedToken";
        #endregion
        #region ++++++++++ Variables ++++++++++
        public Action<string> onConsole;
        public DriverControllerCreationArgs Args { get; }
        public DriverImplementationResources Resources { get; }
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }
        public CPLLCIO PlatformInputs { get; private set; }

        /// <summary>
        /// Keyed by device.ID and guarded by its own lock.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
        private bool testing;
        #endregion
        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice targetDevice, string supportsCategory, string deviceDescription)
        {
            Args      = args;
            Resources = resources;
            testing   = args.Debug;
            // When not debugging, onConsole stays null, so calls made through ?.Invoke log
            // nothing.
            if (testing) onConsole = toConsole;
            onConsole?.Invoke($"{supportsCategory} platform ({deviceDescription}) for {targetDevice.URL}");
        }
        #region ++++++++++ Debugging ++++++++++
        // The host's debugging switch.
        public bool isTesting
        {
            get { return testing; }
            // Setting the value always re-runs handleDebug, even when it does not change.
            set { testing = value; handleDebug(); }
        }
        public void toConsole(string message)                   { Args.Log?.Invoke(message); }
        public virtual void onException(string area, Exception ex) { Args.Log?.Invoke($"{area}: {ex.Message}"); }
        public void onError(string message)                     { Args.Log?.Invoke("Error: " + message); }
        protected virtual void handleDebug()
        {
            onConsole = testing ? toConsole : (Action<string>)null;
            // Each extension is cast to IPlatformExtension here; the cast throws for any extension
            // that does not implement it.
            foreach (IPlatformExtension extension in pairedNow()) extension.onDebuggingStateChange(testing);
        }
        public virtual void Dispose()
        {
            // Only notifies the extensions; the paired map is left as it is.
            foreach (IPlatformExtension extension in pairedNow()) extension.onPlatformDisconnect();
        }
        #endregion
        #region ++++++++++ Configuration ++++++++++
        protected void fillPlatformInputs(CPLLCIO inputs)      { PlatformInputs = inputs; }
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // PlatformInputs is null until fillPlatformInputs has been called.
            return PlatformInputs.apply(stepId, values);
        }
        /// <summary>
        /// Returns the errors as they stand, for example after invalidUsernamePassword.
        /// </summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() { return PlatformInputs.errors(); }
        /// <summary>
        /// The message goes on the keys given to errorsOn, and errors then reports it under
        /// errorStep.
        /// </summary>
        protected void invalidUsernamePassword()                { PlatformInputs.signInErrors("Invalid username or password"); }
        protected void invalidOption(string key, string message) { PlatformInputs.setError(key, message); }
        protected void onEnd()                                  { Args.onEnd?.Invoke(); }
        #endregion
        #region ++++++++++ Paired Devices ++++++++++
        protected bool filterPairedDevice(SOLNOTECBaseDevice device) { lock (paired) { return paired.ContainsKey(device.ID); } }
        protected void establishPairedDevice(CPLLCSDKPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            // += adds the handlers again each time, so pairing the same extension twice logs
            // twice; the same id replaces the earlier extension.
            extension.onExtensionConsole   += toConsole;
            extension.onExtensionException += onException;
            lock (paired) { paired[device.ID] = extension; }
            // The host is told only after the map is updated, so an onUpdate for this device
            // already finds it.
            Args.onPaired?.Invoke(device.ID, device.Name, category, extension.ConfigurationController);
        }
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension extension;
            lock (paired) { paired.TryGetValue(device.ID, out extension); }
            // Updates for devices that were never paired are ignored.
            if (extension == null) return;
            extension.updateDevice(device);
            extension.Update();
        }
        /// <summary>
        /// The snapshot lets callbacks run outside the lock.
        /// </summary>
        private List<CPLLCSDKPlatformExtension> pairedNow()    { lock (paired) { return paired.Values.ToList(); } }
        #endregion
    }
}
