/*
 * Base for entities the host shows. The constructor builds the CPLLCIO page and a delegate
 * configuration controller whose applies reach ApplyConfigurationItems, which by default passes
 * the values to EISC.apply. Properties holds what the host sees; onUpdate sends a snapshot of it,
 * together with isEnabled, to the host's onChanged. The licence calls set isEnabled and then
 * report the change.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionSettings
    {
        public bool isExtension = true, isTesting;
    }

    ///<summary>
    /// An entity the host shows: its properties, its companion page (EISC) and its licence state.
    ///</summary>
    public abstract class CPLLCSDKExtensionBase : ICPLLCOwner
    {
        #region ++++++++++ Variables ++++++++++
        public Action<string> onConsole;
        public bool isLicensed, isEnabled, isTesting;
        public string Id { get; }
        public CPLLCSDKExtensionSettings Settings { get; } = new CPLLCSDKExtensionSettings();
        public CPLLCIO EISC { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
        // What the host shows of this entity.
        public readonly Dictionary<string, DriverEntityValue> Properties = new Dictionary<string, DriverEntityValue>();
        protected readonly DriverControllerCreationArgs args;
        #endregion
        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string id)
        {
            this.args = args;
            Id = id;
            // The lambda calls the virtual method, so an override also receives the page's
            // exceptions.
            EISC = new CPLLCIO(args, resources) { onException = (area, ex) => onException(area, ex) };
            ConfigurationController = new DelegateDataDrivenConfigurationController(EISC.Args, ApplyConfigurationItems, null, null);
            // EISC.storeSaved needs this controller to write saved values back.
            EISC.ConfigurationController = ConfigurationController;
        }
        #region ++++++++++ Host ++++++++++
        /// <summary>
        /// Only the message reaches the host log, not the stack trace.
        /// </summary>
        public virtual void onException(string area, Exception ex) { args.Log?.Invoke($"{area}: {ex.Message}"); }
        // Tells the host this entity changed.
        public void onUpdate()
        {
            Dictionary<string, DriverEntityValue> shown;
            // The copy is taken under the lock so the callback gets a stable snapshot while
            // updateDevice may go on writing.
            lock (Properties) { shown = new Dictionary<string, DriverEntityValue>(Properties); }
            args.onChanged?.Invoke(Id, isEnabled, shown);
        }
        // Nothing polls in this base; an entity that polls stops here.
        public virtual void stopPolling() { }
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return EISC.apply(stepId, values);
        }
        #endregion
        #region ++++++++++ Licensing ++++++++++
        public void onLicenseExpired()  { isEnabled = false; onUpdate(); }
        public void onIsLicensed()      { isEnabled = true; onUpdate(); }
        #endregion
    }
}
