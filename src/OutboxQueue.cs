/*
 * Keeps a persisted list of waiting trades, capped at 500, plus a separate journal of invalidated
 * identities and a block-all flag, so those trades are not stored or sent again after a restart.
 * Mutations change in-memory rows under a lock and mark them dirty. FlushLocked writes the journal
 * first and then the whole rows file, and only when both succeed does it queue DurableAdded
 * notifications, which PublishAdded raises outside the lock. Peek offers nothing while anything is
 * unsaved or blocked, and restored rows stay unsendable until ValidateRestored checks them against
 * an account snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    // Durable identity set defeats restart/resync reuse of an invalidated ExecId.
    public sealed class OutboxQueue
    {
        private readonly string path;
        private readonly IAtomicFileStore files;
        private readonly Action<string> log;
        private bool dirty = false, journalDirty, blockAll;
        private readonly object gate = new object();
        private readonly SemaphoreSlim dispatch = new SemaphoreSlim(1, 1);
        public List<string> Invalidated { get { lock (gate) return invalidated.ToList(); } }
        public bool BlockAll { get { lock (gate) return blockAll; } }
        public void LogFull() { log(UiText.QueueFull); }
        // Any enqueue/remove/clear/invalidate is one transaction against reservation and upload.
        public IDisposable EnterMutation() { dispatch.Wait(); return new Release(dispatch); }
        public async Task<IDisposable> EnterSendAsync(CancellationToken cancellation)
        { await dispatch.WaitAsync(cancellation).ConfigureAwait(false); return new Release(dispatch); }
        private sealed class Release : IDisposable
        {
            private SemaphoreSlim semaphore;
            public Release(SemaphoreSlim value) { semaphore = value; }
            /// <summary>
            /// Exchanging to null makes a second Dispose do nothing, so the permit is released only
            /// once.
            /// </summary>
            public void Dispose() { var held = Interlocked.Exchange(ref semaphore, null); if (held != null) held.Release(); }
        }
        private readonly List<OutboxLine> rows = new List<OutboxLine>();
        /// <summary>
        /// Identities added since the last successful flush, so only rows that reached disk are
        /// announced.
        /// </summary>
        private readonly HashSet<string> newlyAdded = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<TradeRecord> notifications = new Queue<TradeRecord>();
        public event Action<TradeRecord> DurableAdded;
        public event Action ReadyToSend;
        private readonly HashSet<string> invalidated = new HashSet<string>(StringComparer.Ordinal);
        public OutboxQueue(string filePath, IAtomicFileStore store, Action<string> writeLog)
        {
            path = filePath; files = store; log = writeLog ?? (a => { }); Load();
        }
        public int Count { get { lock (gate) return rows.Count; } }
        public bool IsDirty { get { lock (gate) return dirty || journalDirty; } }
        private void Load()
        {
            try
            {
                var journal = path + ".invalidations";
                if (files.Exists(journal))
                {
                    InvalidationState state;
                    // A journal that cannot be read, or that has no keys, blocks every trade and
                    // is marked dirty, so the next flush rewrites it with the block set.
                    if (!Json.TryRead(files.Read(journal), out state) || state.Keys == null)
                    { blockAll = true; journalDirty = true; log("Could not verify waiting-trade invalidations. Waiting trades will not be sent."); }
                    else { blockAll = state.BlockAll; foreach (var k in state.Keys) invalidated.Add(k); }
                }
                if (!files.Exists(path)) return;
                var text = files.Read(path); if (text.Length == 0) return;
                var bad = 0; foreach (var line in text.Split('\n'))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    OutboxLine row;
                    if (!Json.TryRead(line, out row) || row.Trade == null
                        || string.IsNullOrEmpty(row.Trade.Account) || string.IsNullOrEmpty(row.Trade.ExitExecId))
                    { bad++; continue; }
                    // Every loaded row needs validation again, so Peek skips it until
                    // ValidateRestored clears the flag.
                    row.Trade.Provenance = row.Provenance; row.Trade.RequiresValidation = true;
                    // Rows already invalidated are dropped and dirty is set, so the next flush
                    // rewrites the file without them; for repeated identities only the first row
                    // is kept.
                    if (blockAll || invalidated.Contains(row.Identity)) { dirty = true; continue; }
                    if (!rows.Any(x => x.Identity == row.Identity)) rows.Add(row);
                }
                if (bad != 0) log("Skipped " + bad + " damaged waiting-list lines.");
                // Keeps the newest 500 by trimming from the front; for example, 520 loaded rows
                // lose the first 20.
                if (rows.Count > 500) { rows.RemoveRange(0, rows.Count - 500); dirty = true; log(UiText.QueueFull); }
            }
            catch (Exception) { log(UiText.SaveFailed); throw; }
        }
        // Durable before reported success. Identity is account+ExecId; replay cannot duplicate.
        public bool Add(TradeRecord trade)
        {
            bool result;
            lock (gate)
            {
                // Blocked or invalidated trades report success without being stored.
                if (blockAll || invalidated.Contains(trade.Key)) result = true;
                else if (rows.Any(x => x.Identity == trade.Key)) result = (!dirty && !journalDirty) || FlushLocked();
                else
                {
                    rows.Add(new OutboxLine { Key = trade.Account + "|" + trade.ExitExecId, QueuedAt = Helpers.NowMs(), Trade = trade, Provenance = trade.Provenance });
                    newlyAdded.Add(trade.Key); dirty = true;
                    // Above 500 rows the oldest is evicted and removed from newlyAdded, so it is
                    // never announced.
                    if (rows.Count > 500) { var removed = rows[0]; newlyAdded.Remove(removed.Identity); rows.RemoveAt(0); log(UiText.QueueFull); }
                    result = FlushLocked();
                }
            }
            // Publishing runs after the lock is released, so handlers can call back into the
            // queue.
            PublishAdded(); return result;
        }
        public bool TryFlush() { bool result; lock (gate) result = (!dirty && !journalDirty) || FlushLocked(); PublishAdded(); return result; }
        // Full-file write only.
        private void SaveRows(List<OutboxLine> next)
        {
            files.Write(path, string.Join("\n", next.Select(x => Json.Write(x))) + (next.Count == 0 ? "" : "\n"));
        }
        private bool FlushLocked()
        {
            // The journal is saved first; if that fails the rows are not written and dirty stays
            // set.
            if (!SaveJournalLocked()) return false;
            try { SaveRows(rows); } catch (Exception) { log(UiText.SaveFailed); return false; }
            // Only rows still present are announced, so an entry evicted or dropped before the
            // flush is skipped.
            dirty = false; var added = rows.Where(x => newlyAdded.Contains(x.Identity)).Select(x => x.Trade).ToList();
            newlyAdded.Clear(); foreach (var trade in added) notifications.Enqueue(trade); return true;
        }
        private void PublishAdded()
        {
            List<TradeRecord> added; lock (gate) { added = notifications.ToList(); notifications.Clear(); }
            foreach (var trade in added)
            { var handlers = DurableAdded; if (handlers != null) foreach (Action<TradeRecord> handler in handlers.GetInvocationList()) try { handler(trade); } catch (Exception) { } }
        }
        public List<OutboxLine> Peek(int count)
        { lock (gate) return dirty || journalDirty || blockAll ? new List<OutboxLine>() : rows.Where(x => !x.Trade.RequiresValidation).Take(count).ToList(); }
        private bool SaveJournalLocked()
        {
            if (!journalDirty) return true;
            try { files.Write(path + ".invalidations", Json.Write(new InvalidationState { Keys = invalidated.ToList(), BlockAll = blockAll })); }
            catch (Exception) { log(UiText.SaveFailed); return false; }
            journalDirty = false; return true;
        }
        public void ImportInvalidations(IEnumerable<string> identities, bool all)
        {
            // Marks the journal and rows dirty but saves nothing; a later flush persists the
            // change.
            lock (gate) { foreach (var id in identities ?? new string[0]) if (invalidated.Add(id)) journalDirty = true; if (all && !blockAll) { blockAll = true; journalDirty = true; } DropInvalidatedLocked(); }
        }
        private void DropInvalidatedLocked()
        {
            foreach (var row in rows.Where(x => blockAll || invalidated.Contains(x.Identity)).ToList()) { rows.Remove(row); newlyAdded.Remove(row.Identity); dirty = true; }
            // Above 5000 invalidated identities the set is replaced by blockAll and every row is
            // discarded.
            if (invalidated.Count > 5000)
            { invalidated.Clear(); blockAll = true; journalDirty = true; rows.Clear(); newlyAdded.Clear(); dirty = true; log("Waiting-trade safety history is full. Trades will not be sent."); }
        }
        public void InvalidateRecords(IEnumerable<string> identities)
        {
            // The journal is saved before rows are dropped; rows are rewritten only if something
            // made them dirty.
            lock (gate) { foreach (var id in identities) if (invalidated.Add(id)) journalDirty = true; SaveJournalLocked(); DropInvalidatedLocked(); if (dirty) FlushLocked(); }
        }
        public void Correct(Fill fill, IEnumerable<TradeRecord> pending)
        {
            List<string> ids;
            // Rows and pending records without provenance count as affected, and the identities
            // from both are merged without duplicates.
            lock (gate) { ids = rows.Where(x => x.Provenance == null || x.Provenance.AffectedBy(fill)).Select(x => x.Identity)
                .Concat(pending.Where(x => x.Provenance == null || x.Provenance.AffectedBy(fill)).Select(x => x.Key)).Distinct(StringComparer.Ordinal).ToList(); }
            if (ids.Count == 0) { log("Execution correction: no affected waiting trade. Already dispatched trades cannot be changed."); return; }
            log("Not sent: execution " + fill.Op + " invalidated " + ids.Count + " waiting trade(s).");
            InvalidateRecords(ids);
        }
        public void ValidateRestored(string account, AccountSnapshot snapshot)
        {
            var ids = new List<string>(); bool changed = false;
            // Only rows needing validation whose provenance is missing, incomplete or tied to this
            // account are checked; verified rows become sendable and the rest are invalidated.
            lock (gate) foreach (var row in rows.Where(x => x.Trade.RequiresValidation
                && (x.Provenance == null || !x.Provenance.Complete || x.Provenance.Account == account)).ToList())
                    if (row.Provenance != null && row.Provenance.VerifiedBy(account, snapshot)) { row.Trade.RequiresValidation = false; changed = true; }
                    else ids.Add(row.Identity);
            if (ids.Count != 0) { log("Not sent: restored waiting trades lack unchanged execution history."); InvalidateRecords(ids); }
            // ReadyToSend fires only when at least one row became sendable.
            var ready = ReadyToSend; if (changed && ready != null) ready();
        }
        public bool Remove(IEnumerable<string> identities)
        {
            // Pending changes are flushed first; the new list is written before memory is updated,
            // so a failed write leaves the rows intact.
            lock (gate) { if (dirty && !FlushLocked()) return false; var keys = new HashSet<string>(identities, StringComparer.Ordinal);
                var finalRows = rows.Where(x => !keys.Contains(x.Identity)).ToList();
                try { SaveRows(finalRows); } catch (Exception) { log(UiText.SaveFailed); return false; }
                rows.Clear(); rows.AddRange(finalRows); return true; }
        }
    }
}
