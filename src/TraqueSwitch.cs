using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Cyravo.Ngv.Traqueur
{
    /// <summary>
    /// Switches de traçabilité nommés. One TraceSwitch per name, shared by every caller, so that
    /// raising the level of "NgvStates" once raises it for the whole library.
    /// </summary>
    public static class TraqueSwitch
    {
        #region Methods
        public static TraceSwitch GetSwitch(string name)
        {
            return GetSwitch(name, TraceLevel.Warning);
        }

        /// <summary>
        /// The level is only the default used when the switch is first made; a switch that exists
        /// already keeps its level.
        /// </summary>
        public static TraceSwitch GetSwitch(string name, TraceLevel level)
        {
            TraceSwitch ts = null;
            lock (m_Locker)
            {
                if (!m_Switches.TryGetValue(name, out ts))
                {
                    ts = new TraceSwitch(name, name, level.ToString());
                    m_Switches.Add(name, ts);
                }
            }
            return ts;
        }
        #endregion

        #region Fields
        // Locker pour acces à la liste
        private static object m_Locker = new object();

        // Les switches connus, par nom
        private static Dictionary<string, TraceSwitch> m_Switches = new Dictionary<string, TraceSwitch>();
        #endregion
    }
}
