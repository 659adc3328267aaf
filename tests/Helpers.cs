using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

// The stand-ins' addresses are process-wide settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Help
{
    public static bool Until(Func<bool> done, int ms = 15000)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
            if (done()) return true;
        return done();
    }

    public static JObject State(string id) => (JObject)Stubs.Program.load()["appliances"][id]["state"];

    // A cloud stand-in with fresh data, and the setting that points the driver at it.
    public static CloudStandIn Cloud()
    {
        var cloud = new CloudStandIn(Stubs.Program.load());
        Environment.SetEnvironmentVariable(SOLNOTECSubZero.cCloudSetting, cloud.Url);
        return cloud;
    }
}
