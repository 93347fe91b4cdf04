/*
 * Turns a stream of fills into finished trade records, holding at most one open trade per
 * account-and-instrument key. Process picks Add, Update or Remove, taking the fill's own Op or
 * inferring Update from a bounded set of execution ids already seen. OnAdd works out the position
 * just before each fill to open, extend, reduce, close or flip a trade. Trades whose start or
 * continuity cannot be proven are kept as UnknownStart placeholders so later fills still line up
 * with the real position. Update, Remove, reset and resync calls check held trades against what
 * the account reports, and Restore reloads saved trades.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    // Turns live fills and account reports into RenviTec trades.
    public sealed class TradeBuilder
    {
        private readonly TimeZoneInfo localZone;
        private readonly Action<string> log;

        /// <summary>
        /// Open trades by key; Start and MoveUnknown overwrite whatever is stored under the key.
        /// </summary>
        private readonly Dictionary<string, OpenTrade> open = new Dictionary<string, OpenTrade>(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose unknown-position message was already logged, so LogUnknown writes it once;
        /// Start, Drop and the late-fill path clear a key so the message can appear again.
        /// </summary>
        private readonly HashSet<string> unknownLogged = new HashSet<string>(StringComparer.Ordinal);

        // Fills already handled.
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of the seen keys, used to evict the oldest once more than 5000 are held;
        /// seen and seenOrder must change together.
        /// </summary>
        private readonly Queue<string> seenOrder = new Queue<string>();

        public TradeBuilder(TimeZoneInfo zone, Action<string> writeLog)
        {
            // Null arguments fall back to the local time zone and to a log that discards messages.
            localZone = zone ?? TimeZoneInfo.Local;
            log = writeLog ?? (m => { });
        }

        /// <summary>
        /// Builds a new list on each call, so callers can enumerate it while the builder keeps
        /// changing.
        /// </summary>
        public List<OpenTrade> Open => open.Values.ToList();
        public int SeenCount => seen.Count;

        // Open trades saved before a restart come back with their fills marked as handled; the
        // account's next resync checks them against NinjaTrader.
        public void Restore(IEnumerable<OpenTrade> trades)
        {
            foreach (var trade in trades)
            {
                // A restored trade replaces any held trade with the same key. Marking its fill ids
                // as seen makes a redelivered fill without Op route to Update, and OnAdd would
                // skip it through Remember.
                open[trade.Key] = trade;
                foreach (var applied in trade.Fills) if (applied != null) Remember(trade.Account, applied.ExecId);
            }
        }

        /// <summary>
        /// Returns true only the first time a key enters the window; past 5000 keys the oldest are
        /// forgotten, so a very old id counts as new again.
        /// </summary>
        private bool Remember(string account, string id)
        {
            var key = Helpers.PairKey(account, id);
            if (!seen.Add(key)) return false;
            seenOrder.Enqueue(key);
            while (seenOrder.Count > 5000) seen.Remove(seenOrder.Dequeue());
            return true;
        }

        // Give one fill to the engine. Returns trades that are now finished (usually 0 or 1).
        public List<TradeRecord> Process(Fill fill)
        {
            // Operation is read before OnAdd calls Remember, so a fill without Op whose id was
            // already seen goes to OnUpdate and is not added twice.
            var operation = Operation(fill);
            if (operation == "Update")
            {
                OnUpdate(fill);
                return new List<TradeRecord>();
            }
            if (operation == "Remove")
            {
                OnRemove(fill);
                return new List<TradeRecord>();
            }
            if (operation != "Add")
            {
                log("Skipped an unknown fill operation.");
                return new List<TradeRecord>();
            }

            return OnAdd(fill);
        }

        public string Operation(Fill fill)
        {
            // An explicit Op wins even for an unseen id; only an empty Op falls back to the seen
            // check.
            if (!string.IsNullOrEmpty(fill.Op)) return fill.Op;
            return seen.Contains(Helpers.PairKey(fill.Account, fill.ExecId)) ? "Update" : "Add";
        }

        public List<TradeRecord> OnAdd(Fill f)
        {
            var output = new List<TradeRecord>();
            // A fill with zero or negative quantity or a missing id returns no records and is not
            // remembered.
            if (f.Qty <= 0 || string.IsNullOrEmpty(f.ExecId) || string.IsNullOrEmpty(f.Account) || string.IsNullOrEmpty(f.Instrument))
                return output;
            if (!Remember(f.Account, f.ExecId)) return output; // already handled

            int delta = f.IsBuy ? f.Qty : -f.Qty;          // +buy / -sell
            // Example: a sell of 5 that ends at -2 gives delta -5 and before 3, a long of 3 that
            // this fill closes and flips.
            long before = (long)f.PositionAfter - delta;   // position just before this fill

            OpenTrade trade;
            open.TryGetValue(f.Key, out trade);

            // A late fill cannot start a new trade.
            if (!f.IsPlayback && f.ArrivedMs - f.TimeMs > 900000L)
            {
                // Fills arriving more than 900000 ms (15 minutes) after their time, playback
                // excepted, only move the held position to PositionAfter as unknown, or drop it
                // when flat. Clearing the key first lets a later unknown message be logged for a
                // trade that was trusted until now.
                if (trade != null && !trade.UnknownStart) unknownLogged.Remove(f.Key);
                MoveUnknown(f, trade);
                return output;
            }
            // The position does not fit what we had. Keep the trade but do not send it.
            if (trade != null && !trade.UnknownStart && trade.Net != before)
                MakeUnknown(trade, "RenviTec missed a fill of this trade. Not sent. Add it later by CSV.");

            // A fill from flat always starts a fresh trade, replacing any placeholder or
            // mismatched trade held for this key.
            if (before == 0)
            {
                Start(f, f.Qty, f.Commission);
                return output;
            }

            // We did not see the trade open.
            if (trade == null || trade.UnknownStart)
            {
                // MoveUnknown keeps Net at PositionAfter so the next fill's before value matches
                // the real position.
                LogUnknown(f.Key, "Position in " + f.Instrument + " was open before RenviTec started. It is not sent. Add it later by CSV.");
                MoveUnknown(f, trade);
                // If this fill also reversed it, start a fresh trade for the new side.
                if (f.PositionAfter != 0 && Math.Sign(f.PositionAfter) != Math.Sign(before))
                {
                    var restQty = Math.Abs(f.PositionAfter);
                    // Commission is split by quantity: with before 3, a sell of 5 and after -2,
                    // the new trade gets 2/5 of it. Start replaces the placeholder MoveUnknown
                    // just stored.
                    Start(f, restQty, f.Commission * restQty / f.Qty);
                }
                return output;
            }

            // Same sign means the fill adds to the open side, for example before 3 and a buy of 2.
            if (Math.Sign(delta) == Math.Sign(before))
            {
                trade.AddEntry(f, f.Qty, f.Commission);
                CheckEvidenceLimit(trade);
                return output;
            }

            // Reduce it. Part may also reverse it.
            int reduce = (int)Math.Min(f.Qty, Math.Abs(before));
            // Example: before 3, a sell of 5, commission 10 gives reduce 3 and an exit fee of 6;
            // the remaining 4 goes to the flipped trade below, so both parts sum to the fill's
            // commission.
            decimal exitFee = f.Commission * reduce / f.Qty;
            trade.AddExit(f, reduce, exitFee);
            CheckEvidenceLimit(trade);

            // A partial reduction leaves the trade held; only a Net of zero closes it.
            if (trade.Net != 0) return output;

            Drop(trade.Key);
            // A closed trade that is not Sendable is dropped; a message is logged only when its
            // start was known.
            if (trade.Sendable)
                output.Add(trade.ToRecord(f, localZone));
            else if (!trade.UnknownStart)
                log("Not sent: currency " + (trade.Currency ?? "unknown") + " is not supported yet (" + trade.Account + " · " + trade.Instrument + ").");

            // Extra quantity flips the position.
            int rest = f.Qty - reduce;
            if (rest > 0) Start(f, rest, f.Commission - exitFee);
            return output;
        }

        private void Start(Fill fill, int quantity, decimal commission)
        {
            unknownLogged.Remove(fill.Key);
            open[fill.Key] = OpenTrade.Start(fill, quantity, commission);
        }

        private void Drop(string key)
        {
            open.Remove(key);
            unknownLogged.Remove(key);
        }

        private void LogUnknown(string key, string message)
        {
            if (unknownLogged.Add(key)) log(message);
        }

        private void MakeUnknown(OpenTrade trade, string reason)
        {
            trade.UnknownStart = true;
            trade.Broken = true;
            LogUnknown(trade.Key, reason + " (" + trade.Account + " · " + trade.Instrument + ")");
        }

        private void MoveUnknown(Fill fill, OpenTrade trade)
        {
            // A flat position leaves nothing to track, so the key is dropped. Otherwise a missing
            // trade gets an empty placeholder, and either way Net and IsLong follow PositionAfter.
            if (fill.PositionAfter == 0) { Drop(fill.Key); return; }
            if (trade == null) trade = new OpenTrade { Account = fill.Account, Instrument = fill.Instrument, Fills = new List<AppliedFill>(), EntryExecIds = new List<string>(), ExitNames = new List<string>() };
            trade.UnknownStart = true;
            trade.Net = fill.PositionAfter;
            trade.IsLong = trade.Net > 0;
            open[fill.Key] = trade;
        }

        private void CheckEvidenceLimit(OpenTrade trade)
        {
            // Checked only while the trade is still known, so an already unknown trade is not
            // marked again.
            if (trade.EvidenceLimitExceeded && !trade.UnknownStart)
                MakeUnknown(trade, "Not sent: this trade exceeded the local execution-evidence limit.");
        }

        private void ApplyCorrection(OpenTrade trade, AppliedFill applied, ExecutionEvidence corrected)
        {
            // The corrected evidence is compared with its commission set to the one this trade
            // already holds, so the match is judged with commission held fixed; the commission
            // difference is applied only after the check passes.
            var next = corrected.Copy();
            next.Commission = applied.SourceCommission;
            if (applied.Evidence == null || !applied.Evidence.Matches(next))
            {
                MakeUnknown(trade, "RenviTec missed a fill of this trade: an execution changed. Not sent. Add it later by CSV.");
                return;
            }
            // Example: a source commission of 4 on a fill of 4, with 2 applied to this trade,
            // corrected to 6, raises the trade commission by 2 × 2 / 4 = 1.
            trade.Commission += (corrected.Commission - applied.SourceCommission) * applied.AppliedQty / applied.SourceQty;
            applied.SourceCommission = corrected.Commission;
            applied.Evidence = corrected.Copy();
        }

        // A closed fill changed in NinjaTrader. If it was used in a trade we are still holding, that trade is no longer trustworthy.
        public void OnUpdate(Fill f)
        {
            // Only trades of the fill's account that applied this execution id are affected; when
            // none did, the method only logs a message.
            var touched = open.Values.Where(x =>
                x.Account == f.Account && x.Fills.Any(y => y != null && y.ExecId == f.ExecId)).ToList();
            if (touched.Count == 0) { log("A closed fill changed; affected waiting trades are invalidated. Already dispatched trades cannot be changed."); return; }
            // Trades already unknown get no correction.
            foreach (var trade in touched.Where(x => !x.UnknownStart))
            {
                var applied = trade.Fills.First(x => x != null && x.ExecId == f.ExecId);
                ApplyCorrection(trade, applied, ExecutionEvidence.From(f));
            }
        }

        // NinjaTrader removed a closed fill. Same risk: a trade we are holding used it.
        public void OnRemove(Fill f)
        {
            var touched = open.Values.Where(x =>
                x.Account == f.Account && x.Fills.Any(y => y != null && y.ExecId == f.ExecId)).ToList();
            if (touched.Count == 0) { log("A closed fill was removed; affected waiting trades are invalidated. Already dispatched trades cannot be changed."); return; }
            foreach (var trade in touched.Where(x => !x.UnknownStart))
                MakeUnknown(trade, "RenviTec missed a fill of this trade: an execution was removed. Not sent. Add it later by CSV.");
        }

        // An account reset clears executions, but does not prove that the position was flattened.
        public void OnReset(string account)
        {
            DropAccount(account);
            log(account + " was reset. Its open trades were dropped.");
        }

        // Remove what we held for one account.
        public void DropAccount(string account)
        {
            // Keys are copied to a list first because Drop changes the dictionary being
            // enumerated.
            foreach (var key in open.Where(x => x.Value.Account == account).Select(x => x.Key).ToList())
                Drop(key);
        }

        // After a disconnection, adopt the account's observed state without treating it as broker history.
        public void OnResync(string account, IEnumerable<PositionSnapshot> positions, IEnumerable<string> executionIds)
        {
            // Each id is turned into evidence through Evidence before the snapshot is built.
            OnResync(account, new AccountSnapshot(positions, executionIds.Select(id => Evidence(account, id)), true));
        }

        // An id alone carries no execution details, so an id this account's open trades applied
        // stands for the evidence they hold; any other id stays bare.
        public ExecutionEvidence Evidence(string account, string id)
        {
            // The first fill with this id and stored evidence, across all of this account's open
            // trades, is used.
            var applied = open.Values.Where(x => x.Account == account).SelectMany(x => x.Fills)
                .FirstOrDefault(x => x != null && x.ExecId == id && x.Evidence != null);
            return applied != null ? applied.Evidence.Copy() : new ExecutionEvidence { ExecId = id };
        }

        public void OnResync(string account, AccountSnapshot snapshot)
        {
            if (!snapshot.Consistent)
            {
                log("Account snapshot was inconsistent; positions were left unchanged (" + account + ").");
                return;
            }
            // Flat positions are left out, so a held trade missing from this map is treated as
            // closed. Two nonzero entries for the same instrument would make ToDictionary throw.
            var current = snapshot.Positions.Where(x => x.Net != 0).ToDictionary(x => Helpers.PairKey(account, x.Instrument), StringComparer.Ordinal);
            var executions = snapshot.Executions;
            // Only the first execution with a given id is used for corrections.
            var byExecId = executions.ToLookup(x => x.ExecId, StringComparer.Ordinal);

            // Drop / reconcile existing Opens first
            foreach (var trade in open.Values.Where(x => x.Account == account).ToList())
            {
                PositionSnapshot p;
                if (!current.TryGetValue(trade.Key, out p))
                {
                    // The account no longer has this position
                    if (!trade.UnknownStart)
                        log("Not sent: the account no longer has this open position (" + account + " · " + trade.Instrument + ").");
                    Drop(trade.Key);
                    continue;
                }
                // Still open at the broker. Check that it still matches what we applied.
                if (!trade.UnknownStart)
                {
                    // Snapshot order is kept: any execution after the trade's first applied entry
                    // that the trade did not apply means fills were missed. Executions before that
                    // entry are ignored, and when the entry is not found this check passes.
                    var instrumentExecutions = executions.Where(x => x.Instrument == trade.Instrument).ToList();
                    var firstAppliedFill = trade.Fills.FirstOrDefault(x => x.IsEntry);
                    int firstAppliedIndex = firstAppliedFill == null ? -1 : instrumentExecutions.FindIndex(x => x.ExecId == firstAppliedFill.ExecId);
                    var appliedIds = new HashSet<string>(trade.Fills.Select(x => x.ExecId), StringComparer.Ordinal);
                    bool unappliedAfterEntry = firstAppliedIndex >= 0 && instrumentExecutions.Skip(firstAppliedIndex + 1).Any(x => !appliedIds.Contains(x.ExecId));
                    // Tolerance is 1e-9 or 1e-13 of the stored average price, whichever is larger;
                    // at an average of 20000 it is 2e-9. A missing stored average counts as
                    // changed.
                    var epsilon = Math.Max(0.000000001m, Math.Abs(trade.PositionAveragePrice ?? 0m) * 0.0000000000001m);
                    bool changed = p.Net != trade.Net || p.PointValue != trade.PointValue || p.Currency != trade.Currency
                                || !trade.PositionAveragePrice.HasValue || Math.Abs(p.AveragePrice - trade.PositionAveragePrice.Value) > epsilon;
                    if (changed || unappliedAfterEntry)
                        MakeUnknown(trade, "Not sent: the position or execution list changed; continuity of this trade is unknown.");

                    foreach (var applied in trade.Fills)
                    {
                        // Stop correcting as soon as a check or a correction has made the trade
                        // unknown.
                        if (trade.UnknownStart) break;
                        var remote = byExecId[applied.ExecId].FirstOrDefault();
                        if (remote != null) ApplyCorrection(trade, applied, remote);
                    }
                }
                // Unknown trades take the account's net so later fills compute from the right
                // position.
                if (trade.UnknownStart) trade.Net = p.Net;
            }

            // Open positions that never had a trade object
            foreach (var p in current.Values)
            {
                // Positions that already have a held trade, including ones just reconciled, are
                // skipped; the rest get an unknown placeholder and one log message.
                string key = Helpers.PairKey(account, p.Instrument);
                if (open.ContainsKey(key)) continue;
                open[key] = new OpenTrade
                {
                    Account = account, Instrument = p.Instrument, Net = p.Net, IsLong = p.Net > 0,
                    UnknownStart = true, Fills = new List<AppliedFill>(), EntryExecIds = new List<string>(), ExitNames = new List<string>(),
                };
                LogUnknown(key, "Position in " + p.Instrument + " was open before RenviTec started. It is not sent. Add it later by CSV.");
            }
        }
    }
}
