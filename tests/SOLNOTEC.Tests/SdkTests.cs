/*
 * Checks that CPLLCSDKDeviceListInterlock, built on a SOLNOTECListButtonsDevice named "Suction",
 * keeps exactly one current mode. Owner is a minimal ICPLLCOwner with a fixed name, a null system
 * and a default config.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SdkTests
    {
        /// <summary>
        /// Owner's Name, "Owner", is the prefix the interlock puts on its console lines.
        /// </summary>
        class Owner : ICPLLCOwner
        {
            public string Name { get { return "Owner"; } }
            public object system { get { return null; } }
            public CPLLCSDKConfig config { get; } = new CPLLCSDKConfig();
        }

        [Fact]
        public void interlockKeepsOneModeCurrent()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Suction");
            List<string> console = new List<string>();
            list.onConsole = console.Add;
            // Current starts empty and each setMode replaces it. The second console line names the
            // new mode Max after the owner prefix.
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Quiet");
            Assert.Equal("Quiet", list.Current);
            list.setMode("Max");
            Assert.Equal("Max", list.Current);
            Assert.Equal("Owner: interlock with mode Max", console[1]);
        }
    }
}
