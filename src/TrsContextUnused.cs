/*
 * Context for an idle machine, also used for Pause. It reports Unused, refuses production, still
 * answers true to ShouldReportProduction, and freezes timers. NextTrsContext returns a new context
 * for every target except Pause, Unused and values not listed, which give null.
 */
using System;
using System.Diagnostics;

namespace Cyravo.Ngv.States
{
	public class TrsContextUnused : ITrsContext
    {
        private TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);

        private ETrsPhase m_TrsPhase;

        #region ITrsContext Members

        public ETrsContext GetTrsContext()
		{
            return ETrsContext.Unused;
		}

		public bool IsProductionAllowed( Trs trs )
		{
			return false;
		}

        public ITrsContext NextTrsContext(ETrsContext context)
		{
            {
                string comment = string.Format("<NgvStates/>: TrsContextUnused.ChangeTrsContext({0})", Enum.GetName(typeof(ETrsContext), context));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(comment));
            }

            ITrsContext result = null;

			switch(context)
			{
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
						result = new TrsContextMaintenance();
						break;
					}
				case ETrsContext.Pause:
				case ETrsContext.Unused:
					{
						break;
					}
			}
			return result;
		}

		/// <summary>
		/// Unlike IsProductionAllowed, this answers true, so Trs.ShouldReportProduction is true in
		/// this context.
		/// </summary>
		public bool ShouldReportProduction(Trs trs)
		{
			return true;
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
