using System;
using System.IO;
using SOLNOTEC.Devices;

namespace SOLNOTEC
{
    // The host's part: creates the Ecovacs integration, gives it its settings and console, keeps its token
    // blob in a file and prints what it hands back.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "check")
            {
                using (SOLNOTECEcovacs probe = create())
                    Console.WriteLine("checkLogin: " + (probe.checkLogin(args[1], args[2], args[3])?.ToString() ?? "no answer"));
                return 0;
            }
            if (args.Length != 3)
            {
                Console.WriteLine("usage: EMAIL PASSWORD COUNTRY | check EMAIL PASSWORD COUNTRY");
                return 1;
            }

            string tokenFile = Environment.GetEnvironmentVariable("ECOVACS_TOKEN_FILE") ?? "ecovacs-token.json";
            using (SOLNOTECEcovacs ecovacs = create())
            {
                ecovacs.onAdd = device => Console.WriteLine("[ADD] " + device);
                ecovacs.onUpdate = device => Console.WriteLine("[UPDATE] " + device);
                ecovacs.onAlert = (vacuum, alert) => Console.WriteLine("[ALERT] " + vacuum.Name + ": " + alert);
                ecovacs.onToken = blob => File.WriteAllText(tokenFile, blob);
                string saved = File.Exists(tokenFile) ? File.ReadAllText(tokenFile) : string.Empty;
                Console.WriteLine("Link: " + ecovacs.Link(args[0], args[1], args[2], saved));
                while (Console.ReadLine() != null) { }
            }
            return 0;
        }

        static SOLNOTECEcovacs create()
        {
            SOLNOTECEcovacs ecovacs = new SOLNOTECEcovacs();
            ecovacs.setConsole(Console.WriteLine);
            ecovacs.onException = (text, e) => Console.WriteLine("[EXCEPTION] " + text + ": " + e);
            ecovacs.onError = text => Console.WriteLine("[ERROR] " + text);
            string value = Environment.GetEnvironmentVariable("ECOVACS_CLOUD_ADDRESS");
            if (value != null) ecovacs.cloudAddress = value;
            if ((value = Environment.GetEnvironmentVariable("ECOVACS_MQTT_PORT")) != null) ecovacs.mqttPort = int.Parse(value);
            if ((value = Environment.GetEnvironmentVariable("ECOVACS_POLLING_SECONDS")) != null) ecovacs.pollingSeconds = int.Parse(value);
            return ecovacs;
        }
    }
}
