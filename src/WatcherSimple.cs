/*
 * Watches one span with a single registry Timer that has the watcher's own name. WatchIn starts
 * it, WatchOut stops it and reports whether the timeout was reached, and Abort resets it. Each
 * member fetches the timer from the registry by name every time, so watchers that share a name
 * drive one timer.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.Ngv.States
{
    /* Watcher impleémentation utilisant un arrêt temporisé, 
       retriggerable en tout temps par debut de supervision */
    public class WatcherSimple : IWatcher, IDisposable
    {
        #region Constructors
        public WatcherSimple(string name, TimeSpan timeout)
        {
            m_Name = name;
            // If a timer with this name already exists, this replaces its duration.
            LeTimer.Duration = timeout;

            string text = string.Format("<NgvStates/>: new WatcherSimple({0}, {1} ms)",
                                            Name, (long)timeout.TotalMilliseconds);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
        }
        #endregion

        #region IDisposable
        private bool m_IsDisposed = false; // Contrôle nécessaire aux opération de disposal 

        public void Dispose()
        {
            if(!m_IsDisposed)
            {
                m_IsDisposed = true;
                this.Abort();
                // Disposing the timer also removes it from the registry. A later use of this
                // watcher would create a fresh timer with Duration MaxValue.
                this.LeTimer.Dispose();
            }
        }
        #endregion

        #region Watcher implementation
        public string Name { get { return m_Name; } }
        public DateTime FirstWatchInAt { get { return LeTimer.StartedAt; } }

        public void Abort()
        {
            string text = string.Format("<NgvStates/>: Watcher {0} Abort requested.", Name);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
            LeTimer.Reset(); // stops and clears the timer, so an aborted watch holds no data
        }

        public TimeSpan TimeElapsed(DateTime to)
        {
            return LeTimer.TimeElapsed(to);
        }

        public void WatchIn()
        {
            string text = string.Format("<NgvStates/>: Watcher {0} WatchIn.", Name);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));

            // Has no effect while the timer is already started, so a repeated WatchIn keeps the
            // first start. After a WatchOut, the next WatchIn resets the count.
            LeTimer.Started = true;
        }

        public bool WatchOut()
        {
            string text = string.Format("<NgvStates/>: Watcher {0} WatchOut.", Name);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));

            // Stopping keeps HasElapsed, so the return value tells whether the timeout was reached
            // during this watch.
            LeTimer.Started = false;
            return this.IsTimeoutElapsed;
        }

        public bool IsTimeoutElapsed { get { return LeTimer.HasElapsed; } }
        public DateTime TimeoutElapsedAt { get { return LeTimer.HasElapsedAt; } }
        public TimeSpan Timeout { get { return LeTimer.Duration; } }
        #endregion

        #region Members and internals
        private Timer LeTimer { get { return Timer.GetTimer(Name);} }

        private string m_Name;
        private System.Diagnostics.TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);
        #endregion
    }
}
