using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.RenviTec;
using Xunit;

namespace RenviTec.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartStop_SecondCopyShowsOtherInstance()
        {
            using (Engine engine = new Engine())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(engine.File("running.lock")));
                using (new FileStream(engine.File("running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    engine.Start();
                    Engine.WaitFor(() => ZkEngine.Snapshot().Session.Status == ZkStatus.OtherInstance);
                    Assert.Equal(UiText.OtherInstance, UiText.Status(ZkEngine.Snapshot().Session.Status, null, 0));
                }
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
                Assert.Equal(new object[] { "Sim101", "ES 03-27", "long", 2, 5000.25, 5001.5, 12500L - 240, 240L, "USD" },
                    new object[] { trade.Account, trade.Instrument, trade.Side, trade.Qty, trade.EntryPrice, trade.ExitPrice, trade.PnlCents, trade.CommissionCents, trade.Currency });
                Engine.WaitFor(() => engine.Events.Any(x => x.Contains("Trade closed: Sim101 · ES 03-27 · long 2 · +$122.60")));
                Assert.Contains("Trade closed: Sim101", engine.Read("renvitec.log"));
            }
        }
    }
}
