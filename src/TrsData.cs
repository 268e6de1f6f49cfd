/*
 * Holds one collected TRS datum as attributes on a DIALOG element inside a small XML document,
 * which ToXml serializes. Each property reads or writes one attribute and converts it: enums by
 * name, the timestamp in round-trip format, and durations as TimeSpan text. Missing or bad values
 * fall back to Unknown, an empty string, DateTime.Now or TimeSpan.Zero, with warnings traced for
 * the enums and the timestamp. Trs.GetTrsData fills one in, and Trs.SetTrsPeriod reads it back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Donnée glanée, stockée sous forme d'un élément XML DIALOG.
    /// </summary>
    public class TrsData
    {
        /// <summary>
        /// Fallback content, a TRSDATA root holding one empty DIALOG; used by the parameterless
        /// constructor and after a parse failure.
        /// </summary>
        private static string m_EmptyDoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TRSDATA><DIALOG/></TRSDATA>";

        /// <summary>
        /// Gates the warnings traced for unparsable XML, enum names and timestamps.
        /// </summary>
        private TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgvStates");

        private XmlDocument m_Doc = new XmlDocument();
        /// <summary>
        /// The element every property reads and writes; it is set by the time either constructor
        /// returns.
        /// </summary>
        private XmlElement m_Diag;

        #region 'tors'

        public TrsData() : this(m_EmptyDoc)
        {
        }

        /// <summary>
        /// If the XML cannot be parsed, the error is traced and the empty document takes its place,
        /// so the properties read their defaults.
        /// </summary>
        public TrsData(string xmlData)
        {
            try
            {
                m_Doc.LoadXml(xmlData);
                // //DIALOG finds the first DIALOG at any depth, not only directly under the root.
                // When there is none, one is appended to the root, so input such as <TRSDATA/>
                // still gives a usable object.
                m_Diag = m_Doc.DocumentElement.SelectSingleNode("//DIALOG") as XmlElement;

                if (m_Diag == null)
                {
                    m_Diag = m_Doc.CreateElement("DIALOG");
                    m_Doc.DocumentElement.AppendChild(m_Diag);
                }
            }
            catch (Exception exc)
            {
                string warningTrq = string.Format("<NgvStates/>: TrsData: {0} / {1}", exc.GetType(), exc.Message);
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp(warningTrq));

                m_Doc.LoadXml(m_EmptyDoc);
                m_Diag = m_Doc.DocumentElement.SelectSingleNode("//DIALOG") as XmlElement;
            }
        }
        #endregion

        #region Properties

        public ETrsContext Context
        {
            get
            {
                // A missing attribute reads as an empty string, which Enum.Parse rejects, so an
                // unset Context reads as Unknown and traces a warning. Names are matched
                // case-sensitively, and a numeric string is accepted as the enum value with that
                // number.
                string value = m_Diag.GetAttribute("Context");
                ETrsContext result;

                try
                {
                    result = (ETrsContext)Enum.Parse(typeof(ETrsContext), value);
                }
                catch
                {
                    string warningTrq = string.Format("<NgvStates/>: Unknown TrsContext: {0}", value);
                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp(warningTrq));
                    result = ETrsContext.Unknown;
                }
                return result;
            }
            set
            {
                m_Diag.SetAttribute("Context", Enum.GetName(typeof(ETrsContext), value));
            }
        }

        public ETrsPhase Phase
        {
            get
            {
                string value = m_Diag.GetAttribute("Phase");
                ETrsPhase result;

                try
                {
                    // Same rules as Context: an unset or unknown name gives Unknown.
                    result = (ETrsPhase)Enum.Parse(typeof(ETrsPhase), value);
                }
                catch
                {
                    string warningTrq = string.Format("<NgvStates/>: Unknown TrsPhase: {0}", value);
                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp(warningTrq));
                    result = ETrsPhase.Unknown;
                }
                return result;
            }
            set
            {
                m_Diag.SetAttribute("Phase", Enum.GetName(typeof(ETrsPhase), value));
            }
        }

        public string Comment
        {
            get
            {
                string result = m_Diag.GetAttribute("Comment");
                if (result == null)
                    result = string.Empty;

                return result;
            }
            set
            {
                // Null is stored as an empty string, so reading it back gives empty rather than
                // null.
                if (value != null)
                    m_Diag.SetAttribute("Comment", value);
                else
                    m_Diag.SetAttribute("Comment", string.Empty);
            }
        }

        public string Code
        {
            get
            {
                string result = m_Diag.GetAttribute("Code");
                if (result == null)
                    result = string.Empty;

                return result;
            }
            set
            {
                if (value != null)
                    m_Diag.SetAttribute("Code", value);
                else
                    m_Diag.SetAttribute("Code", string.Empty);
            }
        }

        public DateTime TimeStamp
        {
            get
            {
                // Default when the attribute is missing or does not parse: the time of this read.
                // Each read of an unset TimeStamp therefore gives a new value, and a duration
                // measured from it comes out near zero.
                DateTime result = DateTime.Now;

                try
                {
                    string value = m_Diag.GetAttribute("TimeStamp");
                    if (!string.IsNullOrEmpty(value))
                        result = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                catch
                {
                    string warningTrq = "<NgvStates/>: TrsData.TimeStamp automatically initialized";
                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp(warningTrq));
                }
                return result;
            }
            set
            {
                // Round-trip format "o" keeps the Kind and full precision, for example
                // 2020-01-02T03:04:05.0000000+01:00. DateTime.Parse reads it back with the same Kind.
                m_Diag.SetAttribute("TimeStamp", value.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public TimeSpan TimeElapsed
        {
            get
            {
                TimeSpan result;
                // TimeSpan.ToString writes the constant format, for example 90 s as 00:01:30,
                // which TryParse reads back; missing or malformed text gives zero.
                if (!TimeSpan.TryParse(m_Diag.GetAttribute("TimeElapsed"), out result))
                    result = TimeSpan.Zero;

                return result;
            }
            set
            {
                m_Diag.SetAttribute("TimeElapsed", value.ToString());
            }
        }

        public TimeSpan StandardTime
        {
            get
            {
                TimeSpan result;
                if (!TimeSpan.TryParse(m_Diag.GetAttribute("StandardTime"), out result))
                    result = TimeSpan.Zero;

                return result;
            }
            set
            {
                m_Diag.SetAttribute("StandardTime", value.ToString());
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Serializes the whole document, root included, not just the DIALOG element.
        /// </summary>
        public string ToXml()
        {
            return m_Doc.OuterXml;
        }
        #endregion
    }
}
