using System;
using System.Diagnostics;
using System.Threading;

using Cyravo.FrameworkCyravo.Data;
using Cyravo.Ngv.States;
using Cyravo.Ngv.Traqueur;

namespace Example
{
    // The caller hands its own data factory to Trs.
    class Factory : ILectraptorFactory { }

    class Program
    {
        static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            TraqueSwitch.GetSwitch("NgvStates").Level = TraceLevel.Info;

            // A journal left by an earlier run restores its context, Maintenance here, in which
            // the timers are frozen: back to Production to watch.
            Trs trs = new Trs(new Factory());
            trs.SetTrsContext(ETrsContext.Production);

            // A one-second watcher, watched in and left past its timeout.
            trs.WatcherOn("Cycle", 1, 0, false);
            trs.WatchIn("Cycle");
            Thread.Sleep(1500);

            // The watched time is journaled as a slowdown.
            TrsData data = trs.GetTrsData("Cycle");
            data.Phase = ETrsPhase.Ralenti;
            Console.WriteLine(data.ToXml());
            trs.SetTrsPeriod("Cycle", data);

            trs.SetTrsContext(ETrsContext.Maintenance);
            Console.WriteLine("Context {0}, phase {1}", trs.GetTrsContext(), trs.GetTrsPhase());

            trs.Dispose();
        }
    }
}
