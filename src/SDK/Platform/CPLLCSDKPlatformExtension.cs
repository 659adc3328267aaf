/*
 * Provides a platform-side extension that is built from its owner's args and resources and reports
 * through its own console and exception events. Construction marks it licensed and enabled and
 * clears the extension flag in Settings. When a configuration page is applied, the base stores the
 * values first. The extension then records that an apply happened and notifies a single callback.
 * Debugging, disconnect and licence changes are passed to base-class state and hooks.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension
    {
        public event sendString onExtensionConsole;
        public event sendException onExtensionException;
        private CPLLCSDKPlatform _Owner;
        internal CPLLCSDKPlatform Owner
        {
            get { return _Owner; }
            set { _Owner = value; }
        }
        private DeviceUxCategory _UxCategory;
        public DeviceUxCategory UxCategory
        {
            get { return _UxCategory; }
            set { _UxCategory = value; }
        }
        private bool _CompanionApplied;
        public bool hasApplied { get { return _CompanionApplied; } }
        internal void companionApplied(bool value) { _CompanionApplied = value; }
        /// <summary>
        /// Called with this instance after every configuration apply. A null value means nobody is
        /// listening.
        /// </summary>
        internal System.Action<CPLLCSDKPlatformExtension> onCompanionApply;
        /// <summary>
        /// owner is read by the base constructor call before the try block runs, so a null owner
        /// throws to the caller rather than reaching onException.
        /// </summary>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
            : base(owner.Args, owner.Resources, id)
        { 
            try
            {
                Owner = owner;
                // Redirects the base class's console delegate, so every message leaves through
                // onExtensionConsole.
                onConsole = extensionConsole;
                Settings.isExtension = false;
                isLicensed = true;
                        isEnabled   = true;
            }
            catch (Exception ex)
            { onException("Platform => Constructor", ex); }
        }

        public override void onException(string area, Exception ex) { onExtensionException?.Invoke(area, ex); }
        public virtual void Update() { onUpdate(); }
        public virtual void Link() { }
        public virtual void Trigger(string user) { }
        public virtual void updateDevice(SOLNOTECBaseDevice device) { }
        /// <summary>
        /// Sets both the instance flag and the Settings flag, so code reading either one sees the
        /// same debugging state.
        /// </summary>
        public virtual void onDebuggingStateChange(bool state)
        {
            isTesting          = state;
            Settings.isTesting = state;
        }
        public virtual void onPlatformDisconnect()          { stopPolling(); }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // The values are stored first, so listeners told of the apply read the page as applied.
            var errors = base.ApplyConfigurationItems(action, stepId, values);
            companionApplied(true);
            onCompanionApply?.Invoke(this);
            return errors;
        }
        /// <summary>
        /// Logs and stores the new state first, so the expired and licensed hooks see isLicensed
        /// already updated.
        /// </summary>
        public void onLicenseStateChanged(bool state)
        {
            onConsole?.Invoke($"Are we licensed? {state}");
            isLicensed = state;

            if (!isLicensed) { onLicenseExpired(); }
            else             { onIsLicensed(); }

        }
        private void extensionConsole(string message)    { onExtensionConsole?.Invoke(message); }
    }
}
