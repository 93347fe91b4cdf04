/*
 * Keeps status lines for the add-on. Each message is cut to length, scrubbed of registered secrets
 * and of two token-like patterns, and stamped with the time. It is then kept in a 20-line
 * in-memory list and appended to a log file on disk. All state changes happen under one lock, and
 * Changed listeners are called after it is released. A value is hidden only once ProtectSecret has
 * received it before the message is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>
    /// Keeps the newest 20 events in memory, newest first, and appends every event to renvitec.log.
    /// </summary>
    public sealed class EventLog
    {
        private readonly object gate = new object();
        private readonly string directory;
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Ordinal set: secrets match exactly, and adding the same value twice stores it once.
        /// </summary>
        private readonly HashSet<string> secrets = new HashSet<string>(StringComparer.Ordinal);
        public event Action Changed;

        public EventLog(string folder)
        {
            directory = folder;
        }

        public void ProtectSecret(string value)
        {
            // Null and empty values are skipped, because replacing an empty string would throw
            // inside Write.
            if (string.IsNullOrEmpty(value)) return;
            lock (gate) secrets.Add(value);
        }

        public List<string> Recent
        {
            // Returns a copy, so callers can enumerate it while other threads keep writing.
            get { lock (gate) return events.ToList(); }
        }

        public void Error(string context, Exception exception)
        {
            // The exception text can echo anything passed near it. Only its type is kept.
            Write(context + " (" + exception.GetType().Name + ").");
        }

        public void Write(string message)
        {
            lock (gate)
            {
                // Registered secrets are replaced first. Then anything shaped like a zkd_ token or
                // a ZK- code in two groups of four is replaced even if never registered; the code
                // pattern ignores case.
                string clean = Helpers.Cut(message, 1000);
                foreach (string secret in secrets) clean = clean.Replace(secret, "[redacted]");
                clean = Regex.Replace(clean, "zkd_[A-Za-z0-9_-]+", "[redacted]");
                clean = Regex.Replace(clean, @"(?i)ZK-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}", "[redacted]");
                DateTime now = DateTime.Now;
                events.Insert(0, now.ToString("HH:mm", CultureInfo.InvariantCulture) + " " + clean);
                if (events.Count > 20) events.RemoveAt(events.Count - 1);
                // A failed disk write is swallowed, so logging never throws to the caller. The
                // in-memory line is kept either way.
                try
                {
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "renvitec.log");
                    // At 1 MiB the file moves to renvitec.1.log, replacing the older one, so disk
                    // use stays near 2 MiB.
                    if (File.Exists(path) && new FileInfo(path).Length >= 1048576)
                    {
                        string old = Path.Combine(directory, "renvitec.1.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + clean + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
            // Each handler runs in its own try, so one that throws does not stop the rest or reach
            // the writer.
            Action handler = Changed;
            if (handler != null)
                foreach (Action item in handler.GetInvocationList())
                    try { item(); } catch (Exception) { }
        }

        public void TradeClosed(TradeRecord trade)
        {
            // Worked case: -12550 cents in USD gives −$125.50, and 3000 cents in EUR gives +30.00
            // EUR. LogExitNames is preferred over ExitName when it is set.
            decimal pnl = trade.PnlCents / 100m;
            string amount = (pnl < 0 ? "−" : "+") + (trade.Currency == "USD" ? "$" : "") +
                Math.Abs(pnl).ToString("0.00", CultureInfo.InvariantCulture);
            if (trade.Currency != "USD") amount += " " + trade.Currency;
            Write("Trade closed: " + trade.Account + " · " + trade.Instrument + " · " + trade.Side + " " + trade.Qty + " · " + amount + (string.IsNullOrEmpty(trade.LogExitNames ?? trade.ExitName) ? "" : " · " + (trade.LogExitNames ?? trade.ExitName)));
        }
    }
}
