/*
 * Drives the two watcher kinds directly, without Trs. WatcherSimple's WatchOut reports whether its
 * timeout passed while it was watched in. WatcherArretReprise counts the timeout on an Arret timer
 * and a grace after WatchOut on a Reprise timer. The tests check that a WatchIn within the grace
 * keeps Arret counting, that an expired grace resets both timers, and that Abort clears the
 * timeout and the counted time. Each watcher sits in a using block so its timers are disposed at
 * the end.
 */
using System;
using System.Threading;
using Xunit;
using Cyravo.Ngv.States;

namespace Cyravo.Ngv.States.Tests
{
    public class WatcherTests
    {
        public WatcherTests()
        {
            Timer.GlobalFreezed = false;
        }

        [Fact]
        public void WatcherSimpleReportsWhetherItsTimeoutWasReached()
        {
            using (WatcherSimple w = new WatcherSimple("w.simple", TimeSpan.FromMilliseconds(300)))
            {
                w.WatchIn();
                // An immediate WatchOut is well under 300 ms, so it returns false; after 500 ms it
                // returns true.
                Assert.False(w.WatchOut());

                w.WatchIn();
                Thread.Sleep(500);
                Assert.True(w.WatchOut());

                w.WatchIn();
                w.Abort();
                // Abort stops the timer registered under the watcher's own name.
                Assert.False(Timer.GetTimer("w.simple").Started);
            }
        }

        [Fact]
        public void ArretReprise_WatchInWithinRepriseKeepsArretCountingFromTheFirstWatchIn()
        {
            using (WatcherArretReprise w = new WatcherArretReprise("w.resume", TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(400)))
            {
                w.WatchIn();
                Thread.Sleep(100);
                Assert.False(w.WatchOut());
                Thread.Sleep(100);
                // The watcher is out after 100 ms and back in after another 100, within the 400 ms
                // Reprise. Arret does not restart, so the 500 ms timeout falls about 500 ms after
                // the first WatchIn.
                w.WatchIn();
                TimerTests.WaitFor(() => w.IsTimeoutElapsed);

                Assert.True(w.IsTimeoutElapsed);
                Assert.InRange(w.TimeoutElapsedAt - w.FirstWatchInAt, TimeSpan.FromMilliseconds(450), TimeSpan.FromMilliseconds(900));

                w.Abort();
                // Abort clears both the timeout flag and the counted time.
                Assert.False(w.IsTimeoutElapsed);
                Assert.Equal(TimeSpan.Zero, w.TimeElapsed(DateTime.Now));

                // Aborted while watched in, Arret stops and does not move the watcher to Ask.
                w.WatchIn();
                w.Abort();
                Thread.Sleep(700);
                Assert.False(w.IsTimeoutElapsed);
                Assert.Equal(TimeSpan.Zero, w.TimeElapsed(DateTime.Now));
            }
        }

        [Fact]
        public void ArretReprise_RepriseExpiringWithNoWatchInResetsBothTimers()
        {
            using (WatcherArretReprise w = new WatcherArretReprise("w.reprise", TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(200)))
            {
                w.WatchIn();
                w.WatchOut();
                Thread.Sleep(500);

                // The 200 ms Reprise ran out during the 500 ms wait with no WatchIn, which reset
                // Arret before its 1000 ms could pass.
                Assert.False(w.IsTimeoutElapsed);
                Assert.Equal(TimeSpan.Zero, w.TimeElapsed(DateTime.Now));

                // Watched in anew, Arret counts from zero again.
                w.WatchIn();
                Assert.InRange(w.TimeElapsed(DateTime.Now), TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
            }
        }
    }
}
