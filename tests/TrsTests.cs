/*
 * Drives Trs end to end against its journal trs.xml in the Trs folder under the base directory,
 * reading the file back as XML after each step. The constructor deletes that folder before it
 * makes a Trs, so every test starts with no journal, and Dispose releases the Trs. The tests cover
 * the start-up move to Production, restore and archiving on restart, and which context and phase
 * requests add an event. They also cover watchers and the TrsData they give, the two events of a
 * journaled slowdown, TrsData's XML form and the removal of watcher timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;
using Cyravo.FrameworkCyravo.Data;
using Cyravo.Ngv.States;

namespace Cyravo.Ngv.States.Tests
{
    public class TrsTests : IDisposable
    {
        /// <summary>
        /// Trs refuses a null factory, and an empty implementation is enough for it here.
        /// </summary>
        class Factory : ILectraptorFactory { }

        /// <summary>
        /// This is the folder where TrsFile keeps trs.xml and the day's archives.
        /// </summary>
        private static string Folder = Path.Combine(AppContext.BaseDirectory, "Trs");
        private Trs m_Trs;

        public TrsTests()
        {
            // Deleting the folder, archives included, makes the Trs below start with no journal,
            // so its start event is numbered 1.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            m_Trs = new Trs(new Factory());
        }

        public void Dispose()
        {
            m_Trs.Dispose();
        }

        /// <summary>
        /// Returns the TRSEVENT children of the root in document order, which is the order
        /// TrsFile.Append added them.
        /// </summary>
        private static List<XmlElement> Events(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            List<XmlElement> events = new List<XmlElement>();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("TRSEVENT"))
                events.Add(e);
            return events;
        }

        private static List<XmlElement> Journal()
        {
            return Events(Path.Combine(Folder, "trs.xml"));
        }

        /// <summary>
        /// Compares the four attributes an event records, as the enum names the journal writes.
        /// </summary>
        private static void AssertEvent(XmlElement e, ETrsContext prevContext, ETrsContext context, ETrsPhase prevPhase, ETrsPhase phase)
        {
            Assert.Equal(prevContext.ToString(), e.GetAttribute("PrevContext"));
            Assert.Equal(context.ToString(), e.GetAttribute("Context"));
            Assert.Equal(prevPhase.ToString(), e.GetAttribute("PrevPhase"));
            Assert.Equal(phase.ToString(), e.GetAttribute("Phase"));
        }

        [Fact]
        public void StartWithNoJournalIsInProductionAndJournalsTheMove()
        {
            // With no journal to restore, Trs moves from Unused into Production with phase
            // BonFonctionnement and journals that move as event 1.
            Assert.Equal(ETrsContext.Production, m_Trs.GetTrsContext());
            Assert.Equal(ETrsPhase.BonFonctionnement, m_Trs.GetTrsPhase());

            List<XmlElement> journal = Journal();
            Assert.Single(journal);
            Assert.Equal("1", journal[0].GetAttribute("Seq"));
            AssertEvent(journal[0], ETrsContext.Unused, ETrsContext.Production, ETrsPhase.BonFonctionnement, ETrsPhase.BonFonctionnement);

            Assert.Throws<ArgumentNullException>(() => new Trs(null));
        }

        [Fact]
        public void RestartRestoresContextAndPhaseAndArchivesTheJournal()
        {
            // These two requests journal events 2 and 3; the new Trs then restores its context and
            // phase from the last event.
            m_Trs.SetTrsContext(ETrsContext.Maintenance);
            m_Trs.SetTrsPhase(ETrsPhase.Arret);
            m_Trs.Dispose();

            m_Trs = new Trs(new Factory());
            Assert.Equal(ETrsContext.Maintenance, m_Trs.GetTrsContext());
            Assert.Equal(ETrsPhase.Arret, m_Trs.GetTrsPhase());
            // The restored Maintenance context freezes every timer again.
            Assert.True(Timer.GlobalFreezed);

            // After the restart, the archive named from today's UTC date holds all three events,
            // numbered 1 to 3.
            List<XmlElement> archive = Events(Trs.TrsFilePathByDate(DateTime.UtcNow));
            Assert.Equal(3, archive.Count);
            for (int i = 0; i < archive.Count; i++)
                Assert.Equal((i + 1).ToString(), archive[i].GetAttribute("Seq"));
            // The last event changed only the phase, so the context before and after is
            // Maintenance in both places.
            AssertEvent(archive[2], ETrsContext.Maintenance, ETrsContext.Maintenance, ETrsPhase.BonFonctionnement, ETrsPhase.Arret);

            // The restored journal goes on numbering.
            m_Trs.SetTrsPhase(ETrsPhase.BonFonctionnement);
            // Numbering goes on from the restored last event, as TrsFile takes LastAppendedEvent
            // plus one.
            Assert.Equal("4", Journal()[3].GetAttribute("Seq"));
        }

        [Fact]
        public void ContextRulesAndJournal()
        {
            // Admin and Methodes are Production already.
            m_Trs.SetTrsContext(ETrsContext.Admin);
            m_Trs.SetTrsContext(ETrsContext.Methodes);
            m_Trs.SetTrsContext(ETrsContext.Production);
            // None of these three requests moves the context, so the journal still holds only its
            // start event.
            Assert.Single(Journal());
            Assert.True(m_Trs.IsProductionAllowed());
            // In Production, production is allowed and reported, and no timer is frozen.
            Assert.True(m_Trs.ShouldReportProduction());
            Assert.False(Timer.GlobalFreezed);

            // Each move in the loop journals one event from the previous context, keeps the phase
            // at BonFonctionnement and freezes the timers.
            ETrsContext previous = ETrsContext.Production;
            foreach (ETrsContext context in new[] { ETrsContext.Essai, ETrsContext.Maintenance, ETrsContext.Unused })
            {
                m_Trs.SetTrsContext(context);
                Assert.Equal(context, m_Trs.GetTrsContext());
                AssertEvent(Journal()[Journal().Count - 1], previous, context, ETrsPhase.BonFonctionnement, ETrsPhase.BonFonctionnement);
                // Production stays allowed in Essai and Maintenance but not in Unused, while only
                // Unused of the three reports production.
                Assert.Equal(context != ETrsContext.Unused, m_Trs.IsProductionAllowed());
                Assert.Equal(context == ETrsContext.Unused, m_Trs.ShouldReportProduction());
                Assert.True(Timer.GlobalFreezed);
                previous = context;
            }

            // Pause is Unused already.
            m_Trs.SetTrsContext(ETrsContext.Pause);
            // The start event plus the three moves of the loop.
            Assert.Equal(4, Journal().Count);
        }

        [Fact]
        public void PhaseChangeIsJournaledOnce()
        {
            m_Trs.SetTrsPhase(ETrsPhase.Arret);
            // This repeat matches the current phase, so only one event follows the start event,
            // and its context is unchanged.
            m_Trs.SetTrsPhase(ETrsPhase.Arret);

            Assert.Equal(ETrsPhase.Arret, m_Trs.GetTrsPhase());
            List<XmlElement> journal = Journal();
            Assert.Equal(2, journal.Count);
            AssertEvent(journal[1], ETrsContext.Production, ETrsContext.Production, ETrsPhase.BonFonctionnement, ETrsPhase.Arret);
        }

        [Fact]
        public void WatchersByNameAndTheirData()
        {
            // A zero second value gives a single timer under the watcher's name, with the first
            // value as its timeout in seconds. A non-zero value gives timers suffixed .Arret and
            // .Reprise, and Reprise takes that value in seconds, even a negative one.
            m_Trs.WatcherOn("simple", 1, 0, false);
            m_Trs.WatcherOn("arret", 5, 2, false);
            m_Trs.WatcherOn("arret2", 5, -1, false);
            Assert.Equal(TimeSpan.FromSeconds(1), Timer.GetTimer("simple").Duration);
            Assert.Equal(TimeSpan.FromSeconds(2), Timer.GetTimer("arret.Reprise").Duration);
            Assert.Equal(TimeSpan.FromSeconds(-1), Timer.GetTimer("arret2.Reprise").Duration);

            m_Trs.WatchIn("simple");
            // Before the timeout, the watcher has no data to give; WatchOut on an unknown name
            // returns false.
            Assert.Null(m_Trs.GetTrsData("simple"));
            Assert.False(m_Trs.WatchOut("none"));
            // 1200 ms is past the 1 s timeout.
            Thread.Sleep(1200);

            TrsData data = m_Trs.GetTrsData("simple");
            // The data takes the current context and phase, the timeout as StandardTime, the time
            // counted so far, and the timer's StartedAt as TimeStamp.
            Assert.Equal(ETrsContext.Production, data.Context);
            Assert.Equal(ETrsPhase.BonFonctionnement, data.Phase);
            Assert.Equal(TimeSpan.FromSeconds(1), data.StandardTime);
            Assert.True(data.TimeElapsed >= TimeSpan.FromSeconds(1));
            Assert.Equal(Timer.GetTimer("simple").StartedAt, data.TimeStamp);
            // True because the timeout was reached while watched in.
            Assert.True(m_Trs.WatchOut("simple"));

            // Its period journaled, the watcher holds no more data.
            m_Trs.SetTrsPeriod("simple", data);
            Assert.Null(m_Trs.GetTrsData("simple"));

            m_Trs.WatcherOff("simple");
            // After WatcherOff the name is unknown, so WatchOut returns false.
            Assert.False(m_Trs.WatchOut("simple"));
        }

        [Fact]
        public void PeriodJournalsTheSlowdownAndAbortsTheWatcher()
        {
            // The 60 s timeout keeps the watcher from expiring; the data is built by hand with a
            // TimeStamp 3 s back.
            m_Trs.WatcherOn("period", 60, 0, false);
            m_Trs.WatchIn("period");
            TrsData data = new TrsData();
            data.Context = ETrsContext.Production;
            data.Phase = ETrsPhase.Ralenti;
            data.Code = "R1";
            data.Comment = "lent";
            data.TimeStamp = DateTime.Now.AddSeconds(-3);

            m_Trs.SetTrsPeriod("period", data);
            List<XmlElement> journal = Journal();
            // A period of one second or more journals two events. The first enters Ralenti,
            // stamped with the data's TimeStamp. The second returns to BonFonctionnement and
            // carries Code and Comment; the phase ends as BonFonctionnement and the watcher's
            // timer is stopped.
            Assert.Equal(3, journal.Count);
            AssertEvent(journal[1], ETrsContext.Production, ETrsContext.Production, ETrsPhase.BonFonctionnement, ETrsPhase.Ralenti);
            Assert.Equal(data.TimeStamp, new TrsEvent(journal[1]).TimeStamp);
            AssertEvent(journal[2], ETrsContext.Production, ETrsContext.Production, ETrsPhase.Ralenti, ETrsPhase.BonFonctionnement);
            Assert.Equal("R1", journal[2].GetAttribute("Code"));
            Assert.Equal("lent", journal[2].GetAttribute("Comment"));
            Assert.Equal(ETrsPhase.BonFonctionnement, m_Trs.GetTrsPhase());
            Assert.False(Timer.GetTimer("period").Started);

            // Under one second: nothing journaled, the watcher still aborted.
            m_Trs.WatchIn("period");
            // 500 ms back is under the one-second mark.
            data.TimeStamp = DateTime.Now.AddMilliseconds(-500);
            m_Trs.SetTrsPeriod("period", data);
            Assert.Equal(3, Journal().Count);
            Assert.False(Timer.GetTimer("period").Started);
        }

        [Fact]
        public void TrsDataReadsBackItsXmlAndAddsAMissingDialog()
        {
            TrsData data = new TrsData();
            data.Context = ETrsContext.Essai;
            data.Phase = ETrsPhase.Arret;
            data.Code = "C";
            data.TimeElapsed = TimeSpan.FromSeconds(90);
            data.TimeStamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);

            // The string constructor reads back what ToXml wrote, including the TimeSpan and the
            // local TimeStamp.
            TrsData back = new TrsData(data.ToXml());
            Assert.Equal(ETrsContext.Essai, back.Context);
            Assert.Equal(ETrsPhase.Arret, back.Phase);
            Assert.Equal("C", back.Code);
            Assert.Equal(TimeSpan.FromSeconds(90), back.TimeElapsed);
            Assert.Equal(data.TimeStamp, back.TimeStamp);

            // A TRSDATA element with no DIALOG child gets one when Code is set, and its enum
            // values read as Unknown.
            TrsData bare = new TrsData("<TRSDATA/>");
            bare.Code = "X";
            Assert.Contains("<DIALOG Code=\"X\" />", bare.ToXml());
            Assert.Equal(ETrsContext.Unknown, bare.Context);

            // Text that is not XML reads as an empty DIALOG.
            TrsData bad = new TrsData("");
            // Even then, Context reads Unknown and Code can still be set and read back.
            Assert.Equal(ETrsContext.Unknown, bad.Context);
            bad.Code = "Y";
            Assert.Equal("Y", bad.Code);
        }

        [Fact]
        public void DisposeRemovesTheWatchersTimers()
        {
            m_Trs.WatcherOn("d.simple", 5, 0, false);
            m_Trs.WatcherOn("d.arret", 5, 2, false);
            Timer simple = Timer.GetTimer("d.simple");
            Timer arret = Timer.GetTimer("d.arret.Arret");

            // Dispose removes the watchers' timers from the registry, so GetTimer makes new
            // instances afterwards; the two DeleteTimer calls remove those so they do not outlast
            // the test.
            m_Trs.Dispose();
            Assert.NotSame(simple, Timer.GetTimer("d.simple"));
            Assert.NotSame(arret, Timer.GetTimer("d.arret.Arret"));
            Timer.DeleteTimer("d.simple");
            Timer.DeleteTimer("d.arret.Arret");
        }
    }
}
