// The example host: starts the cloud stand-in and does the host's part for the platform driver,
// then starts the appliance stand-in and drives one appliance directly over TLS with its PIN.
// "appliance" as the argument runs only the second part.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SubZero.Platform;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Stubs;

public static class Example
{
    /// <summary>
    /// Polls up to 100 times at 100 ms, so it gives up after about ten seconds without a sign, and
    /// the caller goes on either way.
    /// </summary>
    static void wait(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100); }

    public static void Main(string[] args)
    {
        // Any first argument other than "appliance" runs both parts; each part gets its own
        // freshly loaded data.
        if (args.Length == 0 || args[0] != "appliance") runPlatform(Stubs.Program.load());
        runAppliance(Stubs.Program.load());
    }

    static void runPlatform(JObject data)
    {
        using var cloud = new CloudStandIn(data);
        // SOLNOTECSubZero reads this variable in a field initializer, so it must be set before any
        // instance is created.
        Environment.SetEnvironmentVariable(SOLNOTECSubZero.cCloudSetting, cloud.Url);
        // onPaired may run on another thread, which is why each access to this map takes the lock.
        var paired = new Dictionary<string, DataDrivenConfigurationController>();
        var args = new DriverControllerCreationArgs
        {
            Log = message => Console.WriteLine("log: " + message),
            onPaired = (id, name, category, controller) => { Console.WriteLine($"paired: {id} '{name}' {category}"); lock (paired) paired[id] = controller; },
            onChanged = (id, enabled, shown) => Console.WriteLine($"changed: {id} " + string.Join(" ", shown.Select(p => $"{p.Key}={p.Value}"))),
            onAlert = (id, alert) => Console.WriteLine($"alert: {id} {alert}"),
            onEnd = () => Console.WriteLine("discovery done")
        };
        var platform = new Platform(args, new DriverImplementationResources());

        Console.WriteLine("== apply the platform step: email, password, API key");
        // Uses the Add action on the platform step, with the API key under the HiddenApi key.
        var errors = platform.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Add, CPLLCSDKPlatform.PlatformStep,
            new Dictionary<string, DriverEntityValue?> { ["email"] = "owner@example.test", ["password"] = "secret", [CPLLCSDKPlatform.HiddenApi] = "demo-key" });
        Console.WriteLine($"errors: {errors.Count}" + string.Concat(errors.Select(e => $"; {e.ItemId}: {e.Message}")));
        // Waits for five pairings or the time limit; First below throws if no paired id ends in
        // "SN1001".
        wait(() => { lock (paired) return paired.Count == 5; });

        var fridge = paired.Keys.First(id => id.EndsWith("SN1001"));
        Console.WriteLine($"== companion page for {fridge}: setpoint 40, service on");
        // An Edit on the fridge's own controller with an empty step id; tgsetup is JSON text that
        // maps keys to values.
        paired[fridge].ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Edit, "",
            new Dictionary<string, DriverEntityValue?> { ["tgsetup"] = "{\"1822979369\": 40, \"1822977845\": true}", ["act"] = true });
        wait(() => { lock (cloud.data) return (int)cloud.appliance("fridge")["state"]["1822979369"] == 40; });
        Thread.Sleep(500);
        Console.WriteLine("cloud's setpoint now " + cloud.appliance("fridge")["state"]["1822979369"]);
        // The platform is disposed here, before the using declaration disposes the cloud at the
        // end of the method.
        platform.Dispose();
    }

    static void runAppliance(JObject data)
    {
        var pin = (string)data["pin"];
        using var device = new ApplianceStandIn((JObject)data["appliances"]["fridge"]["state"], pin);
        Environment.SetEnvironmentVariable(SOLNOTECSubZero.cApplianceSetting, "127.0.0.1:" + device.Port);

        var app = new SubZeroAppliance("127.0.0.1:" + device.Port, null);
        app.onUpdate = a => Console.WriteLine($"update: {a.ID} {a.Name} type {a.applianceType} status {a.status} text '{a.statusText}' temperature {a.temperature} door open {a.isDoorOpen} unlocked {a.isUnlocked}");
        app.onAlert = (a, alert) => Console.WriteLine($"alert: {a.ID} {alert}");
        app.onError = e => Console.WriteLine("error: " + e);

        Console.WriteLine("== wrong PIN 000000");
        app.setPin("000000");
        // Waits until the wrong PIN is refused and a status text has arrived.
        wait(() => app.pinRefused && app.statusText.Length > 0);
        Thread.Sleep(200);
        Console.WriteLine($"status {app.status} text '{app.statusText}'");

        Console.WriteLine("== PIN " + pin);
        app.setPin(pin);
        // Waits for the right PIN to unlock the appliance and make it available.
        wait(() => app.isUnlocked && app.isAvailable);
        Console.WriteLine($"unlocked {app.isUnlocked}; model {app.Model}; serial {app.SerialNumber}; manufacturer {app.Manufacturer}; settings {string.Join(", ", app.settings)}; modes {string.Join(", ", app.modes.Select(m => m.id + "=" + m.value))}");

        Console.WriteLine("== setpoint " + app.settings.First(s => s.isNumber).id + " to 40");
        // Uses the first numeric setting; First throws if the appliance has none.
        app.setSettingValue(app.settings.First(s => s.isNumber).id, 40);
        wait(() => app.settings.First(s => s.isNumber).value == 40);

        Console.WriteLine("== the appliance's door opens");
        // Pushes a state change from the appliance side and waits for the client to see the door
        // open.
        device.push(new JObject { ["1822979215"] = true });
        wait(() => app.isDoorOpen);

        Console.WriteLine("== show PIN: " + app.showPin());
        app.Dispose();
    }
}
