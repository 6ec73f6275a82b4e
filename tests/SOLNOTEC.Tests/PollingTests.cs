/*
 * Times SOLNOTECPolling's rounds by stamping each onTimedout call with a stopwatch: the first
 * round reports Failed, the second Succeeded, and the third releases the waiting test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PollingTests
    {
        // A failed round doubles the next wait; a successful one brings it back to the interval.
        [Fact]
        public void failureDoublesTheWaitAndSuccessResetsIt()
        {
            Stopwatch clock = Stopwatch.StartNew();
            List<double> rounds = new List<double>();
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            using (SOLNOTECPolling polling = new SOLNOTECPolling())
            {
                polling.onTimedout = () =>
                {
                    rounds.Add(clock.Elapsed.TotalSeconds);
                    if (rounds.Count == 1) polling.Failed();
                    else if (rounds.Count == 2) polling.Succeeded();
                    else done.Set();
                };
                // Start(1) sets a one-second interval, going by the gaps checked below.
                polling.Start(1);
                // The ten-second wait bounds the test if the rounds stop coming.
                Assert.True(done.Wait(10000));
            }
            // After the failure the gap should be about two seconds, accepted from 1.8 to 3.0.
            // After the success it should fall back to about one second, accepted from 0.8 to 1.6.
            Assert.InRange(rounds[1] - rounds[0], 1.8, 3.0);
            Assert.InRange(rounds[2] - rounds[1], 0.8, 1.6);
        }
    }
}
