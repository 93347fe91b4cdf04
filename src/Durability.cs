/*
 * Builds round-trip trades from fills and keeps them across restarts. OpenTrade.Start opens a
 * trade from its first fill. AddEntry and AddExit fold later fills into quantity, value and
 * commission totals and record each fill as ExecutionEvidence. ToRecord turns the finished trade
 * into a TradeRecord whose TradeProvenance carries copies of that evidence, which can later be
 * checked against an account snapshot or tested against a new fill. OpenTradesFile reads and
 * writes the open trades, pending closed trades and their provenance as JSON through an atomic
 * file store, and the snake_case contracts model bodies for device claim, ping and trade upload
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>
    /// One position on an account and instrument, built up from fills and serialized with the rest
    /// of OpenTradesState. IsLong, EntryTime, PointValue and Currency are set from the opening
    /// fill, and none of the methods here changes them afterwards.
    /// </summary>
    [DataContract]
    public sealed class OpenTrade
    {
        [DataMember] public string Account { get; set; }
        [DataMember] public string Instrument { get; set; }
        [DataMember] public bool IsLong { get; set; }
        /// <summary>
        /// Signed open quantity: positive while long, negative while short. EntryQty and ExitQty
        /// are unsigned running totals.
        /// </summary>
        [DataMember] public int Net { get; set; }
        [DataMember] public int EntryQty { get; set; }
        /// <summary>
        /// Sum of quantity times price over entries, not an average; ToRecord divides it by
        /// EntryQty.
        /// </summary>
        [DataMember] public decimal EntryValue { get; set; }
        [DataMember] public int ExitQty { get; set; }
        [DataMember] public decimal ExitValue { get; set; }
        [DataMember] public decimal Commission { get; set; }
        [DataMember] public long EntryTime { get; set; }
        [DataMember] public List<string> EntryExecIds { get; set; }
        [DataMember] public decimal PointValue { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public bool UnknownStart { get; set; }
        [DataMember] public bool Broken { get; set; }
        [DataMember] public List<AppliedFill> Fills { get; set; }
        [DataMember] public List<string> ExitNames { get; set; }
        /// <summary>
        /// Quantity-weighted average of entry prices since the position was last flat; exits leave
        /// it unchanged.
        /// </summary>
        [DataMember] public decimal? PositionAveragePrice { get; set; }
        [DataMember] public bool EvidenceLimitExceeded { get; set; }
        public string Key { get { return Helpers.PairKey(Account, Instrument); } }
        /// <summary>
        /// A trade is only sendable if its starting state is known, it isn't marked broken, its
        /// evidence wasn't capped and its currency resolves to an ISO code.
        /// </summary>
        public bool Sendable { get { return !UnknownStart && !Broken && !EvidenceLimitExceeded && Helpers.CurrencyIso(Currency) != null; } }
        /// <summary>
        /// Currency is stored after CurrencyIso normalization and may end up null, which makes the
        /// trade unsendable. The lists are created before AddEntry because AddEntry and Remember
        /// append to them.
        /// </summary>
        public static OpenTrade Start(Fill fill, int quantity, decimal commission)
        {
            OpenTrade trade = new OpenTrade
            {
                Account = fill.Account,
                Instrument = fill.Instrument,
                IsLong = fill.IsBuy,
                EntryTime = fill.TimeMs,
                PointValue = fill.PointValue,
                Currency = Helpers.CurrencyIso(fill.Currency),
                EntryExecIds = new List<string>(),
                Fills = new List<AppliedFill>(),
                ExitNames = new List<string>()
            };
            trade.AddEntry(fill, quantity, commission);
            return trade;
        }
        private void Remember(Fill fill, int quantity, bool entry)
        {
            // Capped at ExecutionEvidence.MaximumCount. Past the cap the fill still counts in the
            // totals but leaves no evidence, and the flag keeps the trade from being Sendable.
            if (Fills.Count >= ExecutionEvidence.MaximumCount) { EvidenceLimitExceeded = true; return; }
            // SourceQty keeps the fill's full quantity while AppliedQty keeps the part applied to
            // this trade. The two differ when a caller passes only part of a fill.
            Fills.Add(new AppliedFill
            {
                ExecId = fill.ExecId,
                SourceQty = fill.Qty,
                AppliedQty = quantity,
                Price = fill.Price,
                SourceCommission = fill.Commission,
                IsBuy = fill.IsBuy,
                IsEntry = entry,
                Evidence = ExecutionEvidence.From(fill)
            });
        }
        public void AddEntry(Fill fill, int quantity, decimal commission)
        {
            // Example: long Net 2 with average 100, add 1 at 103; total = 100*2 + 1*103 = 303 and
            // the new average is 303/3 = 101. From flat, total is just the fill price and becomes
            // the average.
            long oldExposure = Math.Abs((long)Net);
            decimal total = oldExposure == 0 ? fill.Price : ((PositionAveragePrice ?? fill.Price) * oldExposure + quantity * fill.Price);
            PositionAveragePrice = oldExposure == 0 ? total : total / (oldExposure + quantity);
            // checked makes an overflowing quantity throw OverflowException instead of wrapping,
            // so no totals are updated after a failed step.
            Net = checked(Net + (IsLong ? quantity : -quantity));
            EntryQty = checked(EntryQty + quantity);
            EntryValue += quantity * fill.Price;
            Commission += commission;
            // Only the first 10 entry ids are kept here, while every fill still goes into Fills up
            // to the evidence cap.
            if (EntryExecIds.Count < 10) EntryExecIds.Add(Helpers.SafeId(fill.ExecId));
            Remember(fill, quantity, true);
        }
        public void AddExit(Fill fill, int quantity, decimal commission)
        {
            // Exits move Net toward zero. For example, short Net -3 with an exit of 1 gives -3 -
            // (-1) = -2.
            Net = checked(Net - (IsLong ? quantity : -quantity));
            ExitQty = checked(ExitQty + quantity);
            ExitValue += quantity * fill.Price;
            Commission += commission;
            string name = Helpers.Cut(fill.Name, 32);
            // Keeps distinct, non-empty exit names in the order they first appear, each cut to 32
            // characters.
            if (name.Length > 0 && !ExitNames.Contains(name)) ExitNames.Add(name);
            Remember(fill, quantity, false);
        }
        /// <summary>
        /// Expects at least one entry and one exit, because decimal division by zero in the price
        /// averages throws. Example: long 2 at 100 (EntryValue 200) and exit 2 at 105 (ExitValue
        /// 210) gives points 10; with PointValue 50 that is 500 before commission is subtracted in
        /// cents.
        /// </summary>
        public TradeRecord ToRecord(Fill closingFill, TimeZoneInfo localZone)
        {
            decimal points = IsLong ? ExitValue - EntryValue : EntryValue - ExitValue;
            long commissionCents = Helpers.Cents(Commission);
            string exit = Helpers.Cut(closingFill.Name, 32);
            // Evidence is copied so the record's provenance shares no objects with this trade.
            // Null evidence entries stay null, which makes the provenance incomplete.
            return new TradeRecord
            {
                Account = Helpers.Cut64(Account),
                Instrument = Helpers.Cut64(Instrument),
                Side = IsLong ? "long" : "short",
                Qty = EntryQty,
                EntryTime = EntryTime,
                ExitTime = closingFill.TimeMs,
                EntryPrice = (double)Math.Round(EntryValue / EntryQty, 8),
                ExitPrice = (double)Math.Round(ExitValue / ExitQty, 8),
                CommissionCents = commissionCents,
                PnlCents = Helpers.Cents(points * PointValue) - commissionCents,
                Currency = Currency,
                PointValue = (double)PointValue,
                ExitExecId = Helpers.SafeId(closingFill.ExecId),
                EntryExecIds = new List<string>(EntryExecIds),
                ExitName = exit.Length == 0 ? null : exit,
                LocalDate = Helpers.LocalDate(closingFill.TimeMs, localZone),
                LogExitNames = string.Join(", ", ExitNames),
                Provenance = new TradeProvenance
                {
                    Account = Account,
                    Instrument = Instrument,
                    Executions = Fills.ConvertAll(x => x.Evidence == null ? null : x.Evidence.Copy())
                }
            };
        }
    }

    /// <summary>
    /// Field-by-field copy of one fill, kept so a trade can later be compared with the account's
    /// own execution list.
    /// </summary>
    [DataContract]
    public sealed class ExecutionEvidence
    {
        /// <summary>
        /// OpenTrade.Remember caps a trade's evidence at this count, so capped trades still pass
        /// provenance completeness.
        /// </summary>
        public const int MaximumCount = 5000;
        [DataMember] public string ExecId { get; set; }
        [DataMember] public string Instrument { get; set; }
        [DataMember] public bool IsBuy { get; set; }
        [DataMember] public int Qty { get; set; }
        [DataMember] public decimal Price { get; set; }
        [DataMember] public decimal Commission { get; set; }
        [DataMember] public long TimeMs { get; set; }
        [DataMember] public int PositionAfter { get; set; }
        [DataMember] public decimal PointValue { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public string Name { get; set; }
        public static ExecutionEvidence From(Fill fill)
        {
            // A null Name becomes "", so two evidences built from the same fill compare equal in
            // Matches.
            return new ExecutionEvidence
            {
                ExecId = fill.ExecId,
                Instrument = fill.Instrument,
                IsBuy = fill.IsBuy,
                Qty = fill.Qty,
                Price = fill.Price,
                Commission = fill.Commission,
                TimeMs = fill.TimeMs,
                PositionAfter = fill.PositionAfter,
                PointValue = fill.PointValue,
                Currency = fill.Currency,
                Name = fill.Name ?? ""
            };
        }
        /// <summary>
        /// A shallow clone is enough, because every member is a value type or an immutable string.
        /// </summary>
        public ExecutionEvidence Copy() { return (ExecutionEvidence)MemberwiseClone(); }
        /// <summary>
        /// Price, Commission and PositionAfter aren't checked, so a zero price still counts as
        /// complete.
        /// </summary>
        public bool Complete
        {
            get
            {
                return !string.IsNullOrEmpty(ExecId) && !string.IsNullOrEmpty(Instrument)
                    && Qty > 0 && TimeMs > 0 && PointValue > 0M && Currency != null;
            }
        }
        /// <summary>
        /// Exact equality on every field. Decimal == compares values, so 1.0 and 1.00 count as the
        /// same price.
        /// </summary>
        public bool Matches(ExecutionEvidence other)
        {
            return other != null && ExecId == other.ExecId && Instrument == other.Instrument
                && IsBuy == other.IsBuy && Qty == other.Qty && Price == other.Price
                && Commission == other.Commission && TimeMs == other.TimeMs
                && PositionAfter == other.PositionAfter && PointValue == other.PointValue
                && Currency == other.Currency && Name == other.Name;
        }
    }

    /// <summary>
    /// The account and instrument of a closed trade plus the ordered evidence of the fills that
    /// built it.
    /// </summary>
    [DataContract]
    public sealed class TradeProvenance
    {
        [DataMember] public string Account { get; set; }
        [DataMember] public string Instrument { get; set; }
        [DataMember] public List<ExecutionEvidence> Executions { get; set; }

        /// <summary>
        /// Complete needs between 1 and MaximumCount entries, each non-null, each complete and each
        /// on this provenance's instrument.
        /// </summary>
        public bool Complete
        {
            get
            {
                return !string.IsNullOrEmpty(Account) && !string.IsNullOrEmpty(Instrument)
                    && Executions != null && Executions.Count > 0
                    && Executions.Count <= ExecutionEvidence.MaximumCount
                    && Executions.TrueForAll(x => x != null && x.Complete && x.Instrument == Instrument);
            }
        }
        /// <summary>
        /// Incomplete provenance counts as affected by any fill. The Complete check also makes sure
        /// Executions is non-null before Exists runs.
        /// </summary>
        public bool AffectedBy(Fill fill)
        {
            return !Complete || (Account == fill.Account && Executions.Exists(x => x.ExecId == fill.ExecId));
        }
        /// <summary>
        /// The evidence must appear as one contiguous, in-order run inside the snapshot's
        /// executions for this instrument. Example: evidence [A,B] against [X,A,B,Y] starts at
        /// index 1 and matches, but against [A,Y,B] it fails at Y. FindIndex uses the first
        /// occurrence of the first id.
        /// </summary>
        public bool VerifiedBy(string account, AccountSnapshot snapshot)
        {
            if (!Complete || Account != account || !snapshot.Consistent) return false;
            List<ExecutionEvidence> mine = snapshot.Executions.FindAll(x => x.Instrument == Instrument);
            int start = mine.FindIndex(x => x.ExecId == Executions[0].ExecId);
            if (start < 0 || start + Executions.Count > mine.Count) return false;
            for (int i = 0; i < Executions.Count; i++) if (!Executions[i].Matches(mine[start + i])) return false;
            return true;
        }
    }

    /// <summary>
    /// Plain holder with no DataContract attributes.
    /// </summary>
    public sealed class PositionSnapshot
    {
        public string Instrument { get; set; }
        public int Net { get; set; }
        public decimal AveragePrice { get; set; }
        public decimal TickSize { get; set; }
        public decimal PointValue { get; set; }
        public string Currency { get; set; }
    }

    /// <summary>
    /// DataMember names map these properties onto the snake_case JSON keys of the API bodies.
    /// </summary>
    [DataContract]
    public sealed class ClaimBody
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "device_name")] public string DeviceName { get; set; }
        [DataMember(Name = "addon_version")] public string AddonVersion { get; set; }
    }
    [DataContract]
    public sealed class ClaimAnswer
    {
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "device_id")] public long DeviceId { get; set; }
        [DataMember(Name = "user_email_masked")] public string EmailMasked { get; set; }
    }
    [DataContract]
    public sealed class PingAnswer
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "device_id")] public long DeviceId { get; set; }
        [DataMember(Name = "plan_status")] public string PlanStatus { get; set; }
        [DataMember(Name = "server_time")] public long ServerTime { get; set; }
    }
    [DataContract]
    public sealed class RejectedTrade
    {
        [DataMember(Name = "index")] public int Index { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
    }
    [DataContract]
    public sealed class TradesAnswer
    {
        [DataMember(Name = "inserted")] public int Inserted { get; set; }
        [DataMember(Name = "duplicates")] public int Duplicates { get; set; }
        [DataMember(Name = "rejected")] public List<RejectedTrade> Rejected { get; set; }
    }
    [DataContract]
    public sealed class TradesBody
    {
        [DataMember(Name = "trades")] public List<TradeRecord> Trades { get; set; }
    }
    [DataContract]
    public sealed class ErrorAnswer
    {
        [DataMember(Name = "error")] public string Error { get; set; }
    }
    [DataContract]
    public sealed class DisconnectAnswer
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
    }

    /// <summary>
    /// Body is untyped, so callers cast it to the answer type they expect.
    /// </summary>
    public sealed class ApiResult
    {
        public ApiKind Kind { get; set; }
        public int Status { get; set; }
        public string Error { get; set; }
        public object Body { get; set; }
        public TimeSpan? RetryAfter { get; set; }
    }

    /// <summary>
    /// Root object saved by OpenTradesFile, and Load accepts only Version 1.
    /// </summary>
    [DataContract]
    public sealed class OpenTradesState
    {
        [DataMember(Name = "version")] public int Version { get; set; }
        [DataMember(Name = "open_trades")] public List<OpenTrade> OpenTrades { get; set; }
        [DataMember(Name = "pending_closed")] public List<TradeRecord> PendingClosed { get; set; }
        [DataMember(Name = "pending_provenance")] public List<PendingProvenance> PendingProvenance { get; set; }
        [DataMember(Name = "invalidated")] public List<string> Invalidated { get; set; }
        [DataMember(Name = "block_all")] public bool BlockAll { get; set; }
        /// <summary>
        /// These defaults apply to a fresh state. Load still replaces null lists after reading, so
        /// a file that lacks one still yields an empty list.
        /// </summary>
        public OpenTradesState()
        {
            Version = 1;
            OpenTrades = new List<OpenTrade>();
            PendingClosed = new List<TradeRecord>();
            PendingProvenance = new List<PendingProvenance>();
            Invalidated = new List<string>();
        }
    }
    /// <summary>
    /// Load joins these to PendingClosed by matching Key and takes the first match.
    /// </summary>
    [DataContract]
    public sealed class PendingProvenance
    {
        [DataMember] public string Key { get; set; }
        [DataMember] public TradeProvenance Provenance { get; set; }
    }

    public sealed class OpenTradesFile
    {
        private readonly string path;
        private readonly IAtomicFileStore files;
        private readonly Action<string> log;
        public OpenTradesFile(string filePath, IAtomicFileStore store, Action<string> writeLog)
        {
            path = filePath; files = store; log = writeLog ?? delegate { };
        }
        /// <summary>
        /// A missing file gives an empty state. A file that can't be parsed, has another version or
        /// lacks pending_closed is logged and also gives an empty state. Any exception, for example
        /// from the store, is logged and rethrown.
        /// </summary>
        public OpenTradesState Load()
        {
            try
            {
                if (!files.Exists(path)) return new OpenTradesState();
                OpenTradesState state;
                if (Json.TryRead(files.Read(path), out state) && state.Version == 1 && state.PendingClosed != null)
                {
                    // Open trades, pending closed trades and their provenance survive a reload.
                    state.OpenTrades = state.OpenTrades ?? new List<OpenTrade>();
                    state.PendingProvenance = state.PendingProvenance ?? new List<PendingProvenance>();
                    state.Invalidated = state.Invalidated ?? new List<string>();
                    foreach (TradeRecord trade in state.PendingClosed)
                    {
                        PendingProvenance entry = System.Linq.Enumerable.FirstOrDefault(state.PendingProvenance, x => x.Key == trade.Key);
                        trade.Provenance = entry == null ? null : entry.Provenance;
                        // Every pending trade restored from disk is marked as needing validation,
                        // including those with no matching provenance.
                        trade.RequiresValidation = true;
                    }
                    return state;
                }
                log("Could not read saved open trades. Positions will be treated as unknown starts.");
                return new OpenTradesState();
            }
            catch (Exception) { log(UiText.SaveFailed); throw; }
        }
        /// <summary>
        /// Unlike Load, write failures are logged and reported as false instead of thrown.
        /// </summary>
        public bool Save(OpenTradesState state)
        {
            // A missing OpenTrades list is saved as an empty one.
            state.OpenTrades = state.OpenTrades ?? new List<OpenTrade>();
            try { files.Write(path, Json.Write(state)); return true; }
            catch (Exception) { log(UiText.SaveFailed); return false; }
        }
    }

    /// <summary>
    /// Identity reads Trade.Key, so a line with a null Trade throws when its identity is asked for.
    /// </summary>
    [DataContract]
    public sealed class OutboxLine
    {
        [DataMember(Name = "key")] public string Key { get; set; }
        [DataMember(Name = "queued_at")] public long QueuedAt { get; set; }
        [DataMember(Name = "trade")] public TradeRecord Trade { get; set; }
        [DataMember(Name = "provenance")] public TradeProvenance Provenance { get; set; }
        public string Identity { get { return Trade.Key; } }
    }

    [DataContract]
    public sealed class InvalidationState
    {
        [DataMember] public List<string> Keys { get; set; }
        [DataMember] public bool BlockAll { get; set; }
    }
}
