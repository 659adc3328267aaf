using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

public class CloudTests
{
    const string Email = "owner@example.test";

    [Fact]
    public void SignInReusesATokenTheCloudTakesAndTellsRefusedFromUnreachable()
    {
        var cloud = Help.Cloud();
        string token = null;
        var invalid = false;
        var lem = new SOLNOTECSubZero { onToken = t => token = t, onInvalidLogin = () => invalid = true };

        Assert.False(lem.signIn(Email, "wrong", ""));
        Assert.True(invalid);
        Assert.True(lem.signIn(Email, "secret", ""));
        Assert.NotNull(token);
        // A new instance with an empty password but the saved token signs in, and logins stays 1,
        // so the token was used with no second login request.
        Assert.True(new SOLNOTECSubZero().signIn(Email, "", token));
        Assert.Equal(1, cloud.logins);

        cloud.Dispose();
        invalid = false;
        // With the cloud disposed the sign-in fails, but onInvalidLogin stays quiet: getting no
        // answer is not treated as a refusal.
        Assert.False(new SOLNOTECSubZero { onInvalidLogin = () => invalid = true }.signIn(Email, "secret", ""));
        Assert.False(invalid);
    }

    [Fact]
    public void LinkAddsEachApplianceOnceAndRefreshesTheirState()
    {
        using var cloud = Help.Cloud();
        // refreshSeconds is static and shared, so it is reset to 60 at the end; the value 1 lets
        // the changes below show up within the waits.
        SOLNOTECSubZero.refreshSeconds = 1;
        var added = new List<SubZeroAppliance>();
        var lem = new SOLNOTECSubZero { onAdd = d => added.Add((SubZeroAppliance)d) };

        lem.Link(new[] { "demo-key" }, Email, "secret", "");
        // Linking a second time with the same key must add nothing new: the list still holds five
        // types, one of each.
        lem.Link(new[] { "demo-key" }, Email, "secret", "");
        Assert.Equal(new[] { "1822976648", "1822976757", "1822979354", "1822979394", "1822979424" }, added.Select(a => a.applianceType).OrderBy(t => t));

        var wine = added.First(a => a.cloudId == "wine");
        lock (cloud.data) cloud.appliance("wine")["state"]["1822976091"] = 50;
        Assert.True(Help.Until(() => wine.temperature == 50));
        lock (cloud.data) cloud.appliance("wine")["online"] = false;
        Assert.True(Help.Until(() => wine.status == SOLNOTECApplianceStatus.offline));
        lem.Dispose();
        SOLNOTECSubZero.refreshSeconds = 60;
    }

    [Fact]
    public void CloudCommandsChangeAndDeriveEachKind()
    {
        using var cloud = Help.Cloud();
        var alerts = new List<string>();
        var errors = new List<string>();
        var added = new Dictionary<string, SubZeroAppliance>();
        var lem = new SOLNOTECSubZero { onAdd = d => added[((SubZeroAppliance)d).cloudId] = (SubZeroAppliance)d, onAlert = (d, a) => alerts.Add(a), onError = errors.Add };
        lem.Link(new[] { "demo-key" }, Email, "secret", "");

        var oven = added["oven"];
        Assert.True(oven.setValues(new JObject { ["1822977807"] = true, ["1822977889"] = 2, ["1822977209"] = 1 }));
        Assert.Equal((SOLNOTECApplianceStatus.running, "1822977122", "1822977867", "1822977194"), (oven.status, oven.cycle, oven.statusText, oven.stage));
        oven.set("1822977877", true);
        Assert.Equal("1822976513", oven.statusText);
        Assert.Equal(new[] { "1822976513" }, alerts);

        var washer = added["dishwasher"];
        washer.setValues(new JObject { ["1822977183"] = 2, ["1822977068"] = 3, ["1822977055"] = DateTime.UtcNow.AddSeconds(90).ToString("o") });
        Assert.Equal((SOLNOTECApplianceStatus.running, "1822977327"), (washer.status, washer.cycle));
        // The end time is 90 seconds ahead when sent, so a remaining time of 80 to 90 allows for
        // the time the call takes.
        Assert.InRange(washer.secondsRemaining, 80, 90);
        washer.set("1822977183", 3);
        Assert.Equal(SOLNOTECApplianceStatus.paused, washer.status);
        washer.set("1822977183", 6);
        // A finished dishwasher is expected to clear its cycle and report zero seconds remaining.
        Assert.Equal((SOLNOTECApplianceStatus.finished, "", 0L), (washer.status, washer.cycle, washer.secondsRemaining));

        var fridge = added["fridge"];
        fridge.setSetting("1822979507", true);
        Assert.Equal(("1822979490", 38.0), (fridge.statusText, fridge.temperature));
        added["freezer"].set("1822979343", -3);
        Assert.Equal((-1.0, SOLNOTECApplianceStatus.idle), (added["freezer"].temperature, added["freezer"].status));
        Assert.True(added["wine"].showPin());

        lock (cloud.data) cloud.appliance("fridge")["online"] = false;
        Assert.False(fridge.set("1822979369", 40));
        Assert.Single(errors);
        lem.Dispose();
    }
}
