#define TRACE

using System;
using System.Diagnostics;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Mécanismes de surveillance (watcher) protégé contre le spam,
    /// avec un arrêt dans le temps.
    /// 
    /// Watcher 'WatchIn' lance la surveillance. Si la surveillance n'a pas retardé l'application
    /// L'arrêt du Watcher 'WatchOut' ne peut être retardé. Il est effectué au plus tard
    /// 2 x 'Arret', ramené à 'Arret' en fonction du timing 'WatchOut'.
    /// Une seconde demande espacée de l'intervalle 'Reprise' doit être émise
    /// pour retarder l'exécution de 'WatchOut'.
    /// 
    /// (voir 'Anti-Rebonds.png') 
    /// </summary>
    public class WatcherArretReprise : IWatcher, IDisposable
    {
        #region Constructors
        /// <summary>
        /// The two timers are found by name through GetTimer, under the names "&lt;name&gt;.Arret"
        /// and "&lt;name&gt;.Reprise". Two watchers with the same name would therefore share them.
        /// </summary>
        public WatcherArretReprise(string name, TimeSpan timeoutArret, TimeSpan timeourReprise)
        {
            /* Création des timers de durée de surveillance */
            m_Name = name;

            /* Création du timer d'arrêt de garde */
            TimerArret.Duration = timeoutArret;
            TimerArret.CallbackDelegate = new Timer.Callback(_OnTimeoutArret);

            /* Création du timer de gel */
            TimerReprise.Duration = timeourReprise;
            TimerReprise.CallbackDelegate = new Timer.Callback(_OnTimeoutReprise);

            string text = string.Format("<NgvStates/>: new WatcherArretReprise(Name = {0}, Arret = {1} ms, Reprise = {2} ms)", 
                                        name, (long)timeoutArret.TotalMilliseconds, (long)timeourReprise.TotalMilliseconds);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
        }

        /// <summary>
        /// An expiry of the Arret timer while in Stop means the activity lasted its full duration,
        /// so the watcher moves to Ask.
        /// </summary>
        private void _OnTimeoutArret(object obj)
        {
            lock(Timer.Lock)
            {
                string text = string.Format("<NgvStates/>: {0}.Arret: _OnTimeout called while {1}.", 
                                            Name, Enum.GetName(typeof(EWatcherState), State));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));

                if (State == EWatcherState.Stop)
                {
                    State = EWatcherState.Ask;
                }
            }
        }
        /// <summary>
        /// Reprise expired with no new WatchIn, so the interruption is taken as real and both
        /// timers are reset through Retry to Idle.
        /// </summary>
        private void _OnTimeoutReprise(object obj)
        {
            lock(Timer.Lock)
            {
                string text = string.Format("<NgvStates/>: {0}.Reprise: _OnTimeout called while {1}.", 
                                            Name, Enum.GetName(typeof(EWatcherState), State));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));

                if (State == EWatcherState.Retry)
                {
                    State = EWatcherState.Idle;
                }
            }
        }
        #endregion

        #region State machine
        private EWatcherState m_State;
        private enum EWatcherState { Idle, Stop, Retry, Ask }

        /// <summary>
        /// From Ask the only way out is Idle, which clears both timers. Ask is the state that keeps
        /// the elapsed result.
        /// </summary>
        private EWatcherState _TransitionFromAsk(EWatcherState aVenir)
        {
            EWatcherState suivant = m_State;
            if (aVenir == EWatcherState.Idle)
            {
                // Arret des timers de Garde et Gel
                TimerReprise.Reset();
                TimerArret.Reset();
                suivant = aVenir;
            }
            return suivant;
        }

        private EWatcherState _TransitionFromIdle(EWatcherState aVenir)
        {
            EWatcherState suivant = m_State;        // nous restons dans l'état actuel par défaut
            if (aVenir == EWatcherState.Stop)
            {
                // Arret is started only on leaving Idle, so it measures from the first WatchIn.
                // Brief interruptions do not restart it.
                TimerArret.Started = true;          // ET POUR DE BON !
                suivant = aVenir;                   // 'aVenir' confirmé, nous sommes dans 'Stop'
            }
            return suivant;
        }

        private EWatcherState _TransitionFromRetry(EWatcherState aVenir)
        {
            EWatcherState suivant = m_State;        // nous restons dans l'état actuel par défaut
            switch (aVenir)
            {
                case EWatcherState.Idle:
                    // Arret des timers Reprise et Garde
                    TimerReprise.Reset();
                    TimerArret.Reset();
                    suivant = aVenir;
                    break;

                // When activity resumes within Reprise, only the Reprise timer is dropped. Arret
                // keeps running with its accumulated time.
                case EWatcherState.Stop:
                    // Arret du timer Reprise
                    TimerReprise.Reset();
                    suivant = aVenir;
                    break;

                case EWatcherState.Ask:
                    suivant = aVenir;
                    break;
            }
            return suivant;
        }

        /// <summary>
        /// Stop can go to Retry (a WatchOut came before the expiry), to Ask (Arret expired) or, on
        /// Abort, to Idle, which stops the timers.
        /// </summary>
        private EWatcherState _TransitionFromStop(EWatcherState aVenir)
        {
            EWatcherState suivant = m_State;        // nous restons dans l'état actuel par défaut
            if (aVenir == EWatcherState.Retry)
            {
                TimerReprise.Started = true;
                suivant = aVenir;                   // 'aVenir' confirmé, nous sommes dans 'Retry'
            }
            else if (aVenir == EWatcherState.Ask)
            {
                suivant = aVenir;
            }
            else if (aVenir == EWatcherState.Idle)
            {
                // Arret des timers Reprise et Garde
                TimerReprise.Reset();
                TimerArret.Reset();
                suivant = aVenir;
            }

            return suivant;
        }

        private EWatcherState State
        {
            get
            {
                return m_State;
            }
            set
            {
                 // Each _TransitionFrom method returns the current state when a move is not
                 // allowed. An unchanged state therefore means the request was refused.
                 if (value != m_State) /* Passage à changement d'état */
                {
                    // Tentons une transition d'état partant de l'état actuel vers 'value'
                    EWatcherState etatSuivant; 
                    switch (m_State)
                    {
                        case EWatcherState.Idle:
                            etatSuivant = _TransitionFromIdle(value);
                            break;

                        case EWatcherState.Stop:
                            etatSuivant = _TransitionFromStop(value);
                            break;

                        case EWatcherState.Retry:
                            etatSuivant = _TransitionFromRetry(value);
                            break;

                        case EWatcherState.Ask:
                            etatSuivant = _TransitionFromAsk(value);
                            break;

                        default: // état 'violent'
                            etatSuivant = m_State;
                            break;
                    }

                    // analyse du retour de transition
                    if (etatSuivant != m_State)
                    {
                        // changement d'état spécifié validé, nous avons 'etatSuivant'
                        string text = string.Format("<NgvStates/>: {0}.State: Changing from {1} to {2}.", 
                                                    Name, 
                                                    Enum.GetName(typeof(EWatcherState), m_State),
                                                    Enum.GetName(typeof(EWatcherState), etatSuivant));
                        Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));

                        m_State = etatSuivant;
                    }
                    else
                    {
                        // changement d'état non spécifié - NOP
                        string text = string.Format("<NgvStates/>: {0}.State: Cannot change from {1} to {2}.", 
                                                    Name, 
                                                    Enum.GetName(typeof(EWatcherState), m_State),
                                                    Enum.GetName(typeof(EWatcherState), value));
                        Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));
                    }
                }
            }
        }
        #endregion

        #region IDisposable
        private bool m_IsDisposed = false; // Contrôle nécessaire aux opération de disposal 

        /// <summary>
        /// Abort runs before the timers are disposed, so a transition that succeeds can reset them
        /// while they still exist. Both timers are then removed from the shared list.
        /// </summary>
        public void Dispose()
        {
            if(!m_IsDisposed)
            {
                m_IsDisposed = true;
                this.Abort();
                TimerArret.Dispose();
                TimerReprise.Dispose();
            }
        }
        #endregion

        #region Watcher implementation
        public string Name { get { return m_Name; } }
        public DateTime FirstWatchInAt { get { return TimerArret.StartedAt; } }

        public void Abort()
        {
            lock(Timer.Lock)
            {
                string text = string.Format("<NgvStates/>: Watcher {0}: Abort requested.", Name);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));

                State = EWatcherState.Idle; // Will reset timers
            }
        }

        public TimeSpan TimeElapsed(DateTime to)
        {
            return TimerArret.TimeElapsed(to);
        }

        public void WatchIn()
        {
            lock(Timer.Lock)
            {
                string text = string.Format("<NgvStates/>: Watcher {0} WatchIn.", 
                                            Name);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));

                switch (State)
                {
                    case EWatcherState.Idle:
                        State = EWatcherState.Stop;
                        break;

                    case EWatcherState.Retry:
                        // A WatchIn during Retry cancels the interruption. It goes back to Stop
                        // while Arret is still running, or to Ask when Arret has already expired.
                        if (!TimerReprise.HasElapsed)                // en attente de reprise
                        {
                            if (!TimerArret.HasElapsed)              // 'arrêt' supposé toujours 'en cours'
                                State = EWatcherState.Stop;
                            else
                                State = EWatcherState.Ask;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A WatchOut only starts the Reprise grace period. It returns whether Arret has already
        /// expired, and it does not wait for the watcher to stop.
        /// </summary>
        public bool WatchOut()
        {
            lock(Timer.Lock)
            {
                string text = string.Format("<NgvStates/>: Watcher {0} WatchOut.", 
                                            Name);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));

                // STOP si TimerArret n'est pas écoulé
                if ((State == EWatcherState.Stop) && !TimerArret.HasElapsed )
                    State = EWatcherState.Retry; 
            }

            return this.IsTimeoutElapsed;
        }

        public bool IsTimeoutElapsed
        {
            get
            {
                return TimerArret.HasElapsed;
            }
        }

        public DateTime TimeoutElapsedAt
        {
            get
            {
                return TimerArret.HasElapsedAt;
            }
        }

        public TimeSpan Timeout
        {
            get
            {
                return TimerArret.Duration;
            }
        }
        #endregion

        #region Timers
        /// <summary>
        /// Each access goes through the locked lookup in GetTimer. After Dispose it would create a
        /// fresh timer with the same name.
        /// </summary>
        private Timer TimerArret { get { return Timer.GetTimer(TimerArretName); } }
        private string TimerArretName
        {
            get 
            {
                if (m_TimerArretName == null)
                    m_TimerArretName = string.Format("{0}.Arret", Name);
                return m_TimerArretName; 
            }
        }

        private Timer TimerReprise { get { return Timer.GetTimer(TimerRepriseName); } }
        private string TimerRepriseName
        {
            get
            {
                if (m_TimerRepriseName == null)
                    m_TimerRepriseName = string.Format("{0}.Reprise", Name);
                return m_TimerRepriseName;
            }
        }
        #endregion

        #region members
        private string m_Name;
        private string m_TimerArretName;
        private string m_TimerRepriseName;
        private System.Diagnostics.TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);
        #endregion
    }
}
