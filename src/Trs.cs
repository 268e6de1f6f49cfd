/*
 * Tracks a machine's current usage context and phase, logs each change as an event in the TRS
 * journal, and keeps named watchers that time periods of activity. Construction resets the shared
 * TrsFile for the given factory. It then rebuilds context and phase from the last journal event,
 * or builds a default and moves it to Production. Context changes go through the current
 * ITrsContext's NextTrsContext, which returns the replacement or null for no change. Watchers are
 * created with WatcherOn, driven by WatchIn and WatchOut, and read by GetTrsData, whose result
 * SetTrsPeriod turns into two journal events.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Cyravo.FrameworkCyravo.Data;

namespace Cyravo.Ngv.States
{
    /// <summary>
	/// Description résumée de Trs.
	/// </summary>
	public class Trs : IDisposable
	{
        /// <summary>
        /// Shared by all instances; its level gates every trace line written in this class, error
        /// traces included, so nothing is written when the switch is off.
        /// </summary>
        private static TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates");
		private bool m_IsDisposed;
        /// <summary>
        /// The previous context, staged by the TrsContext setter when it is replaced and implements
        /// IDisposable; it is disposed and cleared on the next read of TrsContext, under
        /// m_TrsContextLock.
        /// </summary>
        private IDisposable m_contextToDispose;
		
		/// <summary>
		/// Current context; read through the TrsContext property so that any staged previous
		/// context gets disposed first.
		/// </summary>
		private ITrsContext m_TrsContext;

        /// <summary>
        /// Current phase; restored from the journal at start-up, changed by SetTrsPhase, and
        /// switched only for a moment inside SetTrsPeriod.
        /// </summary>
        private ETrsPhase m_TrsPhase;

        private bool m_IsNominalPerformance = true;

        /// <summary>
        /// Watchers found by name with a linear scan; set to null by Dispose.
        /// </summary>
        private List<IWatcher> m_Watchers = new List<IWatcher>();

        /// <summary>
        /// Guards m_TrsContext and m_contextToDispose together inside the TrsContext property; the
        /// other methods take no lock.
        /// </summary>
        private object m_TrsContextLock = new object();
        /// <summary>
        /// One second: SetTrsPeriod writes nothing to the journal unless a period is strictly
        /// longer than this, so a period of exactly one second is ignored.
        /// </summary>
        private static TimeSpan m_MinDuree = new TimeSpan(0, 0, 1);

        #region 'tors'

        /// <summary>
        /// Throws ArgumentNullException for a null factory before any state is touched.
        /// </summary>
        public Trs(ILectraptorFactory lectraptorFactory)
		{
			_Init(lectraptorFactory);
		}

        private void _Init(ILectraptorFactory lectraptorFactory)
        {
            if (lectraptorFactory == null)
                throw new ArgumentNullException("lectraptorFactory");

            // Must come first: every later read of TrsFile.Instance in this class relies on the
            // instance reset here with the given factory.
            TrsFile.ResetInstance(lectraptorFactory);

            string stamp;

            // With no last event there is nothing to restore, so a default Unused context and
            // BonFonctionnement phase are built and logged as an error.
            if (TrsFile.Instance.LastAppendedEvent == null)
            {
                // Contexte et phase par défaut
                TrsContext = new TrsContextUnused();
                m_TrsPhase = ETrsPhase.BonFonctionnement;

                stamp = string.Format("<NgvStates/>: Trs.Init: Cannot restaure last context and phase. Initializing default context ({0}) and phase ({1}).",
                    Enum.GetName(typeof(ETrsContext), TrsContext.GetTrsContext()), Enum.GetName(typeof(ETrsPhase), GetTrsPhase()));
                Trace.WriteLineIf(m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(stamp));

                // Moves the fresh Unused context to Production through the normal path:
                // TrsContextUnused.NextTrsContext returns a TrsContextProduction, an event whose
                // previous and new phase are both BonFonctionnement is appended, and the context
                // is replaced.
                SetTrsContext(ETrsContext.Production);
            }
            else
            {
                // Recalage sur le dernier évènement du journal
                switch (TrsFile.Instance.LastAppendedEvent.Context)
                {
                    // Admin and Methodes are restored as a TrsContextProduction, which reports
                    // Production, and Pause as a TrsContextUnused, which reports Unused, so after
                    // a restart GetTrsContext can differ from the logged value. Any value not
                    // listed falls back to Production.
                    case ETrsContext.Production:
                    case ETrsContext.Admin:
                    case ETrsContext.Methodes:
                        TrsContext = new TrsContextProduction();
                        break;

                    case ETrsContext.Essai:
                        TrsContext = new TrsContextEssai();
                        break;

                    case ETrsContext.Maintenance:
                        TrsContext = new TrsContextMaintenance();
                        break;

                    case ETrsContext.Pause:
                    case ETrsContext.Unused:
                        TrsContext = new TrsContextUnused();
                        break;

                    default:
                        TrsContext = new TrsContextProduction();
                        break;
                }
                // The phase is restored as logged, whatever mapping was applied to the context.
                m_TrsPhase = TrsFile.Instance.LastAppendedEvent.Phase;

                stamp = string.Format("<NgvStates/>: Trs.Init: Restauring last known context ({0}) and phase ({1}).",
                    Enum.GetName(typeof(ETrsContext), TrsContext.GetTrsContext()), Enum.GetName(typeof(ETrsPhase), GetTrsPhase()));
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp(stamp));

                // Done only on the restore branch, after context and phase have been read from
                // LastAppendedEvent.
                TrsFile.Instance.ArchiveJournal();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Runs once: the flag is set before any work, so a second call, or one after a failure,
        /// does nothing. Exceptions are traced, not thrown.
        /// </summary>
        public void Dispose()
		{
			if( m_IsDisposed == false )
			{
				m_IsDisposed = true;

				try
				{
                    // Watchers are disposed before the context. Afterwards m_Watchers is null, so
                    // no watcher lookup may be made on a disposed instance.
                    if (m_Watchers != null)
                    {
                        foreach (IWatcher watcher in m_Watchers)
                        {
                            watcher.Dispose();
                        }
                        m_Watchers.Clear();
                        m_Watchers = null;
                    }
                    
                    // Reading TrsContext first disposes the context staged in m_contextToDispose,
                    // then the current context is disposed.
                    IDisposable iDisposableTrsContext = (TrsContext as IDisposable);
                    if( iDisposableTrsContext != null )
                        iDisposableTrsContext.Dispose();

                    // Cleared directly rather than through the setter, which would read
                    // ShouldFreezeTimers from the new value.
                    m_TrsContext = null;
				}
				catch( Exception exc )
				{
                    string warnings = "<NgvStates/>: Error while disposing: " + exc.ToString();
					Trace.WriteLineIf( m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(warnings) );
				}
			}
        }
        #endregion
        #endregion

        /// <summary>
        /// Retourne le dernier contexte d'une machine.
        /// </summary>
        public ETrsContext GetTrsContext()
        {
            // Unknown is what comes back when the context call throws, for instance once Dispose
            // has cleared the context.
            ETrsContext result = ETrsContext.Unknown;
            string warningTrq;

            try
            {
                result = TrsContext.GetTrsContext();
            }
            catch(Exception exc)
            {
                warningTrq = string.Format("<NgvStates/>: Trs.GetTrsContext(): {0}", exc.ToString());
                Trace.WriteLineIf(m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(warningTrq));
            }
            return result;
        }

        /// <summary>
        /// Retourne la donnée glanée.
        /// </summary>
        /// <param name="name">Nom du watcher</param>
        public TrsData GetTrsData(string name)
        {
            string debugTraqueur = string.Format( "<NgvStates/>: Trs.GetTrsData({0})", name);
            Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));

            // Stays null unless the named watcher exists and its timeout has elapsed, so callers
            // get data only in that case.
            TrsData result = null;

            IWatcher watcher = GetWatcher(name);
            if (watcher != null)
            {
                if (watcher.IsTimeoutElapsed)
                {
                    // Comment, phase and context come from the last journal event, and the
                    // durations and start time from the watcher. For example, a watcher with a 30
                    // s timeout read 42 s after FirstWatchInAt gives TimeElapsed 42 s and
                    // StandardTime 30 s.
                    result = new TrsData();
                    result.Comment = TrsFile.Instance.LastAppendedEvent.Comment;
                    result.Phase = TrsFile.Instance.LastAppendedEvent.Phase;
                    result.Context = TrsFile.Instance.LastAppendedEvent.Context;
                    result.TimeElapsed = watcher.TimeElapsed(DateTime.Now);
                    result.StandardTime = watcher.Timeout;
                    // SetTrsPeriod later measures the period from this TimeStamp.
                    result.TimeStamp = watcher.FirstWatchInAt;

                    debugTraqueur = string.Format("<NgvStates/>: {0}: Timeout has elapsed. Time spent is {1} s (standard delay is {2} s)",
                        name, result.TimeElapsed.TotalSeconds.ToString("F3"), result.StandardTime.TotalSeconds.ToString("F3"));

                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));
                }
                else
                {
                    debugTraqueur = string.Format("<NgvStates/>: Trs.GetTrsData({0}): Time spent is {1}s (standard delay is {2}s)",
                        watcher.Name, watcher.TimeElapsed(DateTime.Now).TotalSeconds, watcher.Timeout.TotalSeconds);

                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));
                }
            }
            else
            {
                debugTraqueur = string.Format("<NgvStates/>: Trs.GetTrsData({0}): Watcher not found. Ignored", name);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));
            }
            return result;
        }
        
        /// <summary>
        /// Retourne la dernière phase d'une machine.
        /// </summary>
        public ETrsPhase GetTrsPhase()
        {
            // A plain field read with no lock and no context call, so it still works after
            // Dispose.
            return m_TrsPhase;
        }

        /// <summary>
        /// Pas sécurisée en multi-threading !...
        /// </summary>
        internal IWatcher GetWatcher(string name)
        {
            // Linear scan with ordinal string equality; the first match wins and null is returned
            // when no watcher has the name.
            foreach (IWatcher iWatch in m_Watchers)
            {
                if (iWatch.Name == name)
                {
                    return iWatch;
                }
            }
            return null;
        }

        /// <summary>
        /// Pas sécurisée en multi-threading !...
        /// </summary>
        private IWatcher GetWatcher(string name, int tmoInSeconds, int tmo2InSeconds)
        {
            // An existing watcher of the same name is returned as it is, and the new timeout
            // arguments are not applied to it.
            IWatcher watcher = GetWatcher(name);
            if (watcher == null)
            {
                // A second timeout above zero, or exactly -1, selects WatcherArretReprise; zero or
                // any other negative value selects WatcherSimple and drops tmo2InSeconds. For
                // example, (30, 0) gives a 30 s WatcherSimple, and (30, -1) gives a
                // WatcherArretReprise whose second timeout is minus one second.
                if (tmo2InSeconds > 0 || tmo2InSeconds == -1)
                {
                    // Timers
                    TimeSpan tmo1 = new TimeSpan(0, 0, tmoInSeconds);
                    TimeSpan tmo2 = new TimeSpan(0, 0, tmo2InSeconds);

                    watcher = new WatcherArretReprise(name, tmo1, tmo2);
                }
                else
                {
                    // Timers
                    TimeSpan tmo1 = new TimeSpan(0, 0, tmoInSeconds);

                    watcher = new WatcherSimple(name, tmo1);
                }

                if (watcher != null)
                {
                    m_Watchers.Add(watcher);
                }

                // Trace
                string debugTraqueur = string.Format( "<NgvStates/>: Trs.WatcherOn({0}, {1} ms, {2} ms)", name, (tmoInSeconds*1000), (tmo2InSeconds*1000) );
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));

                return watcher;
            }


            string info = string.Format("<NgvStates/>: Trs.WatcherOn({0}, {1} ms, {2} ms): watcher already in use.", name, tmoInSeconds, tmo2InSeconds);
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(info));
            return watcher;
        }
		
        public bool IsProductionAllowed()
        {
            bool result = false;

            try
            {
                // Of TrsContextProduction, TrsContextEssai, TrsContextMaintenance and
                // TrsContextUnused, only the last answers false; a throwing call also gives false.
                result = TrsContext.IsProductionAllowed(this);

                string stamp = "<NgvStates/>: IsProductionAllowed() = " + result.ToString();
                Trace.WriteLineIf( m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(stamp) );
            }
            catch( Exception exc )
            {
                string stampTrq = "<NgvStates/>: IsProductionAllowed(): " + exc.ToString();
				Trace.WriteLineIf( m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(stampTrq) );
            }

            return result;
        }

        /// <summary>
        /// Removed before it is disposed, so the watcher can no longer be found by name during
        /// disposal; its Name is still read afterwards for the trace.
        /// </summary>
        private void RemoveWatcher(IWatcher watcher)
        {
            m_Watchers.Remove(watcher);
            watcher.Dispose();

            string debugTraqueur = string.Format( "<NgvStates/>: Watcher {0} removed.", watcher.Name );
            Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));
        }

        /// <summary>
        /// Replaces the context only when NextTrsContext returns a new one. Asking for the context
        /// already in force, or for a value no context handles such as Unknown, returns null and
        /// writes nothing.
        /// </summary>
        public void SetTrsContext(ETrsContext context)
        {
            try
            {
                DateTime time = DateTime.Now;
                ITrsContext newContext = TrsContext.NextTrsContext(context);

                if (newContext != null)
                {
                    // Journal TRS
                    TrsEvent trsEvent = new TrsEvent(time);
                    // Previous and new phase are both the current phase: a context change never
                    // changes the phase.
                    trsEvent.PreviousContext = GetTrsContext();
                    trsEvent.Context = newContext.GetTrsContext();
                    trsEvent.PreviousPhase = GetTrsPhase();
                    trsEvent.Phase = GetTrsPhase();
                    // The event is appended before the context is replaced, so if Append throws,
                    // the exception is traced and the old context stays.
                    trsEvent.Append();

                    // New context
                    TrsContext = newContext;
                }
            }
            catch( Exception exc )
            {
				string stampTrq = string.Format("<NgvStates/>: Trs.SetTrsContext({0}): {1}", Enum.GetName(typeof(ETrsContext), context), exc.ToString());
				Trace.WriteLineIf( m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(stampTrq) );
            }
        }

        /// <summary>
        /// Does nothing when trsData is null, and then the watcher is not aborted either. Otherwise
        /// it writes two journal events if more than m_MinDuree has passed since trsData.TimeStamp,
        /// then aborts the named watcher whatever the duration.
        /// </summary>
        public void SetTrsPeriod(string name, TrsData trsData)
        {
            if (trsData != null)
            {
                DateTime time = DateTime.Now;
                // Example: TimeStamp 10:00:00 and now 10:00:05 gives 5 s, so both events are
                // written. A TrsData with no TimeStamp attribute reads as DateTime.Now, gives
                // about zero and is ignored.
                TimeSpan duration = (time - trsData.TimeStamp);

                if (duration > m_MinDuree)
                {
                    string debugTraqueur = string.Format("<NgvStates/>: Trs.SetTrsPeriod({0}, [{1}, {2}, Code={3}]): {4} s",
                        name, Enum.GetName(typeof(ETrsContext), trsData.Context), Enum.GetName(typeof(ETrsPhase), trsData.Phase),
                        trsData.Code, duration.TotalSeconds.ToString("F3"));

                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));

                    // Journal TRS : Etat/Contexte - Ralenti !
                    TrsEvent trsEvent = new TrsEvent(trsData.TimeStamp);
                    // First event, back-dated to when the period began: it goes from the current
                    // context and phase to those in trsData, with empty code and comment.
                    trsEvent.PreviousContext = GetTrsContext();
                    trsEvent.Context = trsData.Context;
                    trsEvent.PreviousPhase = GetTrsPhase();

                    // The phase is switched here only so the first event records it.
                    m_TrsPhase = trsData.Phase;
                    trsEvent.Phase = GetTrsPhase();
                    trsEvent.Code = string.Empty;
                    trsEvent.Comment = string.Empty;
                    trsEvent.Append();

                    // Journal TRS : Ralenti - Etat/Contexte !
                    TrsEvent trsEvent2 = new TrsEvent(time);
                    // Second event, dated now: the mirror of the first, returning to the context
                    // and phase in force before, and carrying trsData's code and comment.
                    trsEvent2.PreviousContext = trsEvent.Context;
                    trsEvent2.Context = trsEvent.PreviousContext;
                    trsEvent2.PreviousPhase = trsEvent.Phase;

                    // Restores the phase held before the call, so the phase ends unchanged. The
                    // Trs context object is never replaced in this method; only the journal
                    // records the period.
                    m_TrsPhase = trsEvent.PreviousPhase;
                    trsEvent2.Phase = m_TrsPhase;
                    trsEvent2.Code = trsData.Code;
                    trsEvent2.Comment = trsData.Comment;

                    trsEvent2.Append();
                }
                else
                {
                    string debugTraqueur = string.Format("<NgvStates/>: Trs.SetTrsPeriod({0}, [{1}, {2}, Code={3}]): {4} s (too low, ignored)",
                        name, Enum.GetName(typeof(ETrsContext), trsData.Context), Enum.GetName(typeof(ETrsPhase), trsData.Phase),
                        trsData.Code, duration.TotalSeconds.ToString("F3"));

                    Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));
                }

                // Runs for short and long periods alike; a null or empty name skips the abort.
                if( !string.IsNullOrEmpty(name) )
                {
                    IWatcher watcher = GetWatcher(name);
                    if (watcher != null)
                    {
                        watcher.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// The context is recorded as both the previous and the new context, since only the phase
        /// moves.
        /// </summary>
        public void SetTrsPhase(ETrsPhase phase)
        {
            try
            {
                string debugTraqueur = string.Format("<NgvStates/>: Trs.SetTrsPhase({0})", Enum.GetName(typeof(ETrsPhase), phase));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(debugTraqueur));

                // Setting the phase already in force is a no-op apart from the verbose trace, so
                // no duplicate event is logged.
                if (phase != GetTrsPhase())
                {
                    // Get time
                    DateTime time = DateTime.Now;

                    // Journal TRS
                    TrsEvent trsEvent = new TrsEvent(time);

                    trsEvent.PreviousContext = TrsContext.GetTrsContext();
                    trsEvent.Context = trsEvent.PreviousContext;

                    trsEvent.PreviousPhase = GetTrsPhase();
                    // Assigned between reading PreviousPhase and Phase so the event holds both
                    // sides of the change.
                    m_TrsPhase = phase;
                    trsEvent.Phase = GetTrsPhase();
                    trsEvent.Append();
                }
            }
            catch(Exception exc)
            {
                string stampTrq = string.Format("<NgvStates/>: Trs.SetTrsPhase({0}): {1}", Enum.GetName(typeof(ETrsPhase), phase), exc.ToString());
				Trace.WriteLineIf( m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(stampTrq) );
            }	
        }

        /// <summary>
        /// Returns false if the context call throws. TrsContextProduction and TrsContextUnused
        /// answer true, while TrsContextEssai and TrsContextMaintenance answer false.
        /// </summary>
        public bool ShouldReportProduction()
        {
            bool b = false;
            try
            {
                b = TrsContext.ShouldReportProduction(this);

                string stamp = "<NgvStates/>: ShouldReportProduction() = " + b.ToString();
                Trace.WriteLineIf( m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(stamp) );
            }
            catch(Exception exc)
            {
                string stampTrq = "<NgvStates/>: ShouldReportProduction(): " + exc.ToString();
				Trace.WriteLineIf( m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(stampTrq) );
            }
            return b;
        }

		#region Static Methods
        /// <summary>
        /// Static pass-through to TrsFile; it needs no Trs instance.
        /// </summary>
        public static string TrsFilePathByDate(System.DateTime dateUtc)
        {
            return TrsFile.TrsFilePathByDate(dateUtc);
        }
		#endregion
		
		#region Properties

        public ITrsContext TrsContext
        {
            get 
            {
                // The replaced context is disposed here, on the first read after a change, not in
                // the setter. Because it is cleared inside the lock, two readers cannot both
                // dispose it.
                lock (m_TrsContextLock)
                {
                    if (m_contextToDispose != null)
                    {
                        m_contextToDispose.Dispose();
                        m_contextToDispose = null;
                    }
                }
				
                return m_TrsContext;
            }
            set 
			{
				lock (m_TrsContextLock)
				{
                    // Assigning the same instance again stages nothing, so that instance is not
                    // disposed. A replaced context that is not IDisposable stages null.
                    if (m_TrsContext != value)
					{
                        m_contextToDispose = (m_TrsContext as IDisposable);
					}
					m_TrsContext = value;
                    // Global timer freezing follows the new context: it is false for
                    // TrsContextProduction and true for Essai, Maintenance and Unused. The new
                    // value must not be null, since its property is read here.
                    Timer.GlobalFreezed = m_TrsContext.ShouldFreezeTimers;
				}
			}
        }

        public bool IsNominalPerformance
        {
            get { return m_IsNominalPerformance; }
            set { m_IsNominalPerformance = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Unknown names are ignored.
        /// </summary>
        public void WatcherOff( string name )
        {
            IWatcher watcher = GetWatcher( name );

            if (watcher != null)
            {
                RemoveWatcher(watcher);
            }
        }

        /// <summary>
        /// Creates a watcher only if the name is free; the private GetWatcher overload picks its
        /// type from the two timeouts.
        /// </summary>
        public void WatcherOn( string name, int tmoInSeconds, int tmo2InSeconds, bool mustWarn )
        {
            GetWatcher(name, tmoInSeconds, tmo2InSeconds);
        }

        /// <summary>
        /// Does nothing when no watcher has this name.
        /// </summary>
        public void WatchIn( string name )
        {
            IWatcher watcher = GetWatcher(name);
            if(watcher != null)
            {
                watcher.WatchIn();
            }
        }

        /// <summary>
        /// False when the name is unknown; otherwise whatever the watcher's WatchOut returns.
        /// </summary>
        public bool WatchOut( string name )
        {
            bool isTimeout = false;
            IWatcher watcher = GetWatcher(name);
            if(watcher != null)
            {
                isTimeout = watcher.WatchOut();
            }
            return isTimeout;
        }
        #endregion
	}
}
