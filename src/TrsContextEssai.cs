/*
 * Context in force during Essai: it reports Essai, allows production without reporting it, and
 * freezes timers. NextTrsContext maps a requested context to a fresh replacement. It returns null
 * when Essai itself is asked for, so Trs keeps the current context and logs nothing.
 */
using System;
using System.Diagnostics;

namespace Cyravo.Ngv.States
{
    public class TrsContextEssai : ITrsContext
    {
        private TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates", TraceLevel.Warning);

        private ETrsPhase m_TrsPhase;

        #region ITrsContext Members

        public ETrsContext GetTrsContext()
        {
            return ETrsContext.Essai;
        }

        public bool IsProductionAllowed( Trs trs )
        {
            return true;
        }

        /// <summary>
        /// Admin and Methodes map to a TrsContextProduction, which reports Production. Values not
        /// listed, such as Unknown, also give null.
        /// </summary>
        public ITrsContext NextTrsContext(ETrsContext context)
        {
            {
                string comment = string.Format("<NgvStates/>: TrsContextEssai.ChangeTrsContext({0})", Enum.GetName(typeof(ETrsContext), context));
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp(comment));
            }

            ITrsContext result = null;

            switch (context)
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
            return false;
        }

        /// <summary>
        /// Read by the Trs setter to set Timer.GlobalFreezed when this context takes over.
        /// </summary>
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
