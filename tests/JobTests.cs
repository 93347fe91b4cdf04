using System;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.RenviTec;
using Xunit;

namespace RenviTec.Tests
{
    /// <summary>One test a job of the add-on, through its own classes as ZkEngine joins them.</summary>
    public class JobTests
    {
        [Fact]
        public void StartStop_SecondCopyShowsOtherInstance()
        {
            using (Engine engine = new Engine())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(engine.File("running.lock")));
                // An exclusive handle on running.lock makes the engine find another copy already
                // running. It must therefore report OtherInstance instead of starting.
                using (new FileStream(engine.File("running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    engine.Start();
                    Engine.WaitFor(() => ZkEngine.Snapshot().Session.Status == ZkStatus.OtherInstance);
                    Assert.Equal(UiText.OtherInstance, UiText.Status(ZkEngine.Snapshot().Session.Status, null, 0));
                }
            }
        }

        [Fact]
        public void OpenWindow_SnapshotAndChangedCarryWhatTheWindowShows()
        {
            int changes = 0;
            Action count = () => Interlocked.Increment(ref changes);
            // The handler is added before the engine starts so the changes from starting are
            // counted. It is removed in finally because the event is static and would outlive the
            // test.
            ZkEngine.Changed += count;
            try
            {
                using (Engine engine = new Engine(Engine.Sim("Sim102"), Engine.Sim("Sim101")).Settings("{\"version\":1,\"disabled_accounts\":[\"Sim102\"]}").Start())
                {
                    engine.WaitStarted();
                    EngineSnapshot snapshot = ZkEngine.Snapshot();
                    // Sim102 was added first but is listed second, so the snapshot orders accounts
                    // by name. Only Sim102, named in disabled_accounts, is unticked.
                    Assert.Equal("Sim101:True Sim102:False", string.Join(" ", snapshot.Accounts.Select(x => x.Name + ":" + x.Enabled)));
                    Assert.Equal(UiText.NotConnected, UiText.Status(snapshot.Session.Status, snapshot.Session.EmailMasked, snapshot.Session.NextTryMs));
                    Assert.False(snapshot.Session.HasToken);
                    Assert.True(changes > 0);
                }
            }
            finally { ZkEngine.Changed -= count; }
        }

        [Fact]
        public void Connect_CodeIsClaimedAndOnlyTheProtectedTokenIsKept()
        {
            Session session = new Session();
            session.Connect();
            // The typed code "zk-ab3d 9kxp" reaches the server as AB3D9KXP: the prefix and the
            // space are dropped and the letters are upper-cased. No Authorization header is sent.
            Assert.StartsWith("POST /api/device/claim  {\"addon_version\":\"0.1.0\",\"code\":\"AB3D9KXP\"", session.Server.Calls.Single());
            Assert.Equal(ZkStatus.Connected, session.Status);
            string file = File.ReadAllText(session.SettingsPath);
            Assert.Contains("\"token_protected\":\"", file);
            // The settings file holds only the protected form of the token. A fresh Settings still
            // reads the plain token back from it.
            Assert.DoesNotContain(Session.Token, file);
            Assert.Equal(Session.Token, session.NewSettings().Token);
        }

        [Fact]
        public void Disconnect_TokenLeavesTheFile()
        {
            Session session = new Session();
            session.Connect();
            session.Server.Answer = (path, body) => FakeServer.Reply(200, "{\"ok\":true}");
            session.Coordinator.DisconnectAsync(session.Now, CancellationToken.None).Wait();
            // Disconnect sends the stored token as a Bearer header. Afterwards the settings file
            // writes the token field as null.
            Assert.StartsWith("POST /api/nt/disconnect Bearer " + Session.Token, session.Server.Calls.Last());
            Assert.Equal(ZkStatus.NotConnected, session.Status);
            Assert.Contains("\"token_protected\":null", File.ReadAllText(session.SettingsPath));
            Assert.Null(session.NewSettings().Token);
        }

        [Fact]
        public void ChooseAccounts_UntickedAccountMakesNoTrade()
        {
            Account sim1 = Engine.Sim("Sim101"), sim2 = Engine.Sim("Sim102");
            using (Engine engine = new Engine(sim1, sim2).Start())
            {
                engine.WaitStarted();
                ZkEngine.SetAccountAsync("Sim101", false).Wait();
                Engine.WaitFor(() => ZkEngine.Snapshot().Accounts.Any(x => x.Name == "Sim101" && !x.Enabled));
                // Unticking is written to settings.json before any fill arrives.
                Assert.Contains("\"disabled_accounts\":[\"Sim101\"]", engine.Read("settings.json"));
                sim1.ApplyFill(Engine.Es, true, 1, 5000);
                sim1.ApplyFill(Engine.Es, false, 1, 5001);
                // The fills go through one queue in order: once Sim102's trade is in, Sim101's fills were handled.
                sim2.ApplyFill(Engine.Es, true, 1, 5000);
                sim2.ApplyFill(Engine.Es, false, 1, 5001);
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Contains("Sim102"));
                Assert.DoesNotContain("Sim101", engine.Read("outbox.jsonl"));
            }
        }

        [Fact]
        public void CaptureTrades_RoundTripReachesOutboxAndEvents()
        {
            Account sim = Engine.Sim("Sim101");
            using (Engine engine = new Engine(sim).Start())
            {
                engine.WaitStarted();
                sim.ApplyFill(Engine.Es, true, 2, 5000.25, 1.20);
                sim.ApplyFill(Engine.Es, false, 2, 5001.50, 1.20);
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Length > 0);
                TradeRecord trade = Json.Read<OutboxLine>(engine.Read("outbox.jsonl").Trim()).Trade;
                // Worked example: 2 contracts from 5000.25 to 5001.50 are 1.25 points × 50 × 2 =
                // 12500 cents gross. The two 1.20 commissions make 240 cents, so the net is 12260
                // cents.
                Assert.Equal(new object[] { "Sim101", "ES 03-27", "long", 2, 5000.25, 5001.5, 12500L - 240, 240L, "USD" },
                    new object[] { trade.Account, trade.Instrument, trade.Side, trade.Qty, trade.EntryPrice, trade.ExitPrice, trade.PnlCents, trade.CommissionCents, trade.Currency });
                // The event shows the net as dollars: 12260 cents gives +$122.60.
                Engine.WaitFor(() => engine.Events.Any(x => x.Contains("Trade closed: Sim101 · ES 03-27 · long 2 · +$122.60")));
                Assert.Contains("Trade closed: Sim101", engine.Read("renvitec.log"));
            }
        }

        [Fact]
        public void SendWaitingTrades_PostedWithTheTokenAndRemovedOnceInserted()
        {
            Session session = new Session();
            session.Connect();
            Assert.True(session.Outbox.Add(Session.Trade("X1")));
            session.Server.Answer = (path, body) => FakeServer.Reply(200, "{\"inserted\":1,\"duplicates\":0,\"rejected\":[]}");
            session.Process();
            // Waiting trades go to the trades endpoint with the token. The removal below depends
            // on the server's inserted count.
            Assert.StartsWith("POST /api/nt/trades Bearer " + Session.Token + " {\"trades\":[{\"account\":\"Sim101\"", session.Server.Calls.Last());
            Assert.Equal(0, session.Outbox.Count);
            // Once the server confirms the trade, the outbox file is emptied, not deleted.
            Assert.Equal("", File.ReadAllText(Path.Combine(session.Folder, "outbox.jsonl")));
            Assert.Contains("Sent 1 trade.", session.Events);
        }

        [Fact]
        public void ConnectionCheck_PingClockWarningAndPaused()
        {
            Session session = new Session();
            session.Connect();
            // The server's time is 180000 ms ahead of Now. A ping still counts as connected, but
            // it logs a three-minute clock warning.
            session.Server.Answer = (path, body) => FakeServer.Reply(200, "{\"ok\":true,\"server_time\":" + (session.Now + 180000) + "}");
            session.Process();
            Assert.StartsWith("GET /api/nt/ping Bearer " + Session.Token, session.Server.Calls.Last());
            Assert.Equal(ZkStatus.Connected, session.Status);
            Assert.Contains("Your PC clock is 3 minutes off.", session.Events);
            session.Now += 300000;
            session.Server.Answer = (path, body) => FakeServer.Reply(403, "{\"error\":\"not_paid\"}");
            session.Process();
            Assert.Equal(ZkStatus.Paused, session.Status);
            // A not_paid answer pauses the session and sets the next try 3600000 ms, one hour,
            // after Now. TryNow sets it back to 0 so the next step tries at once.
            Assert.Equal(session.Now + 3600000, session.Coordinator.Snapshot().NextTryMs);
            session.Coordinator.TryNow();
            Assert.Equal(0, session.Coordinator.Snapshot().NextTryMs);
        }

        [Fact]
        public void KeepTradesHonest_RemovedExecutionInvalidatesTheWaitingTrade()
        {
            Account sim = Engine.Sim("Sim101");
            using (Engine engine = new Engine(sim).Start())
            {
                engine.WaitStarted();
                Execution entry = sim.ApplyFill(Engine.Es, true, 1, 5000);
                sim.ApplyFill(Engine.Es, false, 1, 5001);
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Length > 0);
                sim.RemoveExecution(entry.ExecutionId);
                // Removing the entry execution takes the finished trade out of the outbox and
                // writes a note to outbox.jsonl.invalidations.
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Length == 0);
                Assert.Contains("Sim101", engine.Read("outbox.jsonl.invalidations"));
                Assert.Contains(engine.Events, x => x.Contains("Not sent: execution Remove invalidated 1 waiting trade(s)."));

                sim.ApplyFill(Engine.Es, true, 1, 5000);
                // An open position is kept in open-trades.json. After the engine is stopped and
                // started again, the closing fill still pairs with it into a trade.
                Engine.WaitFor(() => engine.Read("open-trades.json").Contains("\"Net\":1"));
                engine.Dispose();
                engine.Start().WaitStarted();
                sim.ApplyFill(Engine.Es, false, 1, 5002);
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Length > 0);
            }
        }

        [Fact]
        public void Settings_BaseUrlPlaybackAndDebugFills()
        {
            Account playback = new Account { Name = "Playback101", Provider = Provider.Playback, Denomination = Currency.UsDollar };
            using (Engine engine = new Engine(playback).Settings("{\"version\":1,\"base_url\":\"https://localhost:5443/\",\"allow_playback\":true,\"debug_fills\":true}").Start())
            {
                engine.WaitStarted();
                // The trailing slash of base_url is dropped. allow_playback lets a Playback
                // account's trades into the outbox, and debug_fills logs every fill as a Fill
                // event.
                Assert.Equal("https://localhost:5443", ZkEngine.Snapshot().Session.BaseUrl);
                playback.ApplyFill(Engine.Es, true, 1, 5000);
                playback.ApplyFill(Engine.Es, false, 1, 5001);
                Engine.WaitFor(() => engine.Read("outbox.jsonl").Contains("Playback101"));
                Assert.Contains(engine.Events, x => x.Contains("Fill: op=Add; account=Playback101; instrument=ES 03-27; buy=True; qty=1; price=5000;"));
            }
        }

        [Fact]
        public void Resource_StringsComeFromTheResourceFile()
        {
            // The string is read through NinjaTrader.Custom.Resource, whose ResourceManager loads
            // it from the embedded resources.
            Assert.Equal("Show last line", NinjaTrader.Custom.Resource.ShowLastLine);
        }

        [Fact]
        public void ReportError_WindowFailureReachesTheEvents()
        {
            using (Engine engine = new Engine().Start())
            {
                engine.WaitStarted();
                ZkEngine.ReportError("The RenviTec window failed", new InvalidOperationException());
                // The reported event ends with the message followed by the exception type in
                // brackets.
                Engine.WaitFor(() => engine.Events.Any(x => x.EndsWith("The RenviTec window failed (InvalidOperationException).")));
            }
        }
    }
}
