/*
 * Tests the named Timer through its static registry, where one instance is kept per name until
 * DeleteTimer drops it. A started timer with a Duration calls back with its name and sets
 * HasElapsed, and Freezed, GlobalFreezed and AbortAllTimers pause or stop its counting. Each test
 * gives its timers their own names and deletes them before it ends, because the registry outlives
 * the test. Waits go through WaitFor, which polls, rather than fixed sleeps.
 */
using System;
using System.Threading;
using Xunit;
using Cyravo.Ngv.States;

// Timer keeps one static list and the TRS journal is a singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyravo.Ngv.States.Tests
{
    public class TimerTests
    {
        // The timers' expiries run on the thread pool: with a test thread asleep on a two-core
        // machine, the pool's few threads would make them late.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RaiseThreadPool()
        {
            // With a minimum of eight worker and eight I/O threads, the pool can start that many
            // threads at once instead of adding them slowly while queued callbacks wait.
            ThreadPool.SetMinThreads(8, 8);
        }

        public TimerTests()
        {
            // GlobalFreezed is static, and TrsTests shows that a Maintenance context leaves it
            // set, so timers made here would start frozen.
            Timer.GlobalFreezed = false;
        }

        /// <summary>
        /// Polls every 10 ms until the condition holds or ms milliseconds have passed. It never
        /// fails on timeout, so callers assert the condition afterwards.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(10);
        }

        [Fact]
        public void NamedTimerCountsDownCallsBackAndResets()
        {
            // The first call makes the timer, and a later call with the same name returns that
            // same instance.
            Timer t = Timer.GetTimer("t.named");
            Assert.Same(t, Timer.GetTimer("t.named"));
            string called = null;
            t.Duration = TimeSpan.FromMilliseconds(200);
            // The callback gets the timer's name as an object, hence the cast.
            t.CallbackDelegate = name => called = (string)name;

            t.Started = true;
            // Just after Started, the 200 ms have not run yet.
            Assert.False(t.HasElapsed);
            WaitFor(() => called != null);

            Assert.Equal("t.named", called);
            Assert.True(t.HasElapsed);
            // The span from start to expiry should be close to the 200 ms Duration; the bounds are
            // wide so a busy machine does not fail the test.
            Assert.InRange(t.HasElapsedAt - t.StartedAt, TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(2));
            Assert.True(t.TimeElapsed(DateTime.Now) >= TimeSpan.FromMilliseconds(200));

            // Reset stops the timer, clears HasElapsed and brings the counted time back to zero.
            t.Reset();
            Assert.False(t.Started);
            Assert.False(t.HasElapsed);
            Assert.Equal(TimeSpan.Zero, t.TimeElapsed(DateTime.Now));

            // Once deleted, the name is free and GetTimer makes a new instance; the second
            // DeleteTimer removes that new instance so it does not reach other tests.
            Timer.DeleteTimer("t.named");
            Assert.NotSame(t, Timer.GetTimer("t.named"));
            Timer.DeleteTimer("t.named");

            // With no Duration set, a timer only counts.
            Timer unset = Timer.GetTimer("t.unset");
            unset.Started = true;
            Assert.False(unset.HasElapsed);
            // A time one millisecond ahead shows the timer counting from its start, even though it
            // never expires.
            Assert.True(unset.TimeElapsed(DateTime.Now.AddMilliseconds(1)) > TimeSpan.Zero);
            Timer.DeleteTimer("t.unset");
        }

        [Fact]
        public void FreezedKeepsCountedTimeAndResumesWithWhatRemained()
        {
            Timer t = Timer.GetTimer("t.freeze");
            t.Duration = TimeSpan.FromMilliseconds(400);
            t.Started = true;
            Thread.Sleep(150);
            // The timer is frozen after about 150 of its 400 ms. It then neither expires nor adds
            // counted time during a 500 ms sleep, which is longer than the whole Duration.
            t.Freezed = true;
            TimeSpan counted = t.TimeElapsed(DateTime.Now);
            Thread.Sleep(500);

            Assert.False(t.HasElapsed);
            Assert.Equal(counted, t.TimeElapsed(DateTime.Now));

            t.Freezed = false;
            // unfreezedAt is read after the setter, so the measured remainder can only come out
            // shorter; the 380 ms bound still tells it apart from 400 ms.
            DateTime unfreezedAt = DateTime.Now;
            WaitFor(() => t.HasElapsed);
            Assert.True(t.HasElapsed);
            // What remained was about 250 ms, not the whole 400 ms.
            Assert.InRange(t.HasElapsedAt - unfreezedAt, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(380));
            Timer.DeleteTimer("t.freeze");
        }

        [Fact]
        public void GlobalFreezedFreezesEveryTimerAndAbortAllTimersStopsThem()
        {
            Timer running = Timer.GetTimer("t.global");
            running.Duration = TimeSpan.FromMilliseconds(300);
            running.Started = true;

            // Setting the global flag freezes the running timer and also a timer made while the
            // flag is set.
            Timer.GlobalFreezed = true;
            Timer made = Timer.GetTimer("t.global.made");
            Assert.True(running.Freezed);
            Assert.True(made.Freezed);
            // 500 ms is longer than the 300 ms Duration, so a HasElapsed that is still false
            // proves the freeze held.
            Thread.Sleep(500);
            Assert.False(running.HasElapsed);

            // Clearing the flag unfreezes both timers, and the running one goes on to expire.
            Timer.GlobalFreezed = false;
            Assert.False(made.Freezed);
            WaitFor(() => running.HasElapsed);
            Assert.True(running.HasElapsed);

            made.Duration = TimeSpan.FromSeconds(10);
            made.Started = true;
            // Setting AbortAllTimers stops both timers, including one with 10 s still to run.
            Timer.AbortAllTimers = true;
            Assert.False(running.Started);
            Assert.False(made.Started);
            Timer.DeleteTimer("t.global");
            Timer.DeleteTimer("t.global.made");
        }

        [Fact]
        public void StoppingAFrozenTimerKeepsItsCountedTime()
        {
            Timer t = Timer.GetTimer("t.stopfrozen");
            t.Duration = TimeSpan.FromSeconds(10);
            t.Started = true;
            Thread.Sleep(300);
            t.Freezed = true;
            Thread.Sleep(500);
            t.Started = false;

            // About 300 ms were counted before the freeze and 500 ms were spent frozen; stopping
            // keeps the 300 ms and adds nothing for the frozen time.
            Assert.InRange(t.TimeElapsed(DateTime.Now), TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(600));
            Timer.DeleteTimer("t.stopfrozen");
        }
    }
}
