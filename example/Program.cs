// The example: starts the appliance stand-in and drives one appliance directly over TLS with its PIN.
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Stubs;

public static class Example
{
    static void wait(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100); }

    public static void Main(string[] args)
    {
        var data = Stubs.Program.load();
        runAppliance(data);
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
        wait(() => app.pinRefused);
        Console.WriteLine($"status {app.status} text '{app.statusText}'");

        Console.WriteLine("== PIN " + pin);
        app.setPin(pin);
        wait(() => app.isUnlocked && app.isAvailable);
        Console.WriteLine($"unlocked {app.isUnlocked}; model {app.Model}; serial {app.SerialNumber}; manufacturer {app.Manufacturer}; settings {string.Join(", ", app.settings)}; modes {string.Join(", ", app.modes.Select(m => m.id + "=" + m.value))}");

        Console.WriteLine("== setpoint " + app.settings.First(s => s.isNumber).id + " to 40");
        app.setSettingValue(app.settings.First(s => s.isNumber).id, 40);
        wait(() => app.settings.First(s => s.isNumber).value == 40);

        Console.WriteLine("== the appliance's door opens");
        device.push(new JObject { ["1822979215"] = true });
        wait(() => app.isDoorOpen);

        Console.WriteLine("== show PIN: " + app.showPin());
        app.Dispose();
    }
}
