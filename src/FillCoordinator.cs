/*
 * Sits between incoming fills and storage. TradeBuilder turns fills into open positions and closed
 * TradeRecords, and closed records wait in pending. RetryPersistence saves state to the
 * open-trades file and hands pending records to the outbox. The constructor restores the builder,
 * pending list and outbox invalidations from that file, then drops what is already invalidated.
 * Work that can rewrite earlier records, such as Update and Remove fills or resyncs, runs inside
 * an outbox mutation scope, and each change marks state dirty and persists at once.
 */
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class FillCoordinator
    {
        public TradeBuilder Builder { get; private set; }
        private readonly List<TradeRecord> pending;
        private readonly OpenTradesFile openFile;
        private readonly OutboxQueue outbox;
        /// <summary>
        /// Starts true, so the first RetryPersistence call saves even before any fill arrives.
        /// </summary>
        private bool dirty = true;

        public FillCoordinator(TradeBuilder builder, OpenTradesFile file, OutboxQueue queue)
        {
            Builder = builder;
            openFile = file;
            outbox = queue;
            OpenTradesState state = openFile.Load();
            pending = state.PendingClosed;
            Builder.Restore(state.OpenTrades);
            outbox.ImportInvalidations(state.Invalidated, state.BlockAll);
            DropInvalidated();
        }

        public void Apply(Fill fill)
        {
            string operation = Builder.Operation(fill);
            // An Update or Remove can change trades already closed. The outbox therefore corrects
            // the records it holds and the pending list, and invalidated keys are dropped before
            // the fill is processed.
            if (operation == "Update" || operation == "Remove")
            {
                using (outbox.EnterMutation())
                {
                    outbox.Correct(fill, pending);
                    DropInvalidated();
                    foreach (TradeRecord record in Builder.Process(fill))
                    {
                        // Records are deduplicated by Key, which is account plus exit execution
                        // id, so a replayed fill does not queue the same trade twice.
                        if (pending.Any(x => x.Key == record.Key)) continue;
                        pending.Add(record);
                    }
                    // The list is capped at 500. With 520 records, the 20 oldest at the front are
                    // removed and the outbox logs the overflow.
                    if (pending.Count > 500) { pending.RemoveRange(0, pending.Count - 500); outbox.LogFull(); }
                    dirty = true;
                    RetryPersistence();
                }
                return;
            }
            foreach (TradeRecord record in Builder.Process(fill))
            {
                if (pending.Any(x => x.Key == record.Key)) continue;
                pending.Add(record);
            }
            if (pending.Count > 500) { pending.RemoveRange(0, pending.Count - 500); outbox.LogFull(); }
            dirty = true;
            RetryPersistence();
        }

        private void DropInvalidated()
        {
            HashSet<string> keys = new HashSet<string>(outbox.Invalidated, System.StringComparer.Ordinal);
            // When BlockAll is set, every pending record is removed, not just the listed keys.
            pending.RemoveAll(x => outbox.BlockAll || keys.Contains(x.Key));
        }

        public void Reset(string account)
        {
            Builder.OnReset(account);
            dirty = true;
            RetryPersistence();
        }

        public void Disable(string account)
        {
            Builder.DropAccount(account);
            dirty = true;
            RetryPersistence();
        }

        public void PruneDisabledAccounts(System.Func<string, bool> isEnabled)
        {
            List<string> disabled = Builder.Open.Select(x => x.Account).Distinct()
                .Where(x => !isEnabled(x)).ToList();
            // Disable runs once per account and persists each time.
            foreach (string account in disabled) Disable(account);
        }

        public void Resync(string account, IEnumerable<PositionSnapshot> positions, IEnumerable<string> executionIds)
        {
            Resync(account, new AccountSnapshot(positions,
                executionIds.Select(id => Builder.Evidence(account, id)), true));
        }

        public void Resync(string account, AccountSnapshot snapshot)
        {
            using (outbox.EnterMutation())
            {
                Builder.OnResync(account, snapshot);
                // A record that still needs validation is invalidated when the snapshot does not
                // verify it and its provenance is missing, incomplete or from this account.
                // Complete provenance from another account waits for that account's resync.
                // Records the snapshot verifies stop needing validation.
                List<string> invalid = pending.Where(x => x.RequiresValidation &&
                    (x.Provenance == null || !x.Provenance.Complete || x.Provenance.Account == account) &&
                    (x.Provenance == null || !x.Provenance.VerifiedBy(account, snapshot))).Select(x => x.Key).ToList();
                if (invalid.Count > 0) outbox.InvalidateRecords(invalid);
                foreach (TradeRecord record in pending.Where(x => x.RequiresValidation &&
                    x.Provenance != null && x.Provenance.VerifiedBy(account, snapshot)))
                    record.RequiresValidation = false;
                outbox.ValidateRestored(account, snapshot);
                DropInvalidated();
                dirty = true;
                RetryPersistence();
            }
        }

        public bool RetryPersistence()
        {
            // Returns true at once when both this and the outbox are clean. Otherwise it saves the
            // file, moves accepted pending records into the outbox, flushes, moves again and saves
            // again. A failed flush returns false and leaves dirty unchanged; success requires
            // both saves.
            if (!dirty && !outbox.IsDirty) return true;
            bool fileOk = openFile.Save(Snapshot());
            foreach (TradeRecord record in pending.ToList()) if (outbox.Add(record)) pending.Remove(record);
            if (!outbox.TryFlush()) return false;
            foreach (TradeRecord record in pending.ToList()) if (outbox.Add(record)) pending.Remove(record);
            bool ok = openFile.Save(Snapshot()) & fileOk;
            dirty = !ok;
            return ok;
        }

        public OpenTradesState Snapshot()
        {
            return new OpenTradesState
            {
                OpenTrades = Builder.Open,
                PendingClosed = pending.ToList(),
                PendingProvenance = pending.Select(x => new PendingProvenance
                { Key = x.Key, Provenance = x.Provenance }).ToList(),
                Invalidated = outbox.Invalidated,
                BlockAll = outbox.BlockAll,
            };
        }
    }
}
