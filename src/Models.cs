/*
 * Holds the serializable data types: Fill for incoming executions, TradeRecord for closed trades
 * sent to the server and stored locally, and AppliedFill for one execution with its source and
 * applied quantities. The JSON serializer writes and reads only DataMember members. TradeRecord
 * maps them to the server's snake_case names, while the other two types use their property names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    [DataContract]
    public sealed class Fill
    {
        [DataMember] public string Op { get; set; }                // Add, Update or Remove
        [DataMember] public string Account { get; set; }
        [DataMember] public string Instrument { get; set; }
        [DataMember] public string ExecId { get; set; }
        [DataMember] public bool IsBuy { get; set; }
        [DataMember] public int Qty { get; set; }
        [DataMember] public decimal Price { get; set; }
        [DataMember] public decimal Commission { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public long TimeMs { get; set; }
        [DataMember] public int PositionAfter { get; set; }
        [DataMember] public long ArrivedMs { get; set; }           // when the add-on received it
        [DataMember] public decimal PointValue { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public bool IsPlayback { get; set; }

        /// <summary>
        /// Groups fills by account and instrument through Helpers.PairKey.
        /// </summary>
        public string Key { get { return Helpers.PairKey(Account, Instrument); } }
    }

    /// <summary>One closed trade. The field names are the contract with /api/nt/trades.</summary>
    [DataContract]
    public sealed class TradeRecord
    {
        [DataMember(Name = "account")] public string Account { get; set; }
        [DataMember(Name = "instrument")] public string Instrument { get; set; }
        [DataMember(Name = "side")] public string Side { get; set; }
        [DataMember(Name = "qty")] public int Qty { get; set; }
        [DataMember(Name = "entry_time")] public long EntryTime { get; set; }
        [DataMember(Name = "exit_time")] public long ExitTime { get; set; }
        [DataMember(Name = "entry_price")] public double EntryPrice { get; set; }
        [DataMember(Name = "exit_price")] public double ExitPrice { get; set; }
        /// <summary>
        /// Money is kept in whole cents, and EventLog.TradeClosed divides by 100 for display.
        /// </summary>
        [DataMember(Name = "pnl_cents")] public long PnlCents { get; set; }
        [DataMember(Name = "commission_cents")] public long CommissionCents { get; set; }
        [DataMember(Name = "currency")] public string Currency { get; set; }
        [DataMember(Name = "point_value")] public double PointValue { get; set; }
        [DataMember(Name = "exit_exec_id")] public string ExitExecId { get; set; }
        /// <summary>
        /// With EmitDefaultValue false, a null list or name is left out of the JSON instead of
        /// being sent as null.
        /// </summary>
        [DataMember(Name = "entry_exec_ids", EmitDefaultValue = false)] public List<string> EntryExecIds { get; set; }
        [DataMember(Name = "exit_name", EmitDefaultValue = false)] public string ExitName { get; set; }
        [DataMember(Name = "local_date")] public string LocalDate { get; set; }
        /// <summary>
        /// These three members lack DataMember, so they are never sent. FillCoordinator.Snapshot
        /// stores Provenance separately through PendingProvenance.
        /// </summary>
        public string LogExitNames { get; set; }                  // for the local log
        public TradeProvenance Provenance { get; set; }
        public bool RequiresValidation { get; set; }

        /// <summary>
        /// Names a closed trade by account and exit execution id. FillCoordinator uses it to skip
        /// duplicates and to match invalidated keys.
        /// </summary>
        public string Key { get { return Helpers.PairKey(Account, ExitExecId); } }
    }

    [DataContract]
    public sealed class AppliedFill
    {
        [DataMember] public string ExecId { get; set; }
        /// <summary>
        /// Stores the execution's own quantity and the quantity applied separately, along with the
        /// commission of the source execution.
        /// </summary>
        [DataMember] public int SourceQty { get; set; }
        [DataMember] public int AppliedQty { get; set; }
        [DataMember] public decimal Price { get; set; }
        [DataMember] public decimal SourceCommission { get; set; }
        [DataMember] public bool IsBuy { get; set; }
        [DataMember] public bool IsEntry { get; set; }
        [DataMember] public ExecutionEvidence Evidence { get; set; }
    }
}
