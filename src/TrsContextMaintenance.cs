/*
 * Context in force during maintenance: it reports Maintenance, allows production without reporting
 * it, and freezes timers. NextTrsContext returns a new context for Production, Admin, Methodes,
 * Essai, Pause or Unused. It returns null for Maintenance or any value not listed, which Trs
 * treats as no change.
 */
using System;
using System.Diagnostics;

namespace Cyravo.Ngv.States
{
	public class TrsContextMaintenance : ITrsContext
	{
        private TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);

		private ETrsPhase	m_TrsPhase;
        
        #region ITrsContext Members
		
		public ETrsContext GetTrsContext()
		{
			return ETrsContext.Maintenance;
		}

		public bool IsProductionAllowed( Trs trs )
		{
			return true;
		}

		public ITrsContext NextTrsContext(ETrsContext context)
		{
            {
				string comment = string.Format("<NgvStates/>: TrsContextMaintenance.SetTrsContext({0})",Enum.GetName(typeof(ETrsContext), context));
				Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(comment) );
			}

			ITrsContext result = null;

			switch(context)
			{
				// These three requested values share one target class, so a switch to Admin is
				// logged as Production.
				case ETrsContext.Production:
				case ETrsContext.Admin:
				case ETrsContext.Methodes:
				{
					result = new TrsContextProduction();
					break;
				}
				case ETrsContext.Essai:
				{
					result = new TrsContextEssai();
					break;
				}
				case ETrsContext.Maintenance:
				{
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
			return false;
		}

        public bool ShouldFreezeTimers
        {
            get 
            { 
                return true;
            }
        }
        #endregion
    }
}
