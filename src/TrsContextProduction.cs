/*
 * Context for normal production: it reports Production and both allows and reports production.
 * Unlike the Essai, Maintenance and Unused contexts, it leaves timers running. It implements
 * IDisposable, so Trs disposes it after it is replaced, though Dispose only sets a flag.
 * NextTrsContext returns a new context for Essai, Maintenance, Pause or Unused, and null for
 * Production, Admin, Methodes or values not listed.
 */
using System;
using System.Diagnostics;

namespace Cyravo.Ngv.States
{
	/// <summary>
	/// Description résumée de TrsContextProduction.
	/// </summary>
    public class TrsContextProduction : ITrsContext, IDisposable
    {
        private TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);

        private ETrsPhase m_TrsPhase;

        private static TimeSpan m_MinDuree = new TimeSpan(0, 0, 1);

        private bool m_IsDisposed;

        # region ITrsContext Members

        #region IDisposable Members

        /// <summary>
        /// Only records that disposal happened; a second call has no effect.
        /// </summary>
        public void Dispose()
        {
            if( m_IsDisposed == false )
            {
                m_IsDisposed = true;
            }
        }

        #endregion

        public ETrsContext GetTrsContext()
        {
            return ETrsContext.Production;
        }

        public bool IsProductionAllowed(Trs trs)
        {
            return true;
        }

        public ITrsContext NextTrsContext(ETrsContext context)
        {
            {
                string comment = string.Format("<NgvStates/>: TrsContextProduction.ChangeTrsContext({0})", Enum.GetName(typeof(ETrsContext), context));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(comment));
            }

            ITrsContext result = null;

            // Admin and Methodes count as already being in this context, so asking for them
            // changes nothing and logs no event.
            switch(context)
            {
                case ETrsContext.Production:
                case ETrsContext.Admin:
                case ETrsContext.Methodes:
                    {
                        break;
                    }
                case ETrsContext.Essai:
                    {
                        result = new TrsContextEssai();
                        break;
                    }
                case ETrsContext.Maintenance:
                    {
                        result = new TrsContextMaintenance();
                        break;
                    }
                case ETrsContext.Pause:
                case ETrsContext.Unused:
                    {
                        result = new TrsContextUnused();
                        break;
                    }
            }
            return result;
        }

        public bool ShouldReportProduction(Trs trs)
        {
            return true;
        }

        public bool ShouldFreezeTimers
        {
            get 
            { 
                return false;
            }
        }
        #endregion
    }
}
