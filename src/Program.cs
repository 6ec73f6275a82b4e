/*
 * Runs the host side of the integration. With check and three arguments it only tests a login;
 * otherwise it sets the integration up from environment variables, files each device that onAdd
 * hands back under its ID, writes each token blob to a file and passes the saved blob into Link.
 * It then reads console lines until end of input and turns each one into a call on a filed device.
 * Devices arrive through the integration's callbacks while the main thread reads input, so the map
 * is shared under lockDevices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC
{
    // The host's part: creates the Ecovacs integration, gives it its settings and console, keeps its token
    // blob in a file, prints what it hands back and drives the added devices from typed lines.
    public static class Program
    {
        /// <summary>
        /// Printed after every rejected line, so the user sees which shapes are accepted.
        /// </summary>
        const string forms = "Forms: ID start | ID stop | ID program NAME | ID command COMMAND | ID mode MODE CHOICE";
        static readonly object lockDevices = new object();
        /// <summary>
        /// A later onAdd with the same ID replaces the earlier device.
        /// </summary>
        static readonly Dictionary<string, SOLNOTECApplianceDevice> devices = new Dictionary<string, SOLNOTECApplianceDevice>();

        public static int Main(string[] args)
        {
            // Exactly four arguments starting with check run a login probe and exit with 0
            // whatever the answer; a null answer prints "no answer".
            if (args.Length == 4 && args[0] == "check")
            {
                using (SOLNOTECEcovacs probe = create())
                    Console.WriteLine("checkLogin: " + (probe.checkLogin(args[1], args[2], args[3])?.ToString() ?? "no answer"));
                return 0;
            }
            // Any other count of arguments prints the usage and exits with 1.
            if (args.Length != 3)
            {
                Console.WriteLine("usage: EMAIL PASSWORD COUNTRY | check EMAIL PASSWORD COUNTRY");
                return 1;
            }

            // Without the environment variable, the token file is a fixed name in the working
            // directory.
            string tokenFile = Environment.GetEnvironmentVariable("ECOVACS_TOKEN_FILE") ?? "ecovacs-token.json";
            using (SOLNOTECEcovacs ecovacs = create())
            {
                ecovacs.onAdd = device =>
                {
                    lock (lockDevices) devices[device.ID] = device;
                    Console.WriteLine("[ADD] " + device);
                };
                ecovacs.onUpdate = device => Console.WriteLine("[UPDATE] " + device);
                ecovacs.onAlert = (vacuum, alert) => Console.WriteLine("[ALERT] " + vacuum.Name + ": " + alert);
                ecovacs.onToken = blob => File.WriteAllText(tokenFile, blob);
                // A missing file passes an empty string, so the first run links without a saved
                // token.
                string saved = File.Exists(tokenFile) ? File.ReadAllText(tokenFile) : string.Empty;
                Console.WriteLine("Link: " + ecovacs.Link(args[0], args[1], args[2], saved));
                string line;
                while ((line = Console.ReadLine()) != null) drive(line);
            }
            return 0;
        }

        // One typed line: ID start | ID stop | ID program NAME | ID command COMMAND | ID mode MODE CHOICE.
        static void drive(string line)
        {
            // At most three words, so the third keeps its inner spaces: "a1 mode Power High" gives
            // a1, mode and "Power High".
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) return;
            SOLNOTECApplianceDevice device;
            lock (lockDevices) devices.TryGetValue(words[0], out device);
            if (device == null) { Console.WriteLine("No device " + words[0] + " was added. " + forms); return; }
            string verb = words.Length > 1 ? words[1] : string.Empty;
            // Only the mode verb splits the third word again, at its first space: "Power High"
            // gives Power and High, while a single word gives one part and falls through to the
            // error message.
            string[] mode = words.Length == 3 ? words[2].Split(' ', 2, StringSplitOptions.TrimEntries) : new string[0];
            // start and stop take no third word, so "a1 start now" is rejected rather than run.
            if (verb == "start" && words.Length == 2) device.setStart();
            else if (verb == "stop" && words.Length == 2) device.setStop();
            else if (verb == "program" && words.Length == 3) device.setProgram(words[2]);
            else if (verb == "command" && words.Length == 3) device.setCommand(words[2]);
            else if (verb == "mode" && mode.Length == 2) device.setMode(mode[0], mode[1]);
            else Console.WriteLine("Not a line of these forms: " + line + ". " + forms);
        }

        /// <summary>
        /// Both the probe and the linked integration are built here, so they log and report errors
        /// alike; int.Parse throws on a port or polling value that is not a number.
        /// </summary>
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
