using System;

namespace Cyravo.Ngv.Traqueur
{
    /// <summary>
    /// Trace text stamped with the time it was made.
    /// </summary>
    public class Stamp
    {
        public Stamp(string text)
        {
            m_Time = DateTime.Now;
            m_Text = text;
        }

        public override string ToString()
        {
            return string.Format("{0:HH:mm:ss.fff} {1}", m_Time, m_Text);
        }

        private DateTime m_Time;
        private string m_Text;
    }
}
