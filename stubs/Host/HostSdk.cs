// Stand-in for the controller host's driver SDK: only the members the driver calls, plus the
// host's side of them (the creation args carry what the host hears; the host applies values
// through a configuration controller and keeps saved values for the next start).
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // A value the host hands a driver or shows: text, or true/false.
    public struct DriverEntityValue
    {
        public string Text;
        public bool? Flag;

        public static implicit operator DriverEntityValue(string text) => new DriverEntityValue { Text = text };
        public static implicit operator DriverEntityValue(bool flag) => new DriverEntityValue { Flag = flag };
        public override string ToString() => Flag?.ToString() ?? Text;
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    // What the host hands a driver it creates, and the host's ears.
    public class DriverControllerCreationArgs
    {
        public bool Debug;
        public Action<string> Log;
        public Dictionary<string, object> Saved = new Dictionary<string, object>();
        public Action<string, string, DeviceUxCategory, DataDrivenConfigurationController> onPaired;
        public Action<string, bool, IDictionary<string, DriverEntityValue>> onChanged;
        public Action<string, string> onAlert;
        public Action onEnd;
    }

    public class DriverImplementationResources { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public enum DeviceUxCategory { Refrigerator, Freezer, WineCooler, Oven, Dishwasher }

    public class ConfigurationItem
    {
        public string StepId, Id, Type, Label, Description;
        public object Default, Value;
        public bool Required, Secret;
    }

    public class ConfigurationDefinition { public List<ConfigurationItem> Items = new List<ConfigurationItem>(); }

    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition = new ConfigurationDefinition();
        public IDictionary<string, object> Saved = new Dictionary<string, object>();
    }

    public class ConfigurationItemErrors : List<(string StepId, string ItemId, string Message)> { }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Add, Edit }

        protected DataDrivenConfigurationController(ConfigurationArgs args) { Args = args; }

        public ConfigurationArgs Args { get; }

        // The host applies a step's values and reads the errors back.
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        // The driver saves a value; the host keeps it for the next start.
        public void SaveValue(string key, object value) { Args.Saved[key] = value; }
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(ConfigurationArgs args, ApplyConfigurationItemValuesFunc apply, object validate, object items) : base(args) { this.apply = apply; }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => apply(action, stepId, values);
    }
}
