// Starts a stand-in on its own: "cloud PORT [data.json]" or "appliance PORT PIN [data.json]"
// (the appliance takes the refrigerator's state from the data file). Runs until stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class Program
    {
        public static JObject load(string file = null) =>
            JObject.Parse(File.ReadAllText(file ?? Path.Combine(AppContext.BaseDirectory, "data.json")));

        public static void Main(string[] args)
        {
            IDisposable server = args[0] == "cloud"
                ? new CloudStandIn(load(args.Length > 2 ? args[2] : null), int.Parse(args[1]))
                : new ApplianceStandIn((JObject)load(args.Length > 3 ? args[3] : null)["appliances"]["fridge"]["state"], args[2], int.Parse(args[1]));
            Console.WriteLine($"{args[0]} stand-in on 127.0.0.1:{args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
