/*
 * Gives each engine test a fresh, empty data folder and a chosen list of accounts, then starts and
 * stops the real ZkEngine the way NinjaTrader would. ZkEngine, Globals.UserDataDir and Account.All
 * are process-wide, so the assembly turns off parallel tests. Only one Engine may run at a time.
 * Dispose waits until the engine has logged its stop, so the next test does not start while the
 * previous one is still shutting down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.RenviTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviTec.Tests
{
    /// <summary>Runs ZkEngine on a new data folder with the stand-in accounts, as NinjaTrader would.</summary>
    public sealed class Engine : IDisposable
    {
        public static readonly Instrument Es = new Instrument { FullName = "ES 03-27", MasterInstrument = new MasterInstrument { Currency = Currency.UsDollar, PointValue = 50, TickSize = 0.25 } };
        public readonly object Owner = new object();
        public readonly string Folder;

        public Engine(params Account[] accounts)
        {
            // A new folder name per instance keeps settings, outbox and log files from leaking
            // between tests.
            Globals.UserDataDir = Folder = Path.Combine(Path.GetTempPath(), "renvitec-" + Guid.NewGuid().ToString("N"));
            // Replaces the global account list outright, so accounts from an earlier test are
            // gone.
            lock (Account.All) { Account.All.Clear(); Account.All.AddRange(accounts); }
        }

        /// <summary>Writes RenviTec/settings.json before the engine starts.</summary>
        public Engine Settings(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File("settings.json")));
            System.IO.File.WriteAllText(File("settings.json"), json);
            return this;
        }

        /// <summary>What the add-on class does at State.Active.</summary>
        public Engine Start()
        {
            // The test fails at once if ZkEngine.Start reports false.
            Assert.True(ZkEngine.Start(Owner));
            return this;
        }

        public static Account Sim(string name) { return new Account { Name = name, Provider = Provider.Simulator, Denomination = Currency.UsDollar }; }

        public string File(string name) { return Path.Combine(Folder, "RenviTec", name); }

        /// <summary>
        /// A missing file reads as empty text, so a test can wait for a file to appear by checking
        /// its contents.
        /// </summary>
        public string Read(string name) { return System.IO.File.Exists(File(name)) ? System.IO.File.ReadAllText(File(name)) : ""; }

        public List<string> Events { get { return ZkEngine.Snapshot().Events; } }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 50 ms and fails the test with "timed out" after the given seconds, 20 by
            // default.
            while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(50); }
        }

        public void WaitStarted() { WaitFor(() => Events.Any(x => x.Contains("RenviTec engine started (Active)."))); }

        public void Dispose()
        {
            ZkEngine.Stop(Owner);
            WaitFor(() => Read("renvitec.log").Contains("RenviTec engine stopped."));
        }
    }
}
