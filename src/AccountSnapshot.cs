/*
 * Reads account positions between two execution reads and marks the result inconsistent if the two
 * reads differ, any execution is incomplete or repeated, times run backwards, or the last recorded
 * position disagrees with the live one. AccountEventBoundary counts fill callbacks per source
 * under a lock. A background capture is enqueued only if no fill arrived while it ran; otherwise
 * it is retried. ResyncBoundary pairs the captured snapshot with its apply step on the caller's
 * queue, so that step runs in queue order with fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    // Positions read between two execution reads; any change or gap marks the snapshot uncertain.
    public sealed class AccountSnapshot
    {
        private readonly List<PositionSnapshot> positions;
        private readonly List<ExecutionEvidence> executions;
        public bool Consistent { get; private set; }
        /// <summary>
        /// Each access returns fresh copies, so callers cannot change the snapshot's own lists.
        /// </summary>
        public List<PositionSnapshot> Positions { get { return positions.Select(CopyPosition).ToList(); } }
        public List<ExecutionEvidence> Executions { get { return executions.Select(x => x.Copy()).ToList(); } }
        public List<string> ExecutionIds { get { return executions.Select(x => x.ExecId).ToList(); } }
        public AccountSnapshot(IEnumerable<PositionSnapshot> current, IEnumerable<ExecutionEvidence> history, bool consistent = true)
        {
            positions = (current ?? new PositionSnapshot[0]).Select(CopyPosition).ToList();
            // Null inputs become empty lists, and null executions are dropped before copying.
            executions = (history ?? new ExecutionEvidence[0]).Where(x => x != null).Select(x => x.Copy()).ToList();
            Consistent = consistent;
        }
        private static PositionSnapshot CopyPosition(PositionSnapshot p)
        {
            return new PositionSnapshot { Instrument = p.Instrument, Net = p.Net, AveragePrice = p.AveragePrice, TickSize = p.TickSize, PointValue = p.PointValue, Currency = p.Currency };
        }
        /// <summary>
        /// Returns a copy flagged inconsistent and leaves this instance unchanged.
        /// </summary>
        public AccountSnapshot Uncertain() { return new AccountSnapshot(positions, executions, false); }
        public static AccountSnapshot Capture(Func<List<PositionSnapshot>> readPositions, Func<List<ExecutionEvidence>> readExecutions)
        {
            // Reading executions before and after the positions catches any execution that landed
            // during the position read; for example, 4 before and 5 after fails the count check.
            var before = readExecutions();
            var current = readPositions();
            var after = readExecutions();
            bool consistent = before.Count == after.Count && before.Zip(after, (a, b) => a.Matches(b)).All(x => x);
            if (after.Any(x => !x.Complete) || after.Select(x => x.ExecId).Distinct(StringComparer.Ordinal).Count() != after.Count) consistent = false;
            // For each instrument, TimeMs must not decrease in list order, and the last
            // PositionAfter must equal the live Net, counting a missing position as 0; for
            // example, a last PositionAfter of 2 with no open position marks the snapshot
            // inconsistent.
            foreach (var group in after.GroupBy(x => x.Instrument))
            {
                var ordered = group.ToList();
                if (ordered.Zip(ordered.Skip(1), (a, b) => a.TimeMs <= b.TimeMs).Any(x => !x)) consistent = false;
                var position = current.FirstOrDefault(x => x.Instrument == group.Key);
                if (ordered.Last().PositionAfter != (position == null ? 0 : position.Net)) consistent = false;
            }
            return new AccountSnapshot(current, after, consistent);
        }
    }
    // Apply the completed snapshot before the next account/timer/send operation.
    public static class ResyncBoundary
    {
        public static void Enqueue<T>(T source, Action<Action> enqueue, Func<T, AccountSnapshot> capture, Action beforeApply, Action<T, AccountSnapshot> apply)
        {
            // The capture runs at once on the calling thread, and only beforeApply and apply are
            // deferred to the queue.
            var snapshot = capture(source);
            enqueue(() => { if (beforeApply != null) beforeApply(); apply(source, snapshot); });
        }
    }
    // Queued transitions advance before workers can capture snapshots.
    public sealed class AccountEventBoundary<T> where T : class
    {
        private readonly Action<Action> enqueue;
        private readonly object gate = new object();
        /// <summary>
        /// Counts Fill calls per source; a source never filled reads as 0.
        /// </summary>
        private readonly Dictionary<T, long> revisions = new Dictionary<T, long>();
        public AccountEventBoundary(Action<Action> queue) { enqueue = queue; }
        private long Revision(T source) { long value; return revisions.TryGetValue(source, out value) ? value : 0; }
        /// <summary>
        /// The increment and the enqueue share one lock, so a Request cannot check the revision and
        /// enqueue between them.
        /// </summary>
        public void Fill(T source, Action apply) { lock (gate) { revisions[source] = Revision(source) + 1; enqueue(apply); } }
        public void Request(T source, Action<Action> background, Func<T, AccountSnapshot> capture, Action beforeApply, Action<T, AccountSnapshot> apply, Action<string> retryLog = null)
        {
            background(() => {
                // After 3 attempts that each crossed a fill, Request schedules itself again, so
                // retrying has no limit until a capture sees no fill.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    long before; lock (gate) before = Revision(source);
                    var snapshot = capture(source); bool boundaryCrossed;
                    // Enqueuing while holding the gate puts this snapshot's apply ahead of any
                    // later fill's apply.
                    lock (gate) { boundaryCrossed = Revision(source) != before; if (!boundaryCrossed) ResyncBoundary.Enqueue(source, enqueue, ignored => snapshot, beforeApply, apply); }
                    if (!boundaryCrossed) return;
                    if (retryLog != null) retryLog("Resync capture crossed an account callback; retrying before applying a snapshot.");
                }
                Request(source, background, capture, beforeApply, apply, retryLog);
            });
        }
    }
}
