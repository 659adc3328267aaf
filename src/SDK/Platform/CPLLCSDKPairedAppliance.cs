/*
 * Turns a SubZeroAppliance into a paired host entity. The constructor sets debugging, picks the UX
 * category from the appliance type, routes companion-page applies to onApplied, lets onSetup
 * attach handlers, and then copies the appliance's state into Properties. updateDevice only
 * rewrites Properties; the host hears of it when onUpdate is called, which the platform's onUpdate
 * does through Update. alert stores the text and passes it to the host.
 */
using System;
using System.Globalization;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Platform
{
    ///<summary>
    /// An appliance paired with the host: shows its state and alerts, and hands on its applied
    /// companion page.
    ///</summary>
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        public Action<CPLLCSDKPairedAppliance> onApplied;

        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SubZeroAppliance appliance, bool testing, Action<CPLLCSDKPairedAppliance> onSetup)
            : base(owner, appliance.ID)
        {
            onDebuggingStateChange(testing);
            UxCategory = categoryOf(appliance.applianceType);
            // Every companion apply is passed on as this entity, so onApplied must be set (for
            // example in onSetup) for it to be seen.
            onCompanionApply = extension => onApplied?.Invoke(this);
            // onSetup runs before the first updateDevice, so at that point Properties is still
            // empty.
            onSetup?.Invoke(this);
            updateDevice(appliance);
        }
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing)
            : this(owner, (SubZeroAppliance)device, testing, null) { }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            var a = (SOLNOTECApplianceDevice)device;
            lock (Properties)
            {
                Properties["name"]        = a.Name;
                Properties["available"]   = a.isAvailable;
                Properties["status"]      = a.status.ToString();
                Properties["statusText"]  = a.statusText;
                // Invariant culture gives "4.5" instead of "4,5"; a null temperature gives "".
                Properties["temperature"] = a.temperature?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                Properties["doorOpen"]    = a.isDoorOpen;
                Properties["cycle"]       = a.cycle;
            }
        }
        public void alert(string text)
        {
            lock (Properties) { Properties["alert"] = text; }
            // The host's alert callback gets the same id the properties belong to.
            args.onAlert?.Invoke(Id, text);
        }
        private static DeviceUxCategory categoryOf(string type)
        {
            if (type == SubZeroAppliance.typeOf(2)) return DeviceUxCategory.Freezer;
            if (type == SubZeroAppliance.typeOf(5)) return DeviceUxCategory.WineCooler;
            if (type == SubZeroAppliance.typeOf(3)) return DeviceUxCategory.Oven;
            if (type == SubZeroAppliance.typeOf(6)) return DeviceUxCategory.Dishwasher;
            // Any type that none of the typeOf values match, including an empty one, is shown as a
            // refrigerator.
            return DeviceUxCategory.Refrigerator;
        }
    }
}
