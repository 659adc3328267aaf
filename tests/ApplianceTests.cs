using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

public class ApplianceTests
{
    readonly List<string> errors = new List<string>(), alerts = new List<string>();

    SubZeroAppliance Local(ApplianceStandIn device)
    {
        var app = new SubZeroAppliance("127.0.0.1:" + device.Port, null);
        app.onError = e => { lock (errors) errors.Add(e); };
        app.onAlert = (a, alert) => { lock (alerts) alerts.Add(alert); };
        return app;
    }

    SubZeroAppliance Unlocked(ApplianceStandIn device)
    {
        var app = Local(device);
        app.setPin("123456");
        Assert.True(Help.Until(() => app.isAvailable));
        return app;
    }

    [Fact]
    public void RefusedPinThenAcceptedUnlocksAndDerives()
    {
        using var device = new ApplianceStandIn(Help.State("fridge"), "654321");
        var app = Local(device);
        var updates = 0;
        app.onUpdate = a => updates++;

        app.setPin("123456");
        Assert.True(Help.Until(() => app.pinRefused && app.statusText == "1822977821"));
        Assert.Contains(errors, e => e.Contains("wrong PIN"));
        System.Threading.Thread.Sleep(200);          // the refused link is dropped on a thread of its own

        device.pin = "123456";                       // the appliance now takes the same PIN
        app.setPin("123456");
        Assert.True(Help.Until(() => app.isUnlocked && app.isAvailable));
        Assert.False(app.pinRefused);
        Assert.Equal(SOLNOTECApplianceStatus.idle, app.status);
        Assert.Equal("1822976121", app.statusText);
        Assert.Equal("1822979354", app.applianceType);
        Assert.Equal("1822976667SN1001", app.ID);
        Assert.Equal(38, app.temperature);
        Assert.True(app.canControl);
        Assert.True(updates > 0);
        app.Dispose();
    }

    [Fact]
    public void PinMustBeSixDigits()
    {
        // Only the PIN checks are asserted here; nothing depends on a connection to this address.
        var app = new SubZeroAppliance("127.0.0.1:1", null);
        var errors = 0;
        app.onError = e => errors++;
        app.setPin("12ab");
        Assert.Equal(1, errors);
        Assert.False(app.isUnlocked);
        // An empty PIN changes the status text but is not counted as an error, so errors stays at
        // 1.
        app.setPin("");
        Assert.Equal("1822977834", app.statusText);
        Assert.Equal(1, errors);
    }

    [Fact]
    public void PushesMergeSplitLinesJoinAndBadLinesAreSkipped()
    {
        using var device = new ApplianceStandIn(Help.State("fridge"), "123456");
        var app = Unlocked(device);

        // This write ends in the middle of a key, so the driver has to keep the partial line until
        // the rest arrives 100 ms later.
        device.send("{\"1822979902\":{\"18229");
        System.Threading.Thread.Sleep(100);
        // The line not json sits between two good lines, and both good updates must apply, so the
        // bad line is skipped without losing the one after it.
        device.send("79306\":41}}\nnot json\n{\"1822979902\":{\"1822979369\":39}}\n");
        Assert.True(Help.Until(() => app.temperature == 41 && app.settings.First(s => s.id == "1822979369").value == 39));
        app.Dispose();
    }

    [Fact]
    public void AlertsFireOnEachTransitionToOn()
    {
        using var device = new ApplianceStandIn(Help.State("fridge"), "123456");
        var app = Unlocked(device);

        // Waits up to 500 ms for a new alert but asserts nothing, so a push that should raise no
        // alert simply waits out the time.
        void push(string key, JToken value) { var n = alerts.Count; device.push(new JObject { [key] = value }); Help.Until(() => alerts.Count > n, 500); }
        push("1822979215", true);
        Assert.True(app.isDoorOpen);
        push("1822979215", false);
        Assert.False(app.isDoorOpen);
        push("1822979215", 1);
        push("1822977845", true);
        push("1822977845", false);
        push("1822977845", true);
        push("1822974711", 0);
        push("1822974711", 0);
        // Traced through the pushes: true alerts, false does not, and 1 alerts again. The second
        // key alerts on each of its two true pushes. Of the two 0 pushes to the third key only the
        // first alerts, since the second changes nothing.
        Assert.Equal(new[] { "1822976740", "1822976740", "1822976724", "1822976724", "1822976717" }, alerts);
        app.Dispose();
    }

    [Fact]
    public void ControlNeedsTheUnlockedLink()
    {
        using var device = new ApplianceStandIn(Help.State("fridge"), "123456");
        var app = Local(device);
        // No PIN has been sent yet, so the set is refused and this becomes the only error the test
        // allows.
        Assert.False(app.set("1822979369", 40));
        Assert.Single(errors);

        app.setPin("123456");
        Assert.True(Help.Until(() => app.isAvailable));
        app.setMode("1822976096", "1822976015");    // operating mode: the first choice turns the key off
        // An unknown mode value here and an unknown key on the next line are ignored with no
        // error, as the final Assert.Single shows.
        app.setMode("1822976096", "nonsense");
        app.setMode("nonsense", "1822976015");
        app.setSettingValue("1822979369", 40.4);
        Assert.True(Help.Until(() => (bool?)device.state["1822979243"] == false && (int?)device.state["1822979369"] == 40));
        Assert.True(Help.Until(() => app.modes.First(m => m.id == "1822976096").value == "1822976015"));
        Assert.Single(errors);
        app.Dispose();
    }

    [Fact]
    public void ShowPinAsksOverItsOwnConnection()
    {
        using var device = new ApplianceStandIn(Help.State("fridge"), "123456");
        var app = Local(device);
        // The appliance address is put in this environment variable before showPin, and it is
        // cleared at the end so it does not carry into other tests.
        System.Environment.SetEnvironmentVariable(SOLNOTECSubZero.cApplianceSetting, "127.0.0.1:" + device.Port);
        Assert.True(app.showPin());
        Assert.Equal(1, device.pinShown);

        device.Dispose();
        Assert.False(app.showPin());
        Assert.Single(errors);
        System.Environment.SetEnvironmentVariable(SOLNOTECSubZero.cApplianceSetting, null);
    }
}
