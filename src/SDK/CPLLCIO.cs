/*
 * Builds a configuration page and then reads back what the host applies to it. addStep sets the
 * step that later add calls tag their items with, so it must come first; each add also appends the
 * item to Args.Definition. apply copies host values into those items, flags what changed and marks
 * empty required items, and errors turns the flagged items into ConfigurationItemErrors. errorsOn
 * lets sign-in errors on chosen keys be reported under another step. Saved values are read from
 * the host's Saved map when defined and written back through the controller by storeSaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    ///<summary>
    /// The inputs of a configuration page: steps, labels, text, on/off and saved values, with
    /// what the last apply changed and the errors found, and the definition the host shows.
    ///</summary>
    public class CPLLCIO
    {
        #region ++++++++++ Inputs ++++++++++
        /// <summary>
        /// Changed reflects only the most recent apply; Error stays null while the item has no
        /// problem.
        /// </summary>
        public class Input
        {
            public ConfigurationItem Item;
            public bool Changed;
            public string Error;
        }
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Keyed by item id; add replaces an existing entry here, but the earlier item stays in
        /// Args.Definition.Items as well.
        /// </summary>
        public readonly Dictionary<string, Input> inputs = new Dictionary<string, Input>();
        public ConfigurationArgs Args { get; } = new ConfigurationArgs();
        public DataDrivenConfigurationController ConfigurationController;

        /// <summary>
        /// errorStep stays null until errorsOn is called.
        /// </summary>
        private string step = string.Empty, errorStep;
        private readonly List<string> errorKeys = new List<string>();
        #endregion
        public CPLLCIO(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            // Only the saved values are taken from the host here, so that addSaved can look them
            // up.
            Args.Saved = args.Saved;
        }
        #region ++++++++++ Definition ++++++++++
        public void addStep(string stepId)      { step = stepId; }
        /// <summary>
        /// The key is built from the current step, so step "platform" gives "platform.label"; a
        /// second label on the same step replaces the first one in inputs.
        /// </summary>
        public void addLabel(string text)       { add(step + ".label", "label", text, text, null, false, false); }
        public void addString(string key, string label, string description, string value, bool required, bool secret)  { add(key, "string", label, description, value, required, secret); }
        public void addBoolean(string key, string label, string description, bool value, bool required, bool secret)   { add(key, "boolean", label, description, value, required, secret); }
        public void addSaved(string key, object value)
        {
            // The value passed in becomes the Default, while Value comes from the host's Saved map
            // whenever the key is there.
            add(key, "saved", key, key, value, false, true).Item.Value = Args.Saved.TryGetValue(key, out var saved) ? saved : value;
        }
        // Sign-in errors go on these keys, shown on that step.
        public void errorsOn(string stepId, params string[] keys)
        {
            // A later call replaces errorStep, while the keys keep adding up.
            errorStep = stepId;
            errorKeys.AddRange(keys);
        }
        public static void fillIn(List<ConfigurationItem> items)
        {
            // Fills every item left with a null Value from its Default.
            foreach (var item in items) item.Value = item.Value ?? item.Default;
        }
        private Input add(string key, string type, string label, string description, object value, bool required, bool secret)
        {
            var input = new Input { Item = new ConfigurationItem { StepId = step, Id = key, Type = type, Label = label, Description = description, Default = value, Required = required, Secret = secret } };
            inputs[key] = input;
            Args.Definition.Items.Add(input.Item);
            return input;
        }
        #endregion
        #region ++++++++++ Values ++++++++++
        /// <summary>
        /// A missing key or a null value gives ""; any other value goes through Convert.ToString,
        /// so a stored true reads back as "True".
        /// </summary>
        public string getString(string key)     { return inputs.TryGetValue(key, out var i) ? Convert.ToString(i.Item.Value ?? string.Empty) : string.Empty; }
        /// <summary>
        /// True only for an actual bool true; a string item holding "true" still gives false.
        /// </summary>
        public bool getBool(string key)         { return inputs.TryGetValue(key, out var i) && i.Item.Value is bool b && b; }
        public T getSaved<T>(string key, T value)
        {
            // The stored object must be a T exactly as boxed, so a saved int asked for as long
            // returns the fallback value.
            return inputs.TryGetValue(key, out var i) && i.Item.Value is T saved ? saved : value;
        }
        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController controller)
        {
            if (inputs.TryGetValue(key, out var i)) i.Item.Value = value;
            // SaveValue is called even when the key was never defined.
            controller.SaveValue(key, value);
        }
        // Stores the applied values, marks which changed and checks the required ones.
        public ConfigurationItemErrors apply(string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"CPLLCIO => Apply step {stepId}");
            // Every input is reset first, so errors from earlier applies and from setError are
            // cleared.
            foreach (var input in inputs.Values) { input.Changed = false; input.Error = null; }
            // stepId is only logged, so values from any step are applied.
            foreach (var en in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                // Unknown keys and labels are skipped without an error.
                if (!inputs.TryGetValue(en.Key, out var input) || input.Item.Type == "label") continue;
                // Booleans take Flag, else parse Text ("True" gives true, "yes" gives false);
                // other types take Text, else Flag as "True"/"False", else "".
                object value = input.Item.Type == "boolean" ? (object)(en.Value?.Flag ?? (bool.TryParse(en.Value?.Text, out var b) && b))
                                                            : en.Value?.Text ?? en.Value?.Flag?.ToString() ?? string.Empty;
                input.Changed = !Equals(input.Item.Value, value);
                input.Item.Value = value;
            }
            // Every required input is checked, not only those sent; a boolean holding false reads
            // as "False" and so passes.
            foreach (var input in inputs.Values.Where(i => i.Item.Required && getString(i.Item.Id).Length == 0))
                input.Error = input.Item.Label + " is required";
            return errors();
        }
        #endregion
        #region ++++++++++ Errors ++++++++++
        public int errorCount => inputs.Values.Count(i => i.Error != null);
        public void setError(string key, string message)
        {
            onConsole?.Invoke($"CPLLCIO => Error on {key}: {message}");
            // An unknown key is only logged.
            if (inputs.TryGetValue(key, out var i)) i.Error = message;
        }
        public void signInErrors(string message)
        {
            foreach (var key in errorKeys) setError(key, message);
        }
        public ConfigurationItemErrors errors()
        {
            var res = new ConfigurationItemErrors();
            // Keys listed in errorsOn are reported under errorStep; all others are reported under
            // their own step.
            foreach (var i in inputs.Values.Where(i => i.Error != null))
                res.Add((errorKeys.Contains(i.Item.Id) ? errorStep : i.Item.StepId, i.Item.Id, i.Error));
            return res;
        }
        #endregion
    }
}
