/*
 * Keeps at most one engine run for the process, which turns NinjaTrader account fills into trades,
 * saves them and sends them through a session. The static Start and Stop calls decide under gate
 * which Run is current. When a Start arrives while the current run is stopping, its owner is
 * recorded and launched once that run has fully finished. Each Run takes an exclusive lock file,
 * builds its components, then runs a fill loop that executes queued actions one at a time and a
 * sender loop that drives the session until cancelled. Snapshot and the Changed event let a UI
 * read and follow the state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec {
    public static class ZkEngine {
        /// <summary>
        /// Guards current and pendingOwner; every handoff from one run to the next happens while
        /// holding it.
        /// </summary>
        static readonly object gate = new object();
        static Run current;
        /// <summary>
        /// Owner that asked to start while the current run was stopping; LifetimeAsync's finally
        /// block launches it.
        /// </summary>
        static object pendingOwner;

        sealed class Run {
            public object Owner { get; private set; }
            public bool Stopping { get { return stopping; } }
            public CancellationToken Cancellation { get { return cancel.Token; } }

            internal readonly EventLog log;
            /// <summary>
            /// Fills, resets, resync results and UI actions all pass through this queue, so
            /// FillLoop's single thread is the only one that calls into fills.
            /// </summary>
            readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
            /// <summary>
            /// The maximum count of 1 collapses several Wake calls made before the sender waits
            /// into one wake-up; the extra releases throw SemaphoreFullException, which Wake
            /// swallows.
            /// </summary>
            readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
            readonly CancellationTokenSource cancel = new CancellationTokenSource();
            readonly object accountsGate = new object();
            readonly string folder;
            readonly AccountEventBoundary<Account> eventBoundary;
            FileStream runningLock;
            Task lifetime, fillTask, senderTask;
            ApiClient api;
            Settings settings;
            internal FillCoordinator fills;
            internal AccountWatcher watcher;
            internal SessionCoordinator session;
            List<AccountChoice> accounts = new List<AccountChoice>();
            volatile bool stopping, otherInstance;

            public Run(object owner) {
                Owner = owner;
                folder = Path.Combine(Globals.UserDataDir, "RenviTec");
                log = new EventLog(folder);
                log.Changed += Publish;
                // Queue is handed to the boundary as the way to run account work on the fill
                // thread.
                eventBoundary = new AccountEventBoundary<Account>(Queue);
            }
            public void Launch() { lifetime = Task.Run(LifetimeAsync); }
            /// <summary>
            /// Setting the flag first makes Queue refuse new work. CompleteAdding lets FillLoop
            /// drain what is left and exit, and Wake ends the sender's wait. LifetimeAsync's
            /// finally block calls this again, and Cancel and CompleteAdding both accept repeat
            /// calls.
            /// </summary>
            public void BeginStop() { stopping = true; cancel.Cancel(); if (watcher != null) watcher.Stop(); work.CompleteAdding(); Wake(); }
            /// <summary>
            /// Add throws InvalidOperationException once CompleteAdding has run, which covers a
            /// stop that lands between the check and the Add.
            /// </summary>
            public void Queue(Action action) { if (stopping) return; try { work.Add(action); } catch (InvalidOperationException) {} }
            public void QueueFill(Account source, Fill fill) {
                eventBoundary.Fill(source, () => {
                    // Drops fills for disabled accounts and fills from account objects the watcher
                    // no longer treats as current.
                    if (!settings.IsEnabled(fill.Account) || watcher == null || !watcher.IsCurrent(source)) return;
                    if (settings.DebugFills) log.Write("Fill: op=" + fill.Op + "; account=" + fill.Account + "; instrument=" + fill.Instrument + "; buy=" + fill.IsBuy + "; qty=" + fill.Qty + "; price=" + fill.Price + "; commission=" + fill.Commission + "; position=" + fill.PositionAfter + "; time_ms=" + fill.TimeMs + "; arrived_ms=" + fill.ArrivedMs + "; point_value=" + fill.PointValue + "; currency=" + fill.Currency + "; id=" + Helpers.SafeId(fill.ExecId));
                    fills.Apply(fill);
                });
            }
            public void QueueReset(Account source) { eventBoundary.Fill(source, () => { if (watcher != null && watcher.IsCurrent(source)) fills.Reset(source.Name); }); }
            public void QueueResync(Account account, Action beforeApply) {
                // The capture runs on a thread-pool task rather than the fill thread. If it
                // throws, an empty snapshot (no positions, no executions, third argument false) is
                // queued to the resync instead, so the coordinator still gets a result for the
                // account.
                eventBoundary.Request(account, action => { Task.Run(() => { if (stopping) return; try { action(); } catch (Exception e) { log.Error("Could not capture NinjaTrader positions", e); Queue(() => { if (settings.IsEnabled(account.Name) && watcher != null && watcher.IsCurrent(account)) fills.Resync(account.Name, new AccountSnapshot(new PositionSnapshot[0], new ExecutionEvidence[0], false)); }); } }); }, CaptureAccount, beforeApply, (source, snapshot) => {
                if (!settings.IsEnabled(source.Name) || watcher == null || !watcher.IsCurrent(source)) return;
                fills.Resync(source.Name, snapshot);
            }, message => log.Write(message + " (" + account.Name + ")."));
            }

            /// <summary>
            /// Each account collection is locked while it is enumerated. Long positions give a
            /// positive Net and short ones a negative Net, so a short of 3 becomes -3. Flat or
            /// zero-quantity positions are skipped.
            /// </summary>
            AccountSnapshot CaptureAccount(Account account) {
                return AccountSnapshot.Capture(() => {
                    var positions = new List<PositionSnapshot>();
                    lock (account.Positions) foreach (Position p in account.Positions) if (p.Instrument != null && p.MarketPosition != MarketPosition.Flat && p.Quantity != 0) positions.Add(new PositionSnapshot { Instrument = p.Instrument.FullName, Net = p.MarketPosition == MarketPosition.Long ? Math.Abs(p.Quantity) : -Math.Abs(p.Quantity), AveragePrice = (decimal)p.AveragePrice, TickSize = (decimal)p.Instrument.MasterInstrument.TickSize, PointValue = (decimal)p.Instrument.MasterInstrument.PointValue, Currency = Helpers.CurrencyIso(p.Instrument.MasterInstrument.Currency.ToString()) });
                    return positions;
                }, () => {
                    var evidence = new List<ExecutionEvidence>();
                    lock (account.Executions) foreach (Execution e in account.Executions) if (e != null && e.Instrument != null) {
                        // An execution time that cannot be converted is recorded as 0.
                        long time; if (!Helpers.TryToUtcMs(e.Time, Globals.GeneralOptions.TimeZoneInfo, out time)) time = 0;
                        MasterInstrument master = e.Instrument.MasterInstrument;
                        evidence.Add(new ExecutionEvidence { ExecId = e.ExecutionId, Instrument = e.Instrument.FullName, IsBuy = e.MarketPosition == MarketPosition.Long, Qty = e.Quantity, Price = (decimal)e.Price, Commission = (decimal)e.Commission, TimeMs = time, PositionAfter = e.Position, PointValue = (decimal)master.PointValue, Currency = Helpers.CurrencyIso(master.Currency.ToString()), Name = e.Name ?? "" });
                    }
                    return evidence;
                });
            }
            /// <summary>
            /// Swaps the list reference under accountsGate; readers copy it under the same lock.
            /// </summary>
            public void SetAccounts(List<AccountChoice> choices) { lock (accountsGate) accounts = choices; ZkEngine.Publish(); }
            public EngineSnapshot Snapshot() {
                List<AccountChoice> shown;
                // Copies each choice so callers never hold the run's own list.
                lock (accountsGate) shown = accounts.Select(x => new AccountChoice { Name = x.Name, Enabled = x.Enabled }).ToList();
                // Until a session exists, OtherInstance means another copy holds the lock.
                return new EngineSnapshot { Session = session != null ? session.Snapshot() : new SessionSnapshot { Status = otherInstance ? ZkStatus.OtherInstance : ZkStatus.NotConnected, BaseUrl = "https://journal.example" }, Accounts = shown, Events = log.Recent };
            }
            /// <summary>
            /// Runs on the thread pool and does nothing while stopping or before setup has created
            /// the session. Cancellation is ignored and other failures are logged instead of
            /// faulting the returned task.
            /// </summary>
            public Task OperationAsync(Func<SessionCoordinator, Task> action) { return Task.Run(async () => { if (stopping || session == null) return; try { await action(session).ConfigureAwait(false); } catch (OperationCanceledException) {} catch (Exception e) { log.Error("Could not finish this RenviTec action", e); } }); }
            void Wake() { try { wake.Release(); } catch (SemaphoreFullException) {} catch (ObjectDisposedException) {} }
            /// <summary>
            /// The lock file is kept open with FileShare.None for the whole run. Codes 32 and 33
            /// count as contention and are retried every 200 ms. After 10000 ms of unbroken
            /// contention it returns false, so contention first seen at t=0 gives up on the first
            /// failure at or after t=10000. Any other I/O or access error resets that clock, is
            /// logged and is retried after 15 s.
            /// </summary>
            async Task<bool> AcquireLockAsync() {
                long contentionStarted = 0;
                while (!stopping) {
                    cancel.Token.ThrowIfCancellationRequested();
                    try { Directory.CreateDirectory(folder); runningLock = new FileStream(Path.Combine(folder, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return true; }
                    catch (IOException error) { int code = error.HResult & 0xffff; if (code == 32 || code == 33) { if (contentionStarted == 0) contentionStarted = Helpers.NowMs(); if (Helpers.NowMs() - contentionStarted >= 10000) return false; await Task.Delay(200, cancel.Token).ConfigureAwait(false); } else { contentionStarted = 0; log.Error(UiText.SaveFailed, error); await Task.Delay(15000, cancel.Token).ConfigureAwait(false); } }
                    catch (UnauthorizedAccessException error) { contentionStarted = 0; log.Error(UiText.SaveFailed, error); await Task.Delay(15000, cancel.Token).ConfigureAwait(false); }
                }
                return false;
            }
            async Task LifetimeAsync() {
                try {
                    // Another copy holds the lock: show OtherInstance and idle until cancelled.
                    if (!await AcquireLockAsync().ConfigureAwait(false)) { otherInstance = true; Publish(); await Task.Delay(Timeout.Infinite, cancel.Token).ConfigureAwait(false); return; }
                    // Any failure rebuilds every component from scratch after 15 s, until all of
                    // them construct.
                    while (!stopping) {
                        try {
                            // One AtomicFileStore is shared by the settings, outbox and
                            // open-trades files.
                            var writer = new AtomicFileStore();
                            settings = new Settings(Path.Combine(folder, "settings.json"), writer, new WindowsTokenProtector(), log.Write);
                            var outbox = new OutboxQueue(Path.Combine(folder, "outbox.jsonl"), writer, log.Write);
                            fills = new FillCoordinator(new TradeBuilder(TimeZoneInfo.Local, log.Write), new OpenTradesFile(Path.Combine(folder, "open-trades.json"), writer, log.Write), outbox);
                            api = new ApiClient(settings.BaseUrl, log.ProtectSecret);
                            session = new SessionCoordinator(settings, outbox, api, log);
                            session.Changed += Publish;
                            session.WorkAvailable += Wake;
                            outbox.DurableAdded += trade => { log.TradeClosed(trade); session.NotifyQueued(); };
                            outbox.ReadyToSend += session.NotifyQueued;
                            break;
                        } catch (Exception error) { log.Error(UiText.SaveFailed, error); await Task.Delay(15000, cancel.Token).ConfigureAwait(false); }
                    }
                    // A stop during setup leaves here before any loop or watcher starts.
                    cancel.Token.ThrowIfCancellationRequested();
                    // The fill loop starts before the watcher, so fills the watcher queues are
                    // consumed.
                    fillTask = Task.Run(FillLoop);
                    watcher = new AccountWatcher(settings, log, QueueFill, QueueReset, QueueResync, Queue, SetAccounts);
                    // BeginStop can run before watcher is assigned and so miss it; the check after
                    // Start stops it in that case.
                    watcher.Start(); if (stopping) watcher.Stop();
                    senderTask = Task.Run(SenderLoopAsync);
                    log.Write("RenviTec engine started (Active)."); Publish();
                    // Both loops end only after BeginStop, through CompleteAdding or cancellation.
                    await Task.WhenAll(fillTask, senderTask).ConfigureAwait(false);
                } catch (OperationCanceledException) { } catch (Exception error) { log.Error("Could not start RenviTec", error); }
                finally {
                    // Loops are awaited and the session quiesced before the API client is
                    // disposed. The lock file is released only after that, so a new run cannot
                    // take it while this one is still finishing.
                    BeginStop();
                    if (fillTask != null) try { await fillTask.ConfigureAwait(false); } catch (Exception) {}
                    if (senderTask != null) try { await senderTask.ConfigureAwait(false); } catch (Exception) {}
                    if (session != null) await session.QuiesceAsync().ConfigureAwait(false);
                    if (api != null) api.Dispose();
                    log.Write("RenviTec engine stopped."); log.Changed -= Publish;
                    if (runningLock != null) runningLock.Dispose();
                    // Only a run that is still current clears itself and launches the pending
                    // owner.
                    lock (gate) { if (object.ReferenceEquals(current, this)) { current = null; if (pendingOwner != null) { object nextOwner = pendingOwner; pendingOwner = null; current = new Run(nextOwner); current.Launch(); } } }
                    Publish();
                }
            }
            void FillLoop() {
                try {
                    // Accounts disabled in settings are pruned and persistence is retried both
                    // before the loop and after it drains.
                    fills.PruneDisabledAccounts(settings.IsEnabled); fills.RetryPersistence();
                    while (!work.IsCompleted) {
                        Action action;
                        // IsCompleted becomes true only after CompleteAdding and once the queue is
                        // empty, so queued work drains before exit. Each idle second with no
                        // action retries persistence.
                        if (work.TryTake(out action, 1000)) { try { action(); } catch (Exception error) { log.Error("Could not handle a fill", error); } }
                        else fills.RetryPersistence();
                    }
                    fills.PruneDisabledAccounts(settings.IsEnabled); fills.RetryPersistence();
                } catch (Exception error) { log.Error("Could not save open trades", error); }
            }
            async Task SenderLoopAsync() {
                try {
                    while (!cancel.IsCancellationRequested) {
                        await session.ProcessAsync(Helpers.NowMs(), cancel.Token).ConfigureAwait(false);
                        SessionSnapshot state = session.Snapshot();
                        // A NextTryMs of long.MaxValue waits int.MaxValue ms, effectively until
                        // woken. A next try 5000 ms ahead waits 5000 ms unless Wake fires first,
                        // and an overdue one waits 0.
                        long delay = state.NextTryMs == long.MaxValue ? int.MaxValue : Math.Max(0, state.NextTryMs - Helpers.NowMs());
                        await wake.WaitAsync((int)Math.Min(int.MaxValue, delay), cancel.Token).ConfigureAwait(false);
                    }
                } catch (OperationCanceledException) { } catch (Exception error) { log.Error("Could not send waiting trades", error); }
            }
        }
        public static event Action Changed;
        /// <summary>
        /// Each handler is called on its own, and its exceptions are swallowed so one failing
        /// subscriber cannot block the rest.
        /// </summary>
        static void Publish() { Action handler = Changed; if (handler != null) foreach (Action one in handler.GetInvocationList()) { try { one(); } catch (Exception) {} } }
        public static bool Start(object owner) {
            lock (gate) {
                // A running run returns true only to its own owner, and any other owner gets
                // false. A stopping run makes this owner the pending one, replacing any earlier
                // one, and returns true.
                if (current != null && !current.Stopping) return object.ReferenceEquals(current.Owner, owner);
                if (current != null) { pendingOwner = owner; return true; }
                current = new Run(owner); current.Launch(); return true;
            }
        }
        /// <summary>
        /// Only the matching owner can clear the pending slot or stop the current run.
        /// </summary>
        public static void Stop(object owner) { lock (gate) { if (object.ReferenceEquals(pendingOwner, owner)) pendingOwner = null; if (current != null && object.ReferenceEquals(current.Owner, owner)) current.BeginStop(); } }
        static Run ActiveRun() { lock (gate) return current; }
        /// <summary>
        /// With no run it returns a NotConnected snapshot with empty account and event lists.
        /// </summary>
        public static EngineSnapshot Snapshot() { Run run = ActiveRun(); if (run != null) return run.Snapshot(); return new EngineSnapshot { Session = new SessionSnapshot { Status = ZkStatus.NotConnected, NextTryMs = 0, BaseUrl = "https://journal.example" }, Accounts = new List<AccountChoice>(), Events = new List<string>() }; }
        /// <summary>
        /// With no run it returns an already completed task and does nothing.
        /// </summary>
        public static Task ConnectAsync(string input) { Run run = ActiveRun(); return run == null ? Task.FromResult(0) : run.OperationAsync(s => s.ConnectAsync(input, Environment.MachineName, Helpers.NowMs(), run.Cancellation)); }
        public static Task DisconnectAsync() { Run run = ActiveRun(); return run == null ? Task.FromResult(0) : run.OperationAsync(s => s.DisconnectAsync(Helpers.NowMs(), run.Cancellation)); }
        public static Task SetAccountAsync(string name, bool enabled) {
            Run run = ActiveRun(); if (run == null) return Task.FromResult(0);
            return run.OperationAsync(async s => {
                // After the session call, disabling queues fills.Disable and then a rescan. Both
                // run on the fill thread in that order and are skipped if the run began stopping
                // meanwhile.
                await s.SetAccountAsync(name, enabled, run.Cancellation).ConfigureAwait(false); if (run.Stopping) return;
                if (!enabled) run.Queue(() => run.fills.Disable(name));
                run.Queue(() => { if (run.watcher != null) run.watcher.Rescan(); });
            });
        }
        public static void TryNow() { Run run = ActiveRun(); if (run != null && !run.Stopping && run.session != null) run.session.TryNow(); }
        /// <summary>
        /// The error is logged through the fill queue, so it is dropped once the run is stopping.
        /// </summary>
        public static void ReportError(string context, Exception exception) {
            try { Run run = ActiveRun(); if (run != null) run.Queue(() => run.log.Error(context, exception)); } catch (Exception) {}
        }
    }
}
