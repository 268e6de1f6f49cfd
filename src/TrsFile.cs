using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;

using Cyravo.FrameworkCyravo.Data;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Journal TRS : le document trs.xml, dont la racine tient les éléments TRSEVENT dans l'ordre
    /// où ils ont été ajoutés. It lives in the folder Trs under the application's base directory,
    /// made when the journal is first written.
    /// </summary>
    internal class TrsFile
    {
        #region Constructors
        /// <summary>
        /// Loads the journal from disk when it exists; its last TRSEVENT becomes LastAppendedEvent.
        /// </summary>
        private TrsFile()
        {
            if (File.Exists(TrsFilePath))
            {
                m_Doc.Load(TrsFilePath);
                XmlElement last = m_Doc.DocumentElement.SelectSingleNode("TRSEVENT[last()]") as XmlElement;
                if (last != null)
                    m_LastAppendedEvent = new TrsEvent(last);
            }
            else
                m_Doc.LoadXml(m_EmptyDoc);
        }

        /// <summary>
        /// The factory is the caller's data access; the journal itself is a file, so it is not kept.
        /// </summary>
        public static void ResetInstance(ILectraptorFactory lectraptorFactory)
        {
            lock (m_Locker)
            {
                m_Instance = new TrsFile();
            }
        }
        #endregion

        #region Properties
        public static TrsFile Instance
        {
            get { return m_Instance; }
        }

        public XmlDocument Doc
        {
            get { return m_Doc; }
        }

        public TrsEvent LastAppendedEvent
        {
            get { return m_LastAppendedEvent; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Numbers the event after the last one, adds it at the end of the journal and saves it.
        /// </summary>
        public void Append(TrsEvent trsEvent)
        {
            lock (m_Locker)
            {
                trsEvent.CheckDoc();
                trsEvent.SequenceNumber = (m_LastAppendedEvent == null) ? 1 : m_LastAppendedEvent.SequenceNumber + 1;
                m_Doc.DocumentElement.AppendChild(trsEvent.Event);

                Directory.CreateDirectory(TrsFolder);
                m_Doc.Save(TrsFilePath);
                m_LastAppendedEvent = trsEvent;

                string text = string.Format("<NgvStates/>: TrsFile.Append: event {0} ({1} to {2}, {3} to {4})",
                    trsEvent.SequenceNumber, trsEvent.PreviousContext, trsEvent.Context, trsEvent.PreviousPhase, trsEvent.Phase);
                Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(text));
            }
        }

        /// <summary>
        /// Copies the journal as it stands to the day's copy, replacing it: the journal only grows,
        /// so the later copy holds all that the earlier one did.
        /// </summary>
        public void ArchiveJournal()
        {
            lock (m_Locker)
            {
                string archive = TrsFilePathByDate(DateTime.UtcNow);
                File.Copy(TrsFilePath, archive, true);

                string text = string.Format("<NgvStates/>: TrsFile.ArchiveJournal: {0}", archive);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(text));
            }
        }

        public static string TrsFilePathByDate(DateTime dateUtc)
        {
            return Path.Combine(TrsFolder, string.Format(CultureInfo.InvariantCulture, "trs_{0:yyyyMMdd}.xml", dateUtc));
        }
        #endregion

        #region Statics
        private static string TrsFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Trs"); }
        }

        private static string TrsFilePath
        {
            get { return Path.Combine(TrsFolder, "trs.xml"); }
        }
        #endregion

        #region Fields
        private static string m_EmptyDoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TRS/>";

        // Locker pour acces au journal
        private static object m_Locker = new object();

        private static TrsFile m_Instance;

        private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgvStates");

        private XmlDocument m_Doc = new XmlDocument();

        private TrsEvent m_LastAppendedEvent;
        #endregion
    }
}
