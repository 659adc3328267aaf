using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SubZero.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

// Drives Platform the way the host does, against the cloud stand-in.
public class PlatformTests
{
    /// <summary>
    /// The key joins the appliance id and its category, so one appliance seen with two categories
    /// would count twice.
    /// </summary>
    readonly Dictionary<string, DataDrivenConfigurationController> paired = new Dictionary<string, DataDrivenConfigurationController>();
    readonly List<string> log = new List<string>(), alerts = new List<string>();
    /// <summary>
    /// Holds only the latest values per appliance id, replaced on each change.
    /// </summary>
    readonly Dictionary<string, IDictionary<string, DriverEntityValue>> shown = new Dictionary<string, IDictionary<string, DriverEntityValue>>();
    readonly DriverControllerCreationArgs args;

    /// <summary>
    /// The callbacks lock their collections because the test thread reads them while the driver
    /// reports back.
    /// </summary>
    public PlatformTests()
    {
        args = new DriverControllerCreationArgs
        {
            Log = m => { lock (log) log.Add(m); },
            onPaired = (id, name, category, controller) => { lock (paired) paired.Add(id + " " + category, controller); },
            onChanged = (id, enabled, values) => { lock (shown) shown[id] = values; },
            onAlert = (id, alert) => { lock (alerts) alerts.Add(id + " " + alert); },
            onEnd = () => ends++
        };
    }

    /// <summary>
    /// Add is the default, as for a first setup. The errors of that first apply are kept in Errors
    /// for the test to check.
    /// </summary>
    Platform Start(string email, string password, string keys = "", Action action = Action.Add)
    {
        var platform = new Platform(args, new DriverImplementationResources());
        Errors = Apply(platform, email, password, keys, action);
        return platform;
    }

    ConfigurationItemErrors Errors;
    int ends;

    /// <summary>
    /// Defaults to Edit, as for a later change on the platform step. The keys go in the hidden
    /// item.
    /// </summary>
    static ConfigurationItemErrors Apply(Platform platform, string email, string password, string keys, Action action = Action.Edit) =>
        platform.ConfigurationController.ApplyConfigurationItemValues(action, CPLLCSDKPlatform.PlatformStep,
            new Dictionary<string, DriverEntityValue?> { ["email"] = email, ["password"] = password, [CPLLCSDKPlatform.HiddenApi] = keys });

    int Paired { get { lock (paired) return paired.Count; } }

    [Fact]
    public void SignInSavesTheTokenAndReusesIt()
    {
        using var cloud = Help.Cloud();
        var platform = Start("owner@example.test", "secret");
        Assert.Empty(Errors);
        Assert.True(Help.Until(() => ends == 4));                        // each appliance, then the link
        // The saved token begins with the email and a newline.
        Assert.StartsWith("owner@example.test\n", (string)args.Saved[CPLLCSDKPlatform.HiddenToken]);

        Apply(platform, "owner@example.test", "secret", "");             // nothing changed: nothing runs
        System.Threading.Thread.Sleep(300);
        Assert.Equal(4, ends);
        // With a token saved, a different password is accepted without errors.
        Assert.Empty(Apply(platform, "owner@example.test", "not needed", ""));
        platform.Dispose();
        // The restart reuses args.Saved. The upper-case email still matches the saved token, so
        // logins stays at 1.
        var restarted = Start("OWNER@example.test", "not needed either");
        Assert.Empty(Errors);
        Assert.Equal(1, cloud.logins);
        restarted.Dispose();
    }

    [Fact]
    public void RefusedOrUnreachableSignInReachesTheHost()
    {
        // Not in a using block because it is disposed by hand later, to make the cloud
        // unreachable.
        var cloud = Help.Cloud();
        var platform = Start("owner@example.test", "wrong");
        Assert.Equal(new[] { "email", "password" }, Errors.Select(e => e.ItemId));
        // A refused sign-in reports both items on the other step with the same message.
        Assert.All(Errors, e => Assert.Equal((CPLLCSDKPlatform.OtherStep, "Invalid username or password"), (e.StepId, e.Message)));
        // A value applied on the other step is stored and answered, with no sign-in.
        Assert.Empty(platform.ConfigurationController.ApplyConfigurationItemValues(Action.Edit, CPLLCSDKPlatform.OtherStep, new Dictionary<string, DriverEntityValue?> { ["password"] = "secret" }));
        Assert.Equal("secret", platform.PlatformInputs.getString("password"));
        Assert.Equal(0, cloud.logins);

        cloud.Dispose();
        Start("owner@example.test", "secret");
        Assert.Equal(("email", "Unable to authenticate to api gateway"), Errors.Select(e => (e.ItemId, e.Message)).Single());
        Assert.Equal(0, Paired);
    }

    [Fact]
    public void KeysAlonePairEachApplianceOnceWithItsCategory()
    {
        using var cloud = Help.Cloud();
        // The empty entry between the commas adds no key, and keys alone pair three appliances.
        var platform = Start("", "", "demo-key,,other-key");
        Assert.True(Help.Until(() => Paired == 3));
        // Narrowing the keys to one is expected to log a refusal rather than change the pairings.
        Apply(platform, "", "", "demo-key");
        Assert.True(Help.Until(() => log.Any(l => l.Contains("refused"))));
        Assert.Equal(new[] { "1822976667SN1001 Refrigerator", "1822976667SN1005 WineCooler", "1822976667SN1006 Dishwasher" }, paired.Keys.OrderBy(k => k));
        // Keys never cause a sign-in.
        Assert.Equal(0, cloud.logins);
        platform.Dispose();
    }

    [Fact]
    public void ChangesAlertsAndCompanionPagesReachTheirAppliance()
    {
        using var cloud = Help.Cloud();
        // Set to one second so changes show quickly. It is put back to 60 at the end because the
        // setting is shared.
        SOLNOTECSubZero.refreshSeconds = 1;
        var platform = Start("", "", "demo-key");
        Assert.True(Help.Until(() => Paired == 3));
        const string fridge = "1822976667SN1001";
        var page = paired[fridge + " Refrigerator"];
        // Returns null until the fridge has reported any values.
        string text(string key) { lock (shown) return shown.TryGetValue(fridge, out var v) ? v[key].ToString() : null; }

        lock (cloud.data) cloud.appliance("fridge")["state"]["1822979306"] = 41;
        Assert.True(Help.Until(() => text("temperature") == "41"));

        // With act true, the setup JSON is written to the appliance in the cloud.
        page.ApplyConfigurationItemValues(Action.Edit, "", new Dictionary<string, DriverEntityValue?> { ["tgsetup"] = "{\"1822979369\": 40}", ["act"] = true });
        Assert.True(Help.Until(() => { lock (cloud.data) return (int)cloud.appliance("fridge")["state"]["1822979369"] == 40; }));
        // The extra key in this write should raise an alert for the fridge, and the same code then
        // shows as its status text.
        page.ApplyConfigurationItemValues(Action.Edit, "", new Dictionary<string, DriverEntityValue?> { ["tgsetup"] = "{\"1822979369\": 42, \"1822977845\": true}", ["act"] = true });
        Assert.True(Help.Until(() => alerts.Contains(fridge + " 1822976724")));
        Assert.Equal(42, (int)cloud.appliance("fridge")["state"]["1822979369"]);
        Assert.True(Help.Until(() => text("statusText") == "1822976724"));
        // With act false, nothing is sent, so after the wait the cloud still holds 42.
        page.ApplyConfigurationItemValues(Action.Edit, "", new Dictionary<string, DriverEntityValue?> { ["tgsetup"] = "{\"1822979369\": 35}", ["act"] = false });
        System.Threading.Thread.Sleep(300);
        lock (cloud.data) Assert.Equal(42, (int)cloud.appliance("fridge")["state"]["1822979369"]);

        lock (cloud.data) cloud.appliance("fridge")["online"] = false;
        Assert.True(Help.Until(() => text("status") == "offline"));

        // Testing mode adds log lines for the appliance.
        platform.isTesting = true;
        Assert.True(Help.Until(() => { lock (log) return log.Any(l => l.StartsWith("1822976416Kitchen")); }));
        platform.Dispose();
        lock (cloud.data) cloud.appliance("fridge")["online"] = true;
        lock (shown) shown.Clear();
        // The wait is longer than the one-second refresh. An empty result shows that Dispose
        // stopped polling and change reports.
        System.Threading.Thread.Sleep(1500);
        Assert.Empty(shown);
        SOLNOTECSubZero.refreshSeconds = 60;
    }
}
