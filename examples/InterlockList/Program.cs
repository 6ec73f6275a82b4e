using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace InterlockList
{
    // Builds an interlock list for a small owner and a device, sets two modes in turn and prints the current one.
    public static class Program
    {
        class Owner : ICPLLCOwner
        {
            public string Name { get { return "Living room"; } }
            public object system { get { return null; } }
            public CPLLCSDKConfig config { get; } = new CPLLCSDKConfig { coverType = "round" };
        }

        public static void Main()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Suction", 4);
            list.onConsole = Console.WriteLine;
            foreach (string mode in new[] { "Quiet", "Max" })
            {
                Console.WriteLine("Current before: '" + list.Current + "'");
                list.setMode(mode);
                Console.WriteLine("Current after: '" + list.Current + "'");
            }
        }
    }
}
