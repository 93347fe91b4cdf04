// Stands in for the NinjaTrader program, which cannot run here (and Mono cannot load the add-on's
// WPF classes). It starts ZkEngine as the add-on class does at State.Active, plays NinjaTrader's
// side from typed commands (fills, removed executions, resets, reconnects), makes the calls that the
// RenviTec window's controls make, and keeps each account's executions in DATA_FOLDER as
// NinjaTrader keeps them in its database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.RenviTec;

namespace NinjaTrader.Host
{
    [DataContract]
    public sealed class KeptExecution
    {
        [DataMember] public string Account { get; set; }
        [DataMember] public string Instrument { get; set; }
        [DataMember] public string ExecutionId { get; set; }
        [DataMember] public bool IsBuy { get; set; }
        [DataMember] public int Quantity { get; set; }
        [DataMember] public double Price { get; set; }
        [DataMember] public double Commission { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public long TimeTicks { get; set; }
        [DataMember] public int Position { get; set; }
    }

    public static class Program
    {
        private static readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase)
        {
            { "ES", Make("ES 03-27", Currency.UsDollar, 50, 0.25) },
            { "NQ", Make("NQ 03-27", Currency.UsDollar, 20, 0.25) },
            { "FDAX", Make("FDAX 03-27", Currency.Euro, 25, 0.5) },
            { "NIY", Make("NIY 03-27", Currency.JapaneseYen, 500, 5) },
        };
        private static string executionsFile;

        private static Instrument Make(string fullName, Currency currency, double pointValue, double tickSize)
        {
            return new Instrument { FullName = fullName, MasterInstrument = new MasterInstrument { Currency = currency, PointValue = pointValue, TickSize = tickSize } };
        }

        /// <summary>
        /// Unlike NinjaTrader, which starts the add-on through RenviTecAddOn.OnStateChange with the
        /// add-on instance as owner, this host never creates the add-on or its window. It calls
        /// ZkEngine.Start directly with a plain object.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.WriteLine("Usage: mono NinjaTrader.exe DATA_FOLDER"); return 2; }
            Directory.CreateDirectory(args[0]);
            Globals.UserDataDir = Path.GetFullPath(args[0]);
            Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.Local;
            executionsFile = Path.Combine(Globals.UserDataDir, "executions.json");
            lock (Account.All)
            {
                // Only these three accounts ever exist here. NinjaTrader lists whatever accounts
                // its connections provide.
                Account.All.Add(new Account { Name = "Sim101", Provider = Provider.Simulator, Denomination = Currency.UsDollar });
                Account.All.Add(new Account { Name = "Sim102", Provider = Provider.Simulator, Denomination = Currency.UsDollar });
                Account.All.Add(new Account { Name = "Playback101", Provider = Provider.Playback, Denomination = Currency.UsDollar });
            }
            RestoreExecutions();
            object owner = new object();
            ZkEngine.Start(owner);
            // Commands wait until the engine watches the accounts, or has found another copy running.
            for (int i = 0; i < 300 && !ZkEngine.Snapshot().Events.Any(x => x.EndsWith("RenviTec engine started (Active).")) && ZkEngine.Snapshot().Session.Status != ZkStatus.OtherInstance; i++) Thread.Sleep(100);
            Console.WriteLine("NinjaTrader stand-in: data in " + Globals.UserDataDir + ". Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try { Handle(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception error) { Console.WriteLine("Could not do that: " + error.Message); }
            }
            ZkEngine.Stop(owner);
            // ZkEngine.Snapshot() lists no events once no run is current, that is once the engine has stopped.
            for (int i = 0; i < 300 && ZkEngine.Snapshot().Events.Count != 0; i++) Thread.Sleep(100);
            Console.WriteLine("Stopped.");
            return 0;
        }

        private static void Handle(string[] words)
        {
            if (words.Length == 0) return;
            string command = words[0].ToLowerInvariant();
            switch (command)
            {
                case "buy":
                case "sell":
                    if (words.Length < 5 || words.Length > 6) { Console.WriteLine("Usage: " + command + " ACCOUNT INSTRUMENT QTY PRICE [COMMISSION]"); return; }
                    Account account = FindAccount(words[1]);
                    Instrument instrument;
                    if (account == null) return;
                    if (!instruments.TryGetValue(words[2], out instrument)) { Console.WriteLine("Unknown instrument " + words[2] + ". Known: " + string.Join(", ", instruments.Keys) + "."); return; }
                    int quantity = int.Parse(words[3], CultureInfo.InvariantCulture);
                    if (quantity <= 0) { Console.WriteLine("The quantity must be above 0."); return; }
                    double price = double.Parse(words[4], CultureInfo.InvariantCulture);
                    double commission = words.Length == 6 ? double.Parse(words[5], CultureInfo.InvariantCulture) : 0;
                    Execution execution = account.ApplyFill(instrument, command == "buy", quantity, price, commission);
                    SaveExecutions();
                    Console.WriteLine(account.Name + ": " + (command == "buy" ? "bought " : "sold ") + quantity + " " + instrument.FullName + " at " + price.ToString(CultureInfo.InvariantCulture) + ", position " + execution.Position + ", execution " + execution.ExecutionId);
                    Settle();
                    return;
                case "remove":
                    if (words.Length != 3) { Console.WriteLine("Usage: remove ACCOUNT EXECUTION_ID"); return; }
                    if ((account = FindAccount(words[1])) == null) return;
                    if (!account.RemoveExecution(words[2])) { Console.WriteLine(account.Name + " has no execution " + words[2] + "."); return; }
                    SaveExecutions();
                    Console.WriteLine(account.Name + ": removed execution " + words[2] + ".");
                    Settle();
                    return;
                case "reset":
                case "reconnect":
                    if (words.Length != 2) { Console.WriteLine("Usage: " + command + " ACCOUNT"); return; }
                    if ((account = FindAccount(words[1])) == null) return;
                    if (command == "reset") { account.ResetSimulation(); SaveExecutions(); Console.WriteLine(account.Name + ": simulation account reset."); }
                    else { account.UpdateStatus(ConnectionStatus.Connected); Console.WriteLine(account.Name + ": connected."); }
                    Settle();
                    return;
                case "connect":
                    if (words.Length < 2) { Console.WriteLine("Usage: connect CODE"); return; }
                    ZkEngine.ConnectAsync(string.Join(" ", words.Skip(1))).Wait();
                    PrintSession(ZkEngine.Snapshot().Session);
                    return;
                case "disconnect":
                    // The window asks through a message box and disconnects only on Yes. This
                    // command prints the question and always goes ahead.
                    Console.WriteLine(UiText.DisconnectConfirm + " Yes.");
                    ZkEngine.DisconnectAsync().Wait();
                    PrintSession(ZkEngine.Snapshot().Session);
                    return;
                case "trynow":
                    ZkEngine.TryNow();
                    Console.WriteLine("Asked the server again.");
                    Settle();
                    PrintSession(ZkEngine.Snapshot().Session);
                    return;
                case "enable":
                case "disable":
                    if (words.Length != 2) { Console.WriteLine("Usage: " + command + " ACCOUNT"); return; }
                    ZkEngine.SetAccountAsync(words[1], command == "enable").Wait();
                    Console.WriteLine(words[1] + (command == "enable" ? " is ticked." : " is not ticked."));
                    Settle();
                    return;
                case "status":
                    EngineSnapshot snapshot = ZkEngine.Snapshot();
                    PrintSession(snapshot.Session);
                    Console.WriteLine("Trades waiting: " + snapshot.Session.Waiting);
                    Console.WriteLine("Accounts:");
                    foreach (AccountChoice choice in snapshot.Accounts) Console.WriteLine("  [" + (choice.Enabled ? "x" : " ") + "] " + choice.Name);
                    Console.WriteLine("Recent events:");
                    foreach (string item in snapshot.Events) Console.WriteLine("  " + item);
                    return;
                default:
                    Console.WriteLine("Commands: buy|sell ACCOUNT INSTRUMENT QTY PRICE [COMMISSION], remove ACCOUNT EXECUTION_ID, reset ACCOUNT, reconnect ACCOUNT,");
                    Console.WriteLine("  connect CODE, disconnect, trynow, enable ACCOUNT, disable ACCOUNT, status, quit. Instruments: " + string.Join(", ", instruments.Keys) + ".");
                    return;
            }
        }

        /// <summary>
        /// NinjaTrader raises its events and goes on; the add-on handles them on its own threads.
        /// A short pause lets it finish before the next typed line, so a piped session reads in order.
        /// </summary>
        private static void Settle() { Thread.Sleep(500); }

        private static void PrintSession(SessionSnapshot session)
        {
            Console.WriteLine(UiText.Status(session.Status, session.EmailMasked, session.NextTryMs));
            if (!string.IsNullOrEmpty(session.Message)) Console.WriteLine(session.Message);
        }

        private static Account FindAccount(string name)
        {
            Account account;
            lock (Account.All) account = Account.All.FirstOrDefault(x => x.Name == name);
            if (account == null) Console.WriteLine("No account " + name + ". Accounts: Sim101, Sim102, Playback101.");
            return account;
        }

        private static void SaveExecutions()
        {
            List<KeptExecution> kept = new List<KeptExecution>();
            lock (Account.All)
                foreach (Account account in Account.All)
                    lock (account.Executions)
                        kept.AddRange(account.Executions.Select(x => new KeptExecution
                        {
                            Account = account.Name, Instrument = x.Instrument.FullName, ExecutionId = x.ExecutionId, IsBuy = x.MarketPosition == MarketPosition.Long,
                            Quantity = x.Quantity, Price = x.Price, Commission = x.Commission, Name = x.Name, TimeTicks = x.Time.Ticks, Position = x.Position,
                        }));
            new AtomicFileStore().Write(executionsFile, Json.Write(kept));
        }

        /// <summary>Takes the kept executions back exactly, with the positions they give, and raises no event.</summary>
        private static void RestoreExecutions()
        {
            List<KeptExecution> kept;
            if (!File.Exists(executionsFile) || !Json.TryRead(File.ReadAllText(executionsFile), out kept)) return;
            foreach (KeptExecution x in kept)
            {
                Account account = Account.All.FirstOrDefault(a => a.Name == x.Account);
                Instrument instrument = instruments.Values.FirstOrDefault(i => i.FullName == x.Instrument);
                if (account == null || instrument == null) continue;
                account.Restore(new Execution
                {
                    Account = account, Instrument = instrument, ExecutionId = x.ExecutionId, MarketPosition = x.IsBuy ? MarketPosition.Long : MarketPosition.Short,
                    Quantity = x.Quantity, Price = x.Price, Commission = x.Commission, Name = x.Name, Time = new DateTime(x.TimeTicks), Position = x.Position,
                });
            }
            Console.WriteLine("Restored " + kept.Count + " executions.");
        }
    }
}
