// Stands in for NinjaTrader 8's accounts (NinjaTrader.Cbi), which cannot be had here. It holds only
// what the add-on reads, and the calls a test or the stand-in program makes to play NinjaTrader's
// side: a fill, a removed execution, a simulation reset and a status update.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Core;

namespace NinjaTrader.Cbi
{
    public enum Provider { Simulator, Playback }

    // The names Helpers.CurrencyIso reads, and JapaneseYen, which it does not know.
    public enum Currency { UsDollar, CanadianDollar, Euro, BritishPound, AustralianDollar, SwissFranc, NewZealandDollar, JapaneseYen }

    public enum MarketPosition { Flat, Long, Short }

    public enum Operation { Add, Update, Remove }

    public enum ConnectionStatus { Connected, Disconnected }

    public sealed class MasterInstrument
    {
        public Currency Currency { get; set; }
        public double PointValue { get; set; }
        public double TickSize { get; set; }
    }

    public sealed class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public sealed class Execution
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public int Quantity { get; set; }
        /// <summary>Wall-clock time in Globals.GeneralOptions.TimeZoneInfo.</summary>
        public DateTime Time { get; set; }
        public string ExecutionId { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public double Price { get; set; }
        public double Commission { get; set; }
        public string Name { get; set; }
        /// <summary>The account's net position in the instrument after this execution.</summary>
        public int Position { get; set; }
    }

    public sealed class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    public sealed class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
        public Operation Operation { get; set; }
    }

    public sealed class AccountStatusEventArgs : EventArgs
    {
        public Account Account { get; set; }
        public ConnectionStatus Status { get; set; }
    }

    public sealed class Account
    {
        public static readonly List<Account> All = new List<Account>();
        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;
        public static event EventHandler SimulationAccountReset;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        public string Name { get; set; }
        public Provider Provider { get; set; }
        public Currency Denomination { get; set; }
        public List<Position> Positions { get; } = new List<Position>();
        public List<Execution> Executions { get; } = new List<Execution>();

        /// <summary>
        /// Fills an order now: records the execution with the position after it, updates the
        /// position and raises ExecutionUpdate with Add.
        /// </summary>
        public Execution ApplyFill(Instrument instrument, bool isBuy, int quantity, double price, double commission = 0, string name = "")
        {
            Execution execution = new Execution
            {
                Account = this, Instrument = instrument, Quantity = quantity, Price = price, Commission = commission, Name = name,
                MarketPosition = isBuy ? MarketPosition.Long : MarketPosition.Short, ExecutionId = Guid.NewGuid().ToString("N"),
                Time = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Globals.GeneralOptions.TimeZoneInfo),
            };
            execution.Position = Restore(execution);
            Raise(execution, Operation.Add);
            return execution;
        }

        /// <summary>
        /// Takes a kept execution back as it is, with no event, and returns the net position that
        /// it leaves. A long position's average price is its entries' weighted average; an exit
        /// leaves it; a reversal starts it at the fill's price.
        /// </summary>
        public int Restore(Execution execution)
        {
            int delta = execution.MarketPosition == MarketPosition.Long ? execution.Quantity : -execution.Quantity;
            lock (Executions) Executions.Add(execution);
            lock (Positions)
            {
                Position position = Positions.FirstOrDefault(x => x.Instrument.FullName == execution.Instrument.FullName);
                int before = position == null ? 0 : (position.MarketPosition == MarketPosition.Long ? position.Quantity : -position.Quantity);
                int after = before + delta;
                if (after == 0) { Positions.Remove(position); return 0; }
                if (position == null) Positions.Add(position = new Position { Instrument = execution.Instrument });
                if (Math.Sign(before) == Math.Sign(delta))
                    position.AveragePrice = (position.AveragePrice * Math.Abs(before) + execution.Price * execution.Quantity) / Math.Abs(after);
                else if (Math.Sign(after) != Math.Sign(before))
                    position.AveragePrice = execution.Price;
                position.MarketPosition = after > 0 ? MarketPosition.Long : MarketPosition.Short;
                position.Quantity = Math.Abs(after);
                return after;
            }
        }

        /// <summary>Deletes an execution from the account's history and raises ExecutionUpdate with Remove.</summary>
        public bool RemoveExecution(string executionId)
        {
            Execution execution;
            lock (Executions)
            {
                execution = Executions.FirstOrDefault(x => x.ExecutionId == executionId);
                if (execution == null) return false;
                Executions.Remove(execution);
            }
            Raise(execution, Operation.Remove);
            return true;
        }

        /// <summary>A simulation account reset: history and positions are cleared, then the event is raised.</summary>
        public void ResetSimulation()
        {
            lock (Executions) Executions.Clear();
            lock (Positions) Positions.Clear();
            SimulationAccountReset?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateStatus(ConnectionStatus status)
        {
            AccountStatusUpdate?.Invoke(this, new AccountStatusEventArgs { Account = this, Status = status });
        }

        private void Raise(Execution execution, Operation operation)
        {
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution, Operation = operation });
        }
    }
}
