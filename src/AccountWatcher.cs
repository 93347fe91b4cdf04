/*
 * Tracks which NinjaTrader accounts are enabled in settings, keeps an execution subscription on
 * each, and turns their executions into Fill records for the onFill callback. Rescan runs on
 * Start, every 30 seconds through the queue callback, and after account status changes. It
 * rebuilds the enabled-name set, refreshes the identity map, drops subscriptions whose account was
 * deselected or replaced, subscribes new ones with a resync, and then reports every allowed
 * account to onAccounts. Shared state is guarded by gate. After Stop, Start and Rescan return
 * early, and the execution handler sends its log writes through queue.
 */
using System;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>
    /// Holds a name-to-object snapshot so callers can ask whether an object is still the one
    /// registered under its name. Update swaps in a whole new dictionary under the lock, so readers
    /// see either the old snapshot or the new one, never a mix.
    /// </summary>
    public sealed class AccountIdentityMap<T> where T : class
    {
        private readonly object gate = new object();
        private System.Collections.Generic.Dictionary<string, T> current =
            new System.Collections.Generic.Dictionary<string, T>(System.StringComparer.Ordinal);
        private bool frozen;
        public void Update(System.Collections.Generic.IEnumerable<
            System.Collections.Generic.KeyValuePair<string, T>> accounts)
        {
            // The copy is built outside the lock, and duplicate keys keep the last value: two
            // entries named A leave only the second.
            var copy = new System.Collections.Generic.Dictionary<string, T>(
                System.StringComparer.Ordinal);
            foreach (var item in accounts)
                copy[item.Key] = item.Value;
            lock (gate)
                if (!frozen)
                    current = copy;
        }
        public bool IsCurrent(string name, T source)
        {
            lock (gate)
            {
                T existing;
                // Matching is by reference, not equality, so a different object under the same
                // name returns false, as does an unknown name.
                return current.TryGetValue(name, out existing)
                    && object.ReferenceEquals(source, existing);
            }
        }
        /// <summary>
        /// Once frozen, Update no longer replaces the snapshot, and IsCurrent keeps answering from
        /// the last one.
        /// </summary>
        public void Freeze()
        {
            lock (gate) frozen = true;
        }
    }
    public sealed class AccountWatcher
    {
        private readonly Settings settings;
        private readonly bool allowPlayback;
        private readonly object gate = new object();
        /// <summary>
        /// Maps each account name to the account whose ExecutionUpdate this watcher is attached to.
        /// It is only changed under gate.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, NinjaTrader.Cbi.Account> subscriptions =
            new System.Collections.Generic.Dictionary<string, NinjaTrader.Cbi.Account>(System.StringComparer.Ordinal);
        private readonly AccountIdentityMap<NinjaTrader.Cbi.Account> identities =
            new AccountIdentityMap<NinjaTrader.Cbi.Account>();
        private readonly EventLog log;
        private readonly Action<NinjaTrader.Cbi.Account, Fill> fill;
        private readonly Action<NinjaTrader.Cbi.Account> reset;
        private readonly Action<NinjaTrader.Cbi.Account, Action> resync;
        private readonly Action<Action> queue;
        private readonly Action<System.Collections.Generic.List<AccountChoice>> accountsChanged;
        /// <summary>
        /// Holds keys already warned about, either a raw currency or an account|currency pair. It
        /// is only touched inside queued actions.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> warnedCurrency =
            new System.Collections.Generic.HashSet<string>();
        private System.Threading.Timer timer;
        /// <summary>
        /// The set is replaced wholesale rather than changed in place, and it is volatile, so
        /// OnExecutionUpdate can read it without taking gate.
        /// </summary>
        private volatile System.Collections.Generic.HashSet<string> enabledNames =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Set once by Stop and checked under gate by Start and Rescan, so nothing is subscribed
        /// again after stopping.
        /// </summary>
        private bool stopped;
        public AccountWatcher(Settings localSettings, EventLog eventLog,
            Action<NinjaTrader.Cbi.Account, Fill> onFill, Action<NinjaTrader.Cbi.Account> onReset,
            Action<NinjaTrader.Cbi.Account, Action> onResync,
            Action<Action> enqueue, Action<System.Collections.Generic.List<AccountChoice>> onAccounts)
        {
            settings = localSettings;
            allowPlayback = localSettings.AllowPlayback;
            log = eventLog;
            fill = onFill;
            reset = onReset;
            resync = onResync;
            queue = enqueue;
            accountsChanged = onAccounts;
        }
        public void Start()
        {
            lock (gate)
            {
                if (stopped) return;
                NinjaTrader.Cbi.Account.AccountStatusUpdate += OnAccountStatusUpdate;
                NinjaTrader.Cbi.Account.SimulationAccountReset += OnSimulationReset;
                // The timer callback only queues Rescan. The first tick comes after 30 seconds and
                // then repeats every 30 seconds.
                timer = new System.Threading.Timer(_ => queue(Rescan), null, 30000, 30000);
            }
            // The first scan runs at once on the calling thread instead of waiting for the first
            // tick.
            Rescan();
        }
        public void Stop()
        {
            lock (gate)
            {
                if (stopped) return;
                stopped = true;
                // After this the identity map keeps its last snapshot, so IsCurrent still answers
                // for the accounts enabled at stop time.
                identities.Freeze();
                if (timer != null) timer.Dispose();
                NinjaTrader.Cbi.Account.AccountStatusUpdate -= OnAccountStatusUpdate;
                NinjaTrader.Cbi.Account.SimulationAccountReset -= OnSimulationReset;
                foreach (var subscribedAccount in subscriptions.Values)
                    subscribedAccount.ExecutionUpdate -= OnExecutionUpdate;
                subscriptions.Clear();
                // With an empty set, any execution event still in flight returns early at the
                // enabled-name check.
                enabledNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            }
        }
        /// <summary>
        /// Playback is detected either by provider or by a name starting with Playback in any case.
        /// Such accounts pass only when settings allow playback.
        /// </summary>
        private bool Allowed(NinjaTrader.Cbi.Account account)
        {
            return (account.Provider != NinjaTrader.Cbi.Provider.Playback
                && !account.Name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase)) || allowPlayback;
        }
        public void Rescan()
        {
            try
            {
                System.Collections.Generic.List<NinjaTrader.Cbi.Account> all;
                // Account.All is copied under its own lock and null entries are dropped, so the
                // filtering below works on a stable list.
                lock (NinjaTrader.Cbi.Account.All)
                    all = NinjaTrader.Cbi.Account.All.Where(x => x != null).ToList();
                all = all.Where(Allowed).ToList();
                // Duplicate names collapse to the last account in the list, so two accounts named
                // Sim101 yield only the later object.
                var selected = all.Where(x => settings.IsEnabled(x.Name)).GroupBy(x => x.Name)
                    .ToDictionary(x => x.Key, x => x.Last(), System.StringComparer.Ordinal);
                lock (gate)
                {
                    if (stopped) return;
                    enabledNames = new System.Collections.Generic.HashSet<string>(selected.Keys, System.StringComparer.Ordinal);
                    identities.Update(selected);
                    // ToList copies the keys because entries are removed inside the loop. A
                    // subscription is dropped when its name is deselected or now maps to a
                    // different object.
                    foreach (var name in subscriptions.Keys.ToList())
                    {
                        NinjaTrader.Cbi.Account account;
                        if (!selected.TryGetValue(name, out account) || !ReferenceEquals(account, subscriptions[name]))
                        {
                            subscriptions[name].ExecutionUpdate -= OnExecutionUpdate;
                            subscriptions.Remove(name);
                        }
                    }
                    // Only names with no live subscription are added, and each new subscription
                    // gets a resync with no follow-up action.
                    foreach (var account in selected.Values)
                        if (!subscriptions.ContainsKey(account.Name))
                        {
                            account.ExecutionUpdate += OnExecutionUpdate; subscriptions.Add(account.Name, account);
                            resync(account, null);
                        }
                }
                // Runs outside gate and lists every allowed account, enabled or not, sorted by
                // name.
                accountsChanged(all.Select(x => new AccountChoice { Name = x.Name, Enabled = settings.IsEnabled(x.Name) })
                    .OrderBy(x => x.Name).ToList());
            }
            catch (Exception error) { log.Error("Could not read NinjaTrader accounts", error); }
        }
        public bool IsCurrent(NinjaTrader.Cbi.Account account)
        {
            // Returns true only when this exact object is the one last recorded for its name; null
            // gives false.
            return account != null && identities.IsCurrent(account.Name, account);
        }
        private void OnAccountStatusUpdate(object sender, NinjaTrader.Cbi.AccountStatusEventArgs e)
        {
            try
            {
                var account = e.Account;
                // Status is compared by its text. On Connected the account is resynced with Rescan
                // as the follow-up, and any other status, or a missing account, only queues a
                // rescan.
                if (e.Status.ToString() == "Connected" && account != null)
                    resync(account, Rescan);
                else queue(Rescan);
            }
            catch (Exception) { }
        }
        private void OnSimulationReset(object sender, EventArgs e)
        {
            try
            {
                var account = sender as NinjaTrader.Cbi.Account;
                // The account reaches the reset callback only when sender is an Account that
                // passes the playback rule. The enabled-name set is not consulted here.
                if (account != null && Allowed(account)) reset(account);
            }
            catch (Exception) { }
        }
        private void OnExecutionUpdate(object sender, NinjaTrader.Cbi.ExecutionEventArgs e)
        {
            try
            {
                var execution = e.Execution;
                if (execution == null || execution.Account == null || execution.Instrument == null) return;
                var operation = e.Operation.ToString();
                // Only Add operations with a quantity of zero or less are skipped; other
                // operations pass with any quantity.
                if (operation == "Add" && execution.Quantity <= 0) return;
                if (!Allowed(execution.Account)) return;
                // Whether the execution is accepted depends on the set from the latest Rescan or
                // Stop.
                if (!enabledNames.Contains(execution.Account.Name)) return;
                var master = execution.Instrument.MasterInstrument;
                long tradeTime;
                // The execution time is read as wall time in NinjaTrader's configured zone. If no
                // UTC instant can be found, no fill is built and a note is queued.
                if (!Helpers.TryToUtcMs(execution.Time, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo, out tradeTime))
                {
                    queue(() => log.Write("Could not read the fill time in a daylight-saving gap."));
                    return;
                }
                var rawCurrency = master.Currency.ToString(); var currency = Helpers.CurrencyIso(rawCurrency);
                var denomination = execution.Account.Denomination.ToString();
                var accountName = execution.Account.Name;
                // An unknown instrument currency warns once per raw currency, and a known currency
                // that differs from the account denomination warns once per account and currency.
                // In both cases the fill below is still built and passed on, with Currency null in
                // the first case.
                if (currency == null)
                    queue(() => { if (warnedCurrency.Add(rawCurrency)) log.Write("Currency " + Helpers.Cut64(rawCurrency) + " is not supported yet. This trade was not sent."); });
                else if (Helpers.CurrencyIso(denomination) != currency)
                    queue(() => { if (warnedCurrency.Add(accountName + "|" + rawCurrency)) log.Write("The instrument currency differs from the account denomination (" + accountName + "). Check commission in NinjaTrader's CSV."); });
                // IsBuy is true only for a Long market position. Price, commission and point value
                // are cast to decimal, and ArrivedMs records when this handler built the record.
                fill(execution.Account, new Fill
                {
                    Op = operation, Account = accountName,
                    Instrument = execution.Instrument.FullName, ExecId = execution.ExecutionId,
                    IsBuy = execution.MarketPosition == NinjaTrader.Cbi.MarketPosition.Long,
                    Qty = execution.Quantity, Price = (decimal)execution.Price,
                    Commission = (decimal)execution.Commission, Name = execution.Name ?? "",
                    TimeMs = tradeTime, PositionAfter = execution.Position, ArrivedMs = Helpers.NowMs(),
                    PointValue = (decimal)master.PointValue, Currency = currency,
                    IsPlayback = execution.Account.Provider == NinjaTrader.Cbi.Provider.Playback
                });
            }
            catch (Exception)
            {
                // Any failure while reading the execution drops this fill and queues a log note.
                queue(() => log.Write("Could not read a NinjaTrader fill."));
            }
        }
    }
}
