using System;

namespace Cyravo.Ngv.States
{
    /// <summary>
    /// Surveillance temporisée d'une activité, tenue par Trs sous son nom.
    /// </summary>
    public interface IWatcher : IDisposable
    {
        string Name { get; }
        DateTime FirstWatchInAt { get; }

        void Abort();
        TimeSpan TimeElapsed(DateTime to);
        void WatchIn();
        bool WatchOut();

        bool IsTimeoutElapsed { get; }
        DateTime TimeoutElapsedAt { get; }
        TimeSpan Timeout { get; }
    }
}
