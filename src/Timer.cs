/*
 * Keeps a process-wide registry of named one-shot timers, each counting time across start, freeze
 * and stop and calling a user delegate once its duration has been counted. GetTimer returns the
 * timer for a name, or creates it, so every caller asking for the same name shares one instance. A
 * System.Threading.Timer is armed only while a timer is started and unfrozen, with whatever
 * duration is left after the spans already counted; freezing adds the current span to the total
 * and disarms it. One static lock guards every timer's state, and the fire handler holds it while
 * it calls the user delegate. Starting a stopped timer always resets it first.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Instances exist only through GetTimer. Once created, a timer stays in the shared list until
    /// DeleteTimer or Dispose removes it.
    /// </summary>
    public class Timer : IDisposable
    {
        #region Constructors
        /// <summary>
        /// The caller holds the list lock. Reset takes the same lock again, which Monitor allows on
        /// one thread.
        /// </summary>
        private Timer(string name)
        {
            /* Initialisation des membres privés */
            m_Name = name;
            m_Duration = TimeSpan.MaxValue;
            m_HasElapsed = false;
            m_CallbackDelegate = null;

            m_TimerObject = new object();

            m_Started = false;
            // A timer created while a global freeze is on starts frozen. A later start then only
            // marks it started until the freeze is lifted.
            m_Freezed = GlobalFreezed;

            /* Création du timer système avec le délégué et le timer start, dt */
            TimerCallback timerDelegate = new TimerCallback(_OnTmoElapsed);
            // Created disarmed, with Infinite as both due time and period. It fires only when the
            // Freezed setter arms it, and then only once.
            m_SystemTimer = new System.Threading.Timer(timerDelegate, m_TimerObject, Timeout.Infinite, Timeout.Infinite);
            // m_Started is still false here, so the Started = false inside Reset does nothing. The
            // call only clears the count and sets the date fields to MaxValue.
            Reset();
        }

        /// <summary>
        /// The lookup and the insert run under one lock, so two threads asking for a new name at
        /// the same time get the same instance.
        /// </summary>
        public static Timer GetTimer(string name)
        {
            Timer t = null;
            lock (m_ListLocker)
            {
                t = _FindTimer(name);
                if (t == null)
                    t = _AddTimer(name);
            }
            return t;
        }

        /// <summary>
        /// The timer is removed from the list before Dispose runs. When Dispose then calls
        /// DeleteTimer, it finds nothing to remove.
        /// </summary>
        public static void DeleteTimer(string name)
        {
            lock (m_ListLocker)
            {
                Timer t = _FindTimer(name);
                if (t != null)
                {
                    // Remove from list
                    m_Liste.Remove(t);

                    // Dispose the system timer, hence remove the thread
                    t.Dispose();
                }
            }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// m_IsDisposed is set first. Dispose(true) calls DeleteTimer, which finds this timer and
        /// calls Dispose again, and the flag turns that nested call into a no-op.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!m_IsDisposed)
            {
                m_IsDisposed = true;
                if (disposing)
                {
                    // Clean other referent managed objects
                    lock (m_ListLocker)
                    {
                        if (m_SystemTimer != null)
                            m_SystemTimer.Dispose();

                        // Remove the timer from the timer list
                        DeleteTimer(Name);
                    }
                }

                /* Cancels reference to object to be disposed */
                m_CallbackDelegate = null;

                m_SystemTimer = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);   // Suppresses finalisation if called by client
        }
        /// <summary>
        /// Runs only the release of references. Taking locks or touching the list is left to
        /// Dispose(true).
        /// </summary>
        ~Timer()
        {
            Dispose(false);              // Must be executed if called by GC :
        }
        #endregion

        #region Properties
        public string Name
        {
            get { return m_Name; }
        }
        public bool Started
        {
            set
            {
                lock (m_ListLocker)
                {
                    if (value && !m_Started)
                    {
                        Reset();
                        m_Started = value;
                        // While frozen, starting only marks the timer started and stamps
                        // StartedAt. Counting and arming wait for the next unfreeze.
                        if(!Freezed)
                        {
                            // Not waiting to start
                            m_Freezed = true;
                            // Setting m_Freezed to true and then clearing Freezed runs the
                            // unfreeze branch with m_Started already true. That branch stamps
                            // m_LastStartAt and arms the system timer for the full Duration,
                            // because Reset has just zeroed the count.
                            Freezed = false;
                            m_StartedAt = m_LastStartAt;
                        }
                        else
                            m_StartedAt = DateTime.Now;
                    }
                    else if (!value && m_Started)
                    {
                        // A running timer first goes through Freezed = true while m_Started is
                        // still true, so that it adds its last span and disarms the system timer,
                        // and ends with m_Freezed left false. A frozen timer did both when it was
                        // frozen, so it keeps its counted time and stays frozen.
                        if(!Freezed)
                        {
                            // Stop and freeze
                            Freezed = true;
                            m_Freezed = false;
                        }
                        m_Started = value;
                        // Stamped on every stop, but read only by the private EndedAt.
                        m_EndedAt = DateTime.Now;
                    }
                }
            }
            get { return m_Started; }
        }
        public bool Freezed
        {
            set
            {
                lock (m_ListLocker)
                {
                    if (value && !m_Freezed)
                    {
                        /* Gel du timer, il passe de 'startable' à 'non startable'.
                           Il cumule le temps écoulé quand il était 'startable'.
                           Il convient donc de surveiller souvent son temps écoulé, 
                           l'outil "timer.timeelapsed" est donc exposé. */
                        if (m_Started)
                        {
                            // Adds the span since the last start or unfreeze. For example, a timer
                            // started at 10:00:00.000 and frozen at 10:00:03.000 adds 3000 ms.
                            m_LastElapsedDuration += (DateTime.Now - m_LastStartAt);
                            long elapsed = (long)m_LastElapsedDuration.TotalMilliseconds;
                            if (!HasElapsed)
                            {
                                // Disarms the system timer so it does not fire while frozen. The
                                // remaining time is worked out again on unfreeze.
                                m_SystemTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                // A negative Duration is treated as an infinite delay. Such a
                                // timer is never armed and only counts time.
                                if (Duration >= TimeSpan.Zero)
                                {
                                    long remains = (long)(Duration - m_LastElapsedDuration).TotalMilliseconds;
                                    string text = string.Format("<NgvStates/>: Timer {0} freezed after counting {1} ms; {2} ms remaining",
                                                                Name, elapsed, remains);
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                                }
                                else
                                {
                                    string text = string.Format("<NgvStates/>: Timer {0} freezed after counting {1} ms; infinite delay remaining",
                                                                Name, elapsed);
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                                }
                            }
                            else
                            {
                                // After it has elapsed, the system timer has already fired its
                                // single shot, so there is nothing to disarm and only the count
                                // grows.
                                string text = string.Format("<NgvStates/>: Timer {0} freezed while elapsed, cumulating {1} ms while not Freezed.",
                                                            Name, elapsed);
                                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                            }
                        }
                        else
                        {
                            // Freezing a stopped timer only sets the flag.
                            string text = string.Format("<NgvStates/>: Timer {0} freezed. This has no effect because it is not Started.", 
                                                        Name);
                            Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));                        
                        }

                        // Let's freeze
                        m_Freezed = value;
                    }
                    else if (!value && m_Freezed)
                    {
                        if (m_Started)
                        {
                            // Opens a new counting span. TimeElapsed adds the time since this
                            // stamp to the stored total.
                            m_LastStartAt = DateTime.Now;
                            if (!HasElapsed)
                            {
                                if (Duration >= TimeSpan.Zero)
                                {
                                    // Worked example: Duration 5000 ms with 3000 ms already
                                    // counted arms a 2000 ms due time. If the count exceeds
                                    // Duration, for instance after Duration was shortened, the
                                    // clamp arms 0 ms and the timer fires at once.
                                    TimeSpan delta = Duration - m_LastElapsedDuration;
                                    if (delta < TimeSpan.Zero)
                                        delta = TimeSpan.Zero;

                                    // A due time beyond the system timer's range (about 49.7 days),
                                    // such as the default TimeSpan.MaxValue, leaves it unarmed, so
                                    // the timer only counts.
                                    long remains = (long)delta.TotalMilliseconds;
                                    m_SystemTimer.Change(remains > 4294967294 ? Timeout.Infinite : remains, Timeout.Infinite);  // change 'duetime', set 'period' to dont't care
                                    string text = string.Format("<NgvStates/>: Timer {0} unfreezed, {1} ms remaining.",
                                                                Name, remains);
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                                }
                                else
                                {
                                    string text = string.Format("<NgvStates/>: Timer {0} unfreezed, infinite delay remaining.",
                                                                Name);
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                                }
                            }
                            else
                            {
                                // Counting resumes, but the system timer is not armed again, so
                                // the callback is not repeated.
                                long elapsed = (long)m_LastElapsedDuration.TotalMilliseconds;
                                string text = string.Format("<NgvStates/>: Timer {0} unfreezed while elapsed, cumulating {1} ms while not Freezed.",
                                                            Name, elapsed);
                                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                            }
                        }
                        else
                        {
                            string text = string.Format("<NgvStates/>: Timer {0} unfreezed. This has no effect because it is not Started.", 
                                                        Name);
                            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));                        
                        }
                        m_Freezed = value;
                    }
                    else
                    {
                        // Setting the current value does nothing apart from a verbose trace.
                        string text = string.Format("<NgvStates/>: Timer {0}: Freezed was already '{1}', no action taken.", 
                                                    Name, value);
                        Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));                        
                    }
                }
            }
            get { return m_Freezed; }
        }
        public TimeSpan Duration
        {
            get { return m_Duration; }
            set
            {
                lock (m_ListLocker)
                {
                    // The new value does not re-arm a running timer; it takes effect at the next
                    // start or unfreeze. For example, after 3 s of a 10 s run, setting 1 s still
                    // fires at 10 s, while a freeze and unfreeze would arm 0 ms.
                    m_Duration = value;
                }
            }
        }
        public bool HasElapsed
        {
            get { return m_HasElapsed; }
        }
        /// <summary>
        /// Holds MaxValue from Reset until the timer fires.
        /// </summary>
        public DateTime HasElapsedAt
        {
            get { return m_HasElapsedAt; }
        }
        /// <summary>
        /// Holds MaxValue from Reset until the next start. A start while frozen stamps the start
        /// time itself, not the time of the later unfreeze.
        /// </summary>
        public DateTime StartedAt
        {
            get { return m_StartedAt; }
        }
        /// <summary>
        /// Start of the current counting span. Reset does not clear it.
        /// </summary>
        public DateTime RestartedAt
        {
            get { return m_LastStartAt; }
        }
        private DateTime EndedAt
        {
            get { return m_EndedAt; }
        }
        /// <summary>
        /// Set under the list lock and read under it by the fire handler, so a change never races a
        /// callback in progress.
        /// </summary>
        public Callback CallbackDelegate
        {
            set
            {
                lock (m_ListLocker)
                {
                    m_CallbackDelegate = value;
                }
            }
            get { return m_CallbackDelegate; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Stops the timer first, so a running timer adds its last span and is disarmed, and only
        /// then clears the count, the elapsed flag and the dates. The Freezed flag is kept.
        /// </summary>
        public void Reset()
        {
            lock (m_ListLocker)
            {
                Started = false;
                m_HasElapsed = false;
                m_LastElapsedDuration = TimeSpan.Zero;
                m_HasElapsedAt = DateTime.MaxValue;
                m_StartedAt = DateTime.MaxValue;
                m_EndedAt = DateTime.MaxValue;

                string text = string.Format("<NgvStates/>: Timer {0} reset.", Name);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
            }
        }

        /// <summary>
        /// A running, unfrozen timer returns the stored total plus (to - m_LastStartAt). For
        /// example, 3000 ms stored and a span started 500 ms before to gives 3500 ms. Frozen or
        /// stopped timers return the stored total.
        /// </summary>
        public TimeSpan TimeElapsed(DateTime to)
        {
            TimeSpan ts = TimeSpan.Zero;
            lock (m_ListLocker)
            {
                if (Freezed)
                    ts = m_LastElapsedDuration;
                else if (Started)
                    ts = m_LastElapsedDuration + (to - m_LastStartAt);
                else
                    ts = m_LastElapsedDuration;
            }
            return ts;
        }
        #endregion

        #region Internals
        private DateTime Min(DateTime t1, DateTime t2)
        {
            DateTime dt;
            if (t1 >= t2)
                dt = t1;
            else
                dt = t2;
            return dt;
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the system timer fires.
        /// </summary>
        private void _OnTmoElapsed(object obj)
        {
            lock (m_ListLocker)
            {
                // Only the key object this timer gave its own system timer is accepted.
                if (obj == m_TimerObject)
                {
                    // Marks the timer elapsed once per start. A fire that reaches here after a
                    // stop or after it has already elapsed is only traced as a warning.
                    if (Started && !m_HasElapsed)
                    {
                        /* Timer elapsed */
                        m_HasElapsedAt = DateTime.Now;
                        m_HasElapsed = true;

                        if (m_CallbackDelegate != null)
                        {
                            string text = string.Format("<NgvStates/>: Timer {0} has elapsed. Calling user.", Name);
                            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                            // The delegate runs while the shared lock is held. It may call back
                            // into any Timer on this thread, because the lock can be re-entered,
                            // but every other thread using any timer waits until it returns.
                            try
                            {
                                // The delegate receives the timer's name.
                                m_CallbackDelegate(Name);
                                text = string.Format("<NgvStates/>: Timer {0}: Back from user call", Name);
                                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));
                            }
                            catch (Exception e)
                            {
                                text = string.Format("<NgvStates/>: Timer {0} Callback: {1}", Name, e.ToString());
                                // Catching the exception keeps it from escaping the thread-pool
                                // callback, where an unhandled exception would end the process.
                                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp(text));
                            }
                        }
                        else
                        {
                            string text = string.Format("<NgvStates/>: Timer {0} has elapsed. No user call requested.", Name);
                            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
                        }
                    }
                    else
                    {
                        string text = string.Format("<NgvStates/>: Timer {0} unexpected trigger: Started = '{1}'; HasElapsed = '{2}'.",
                                                    Name, Started, m_HasElapsed);
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(text));
                    }
                }
            }
        }

        /// <summary>
        /// The caller must hold m_ListLocker. Names are matched with case-sensitive string
        /// equality, the first match is returned, and null is returned if there is none.
        /// </summary>
        private static Timer _FindTimer(string name)
        {
            Timer t = null;
            foreach (Timer tmr in m_Liste)
            {
                if (tmr.Name == name)
                {
                    t = tmr;
                    break;
                }
            }

            return t;
        }

        /// <summary>
        /// The caller must hold m_ListLocker, and GetTimer checks first that the name is not
        /// already listed.
        /// </summary>
        private static Timer _AddTimer(string name)
        {
            /* Création du timer */
            Timer pTimer = new Timer(name);

            if (pTimer != null)
                m_Liste.Add(pTimer);

            return pTimer;
        }
        #endregion

        #region Delegate
        /// <summary>
        /// The parameter is the elapsed timer's Name.
        /// </summary>
        public delegate void Callback(object obj);   // declare the wanted void signature
        #endregion

        #region Statics
        /// <summary>
        /// Exposes the shared lock so that callers can run several timer operations as one atomic
        /// step.
        /// </summary>
        internal static object Lock { get { return m_ListLocker; } }

        /// <summary>
        /// Applies the flag to every listed timer, and new timers take it on from the constructor.
        /// A timer that is already in the requested state is left unchanged.
        /// </summary>
        public static bool GlobalFreezed
        {
            set
            {
                lock (m_ListLocker)
                {
                    m_GlobalFreezed = value;
                    foreach (Timer t in m_Liste)
                        t.Freezed = m_GlobalFreezed;
                }
            }
            get { return m_GlobalFreezed; }
        }

        /// <summary>
        /// The assigned value is not read. Any assignment stops each listed timer, keeping its
        /// counted time.
        /// </summary>
        public static bool AbortAllTimers
        {
            set
            {
                lock (m_ListLocker)
                {
                    foreach (Timer t in m_Liste)
                        t.Started = false;
                }
            }
        }
        #endregion

        #region Fiels
        // Locker pour acces à la liste
        private static object m_ListLocker = new object();

        // Etat du GlobalFreeze
        private static bool m_GlobalFreezed = false;

        // la liste des timers connues
        private static List<Timer> m_Liste = new List<Timer>();

        // Scope de tracabilité
        private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgvStates");

        // Objet servant de clé à l'identification du timer
        private object m_TimerObject;

        // Contrôle nécessaire aux opération de Dispose
        private bool m_IsDisposed = false;

        // Nom de cet instance (doit être unique pour cette app)
        private string m_Name;

        // Etat de ce timer (started or not)
        private bool m_Started;

        // Etat du gel du timer - gelé si true
        private bool m_Freezed;

        // Durée de comptage
        private TimeSpan m_Duration;

        // Raised by elapsed
        private bool m_HasElapsed;

        // elapsed at :
        private DateTime m_HasElapsedAt;

        // started or restarted after freeze, whith this order m_StartedAt <= m_LastStartAt
        private DateTime m_StartedAt;
        /// <summary>
        /// Set on each unfreeze while started, including the unfreeze done by a start.
        /// </summary>
        private DateTime m_LastStartAt;

        // ended at
        private DateTime m_EndedAt;

        // Appellé à la fin de la durée de comptage (peut être null)
        private Callback m_CallbackDelegate = null;

        // Timer système associée
        private System.Threading.Timer m_SystemTimer;

        // somme des durées calculées entre StartedAt et EndedAt, à chaque changement d'état de Start vers Stop
        private TimeSpan m_LastElapsedDuration;
        #endregion
    }
}
