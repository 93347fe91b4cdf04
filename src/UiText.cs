/*
 * Holds the fixed messages shown to the user and builds the two that depend on runtime values: a
 * status line for the connection state and a clock-offset warning. Status reuses several of the
 * constants, and ClockWarning returns an empty string when there is nothing to warn about.
 */
using System;
using System.Globalization;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    // Every sentence the user sees.
    public static class UiText
    {
        public const string NotConnected = "Not connected. Paste a code to start.";
        public const string Checking = "Checking the connection…";
        public const string Paused = "Paused: your RenviTec plan is not active. Renew it on tradejournal.example. Your trades wait here. We check again every hour.";
        public const string OtherInstance = "RenviTec already runs in another NinjaTrader on this PC.";

        public const string WrongShape = "This code looks wrong. It has 8 letters and numbers, like ZK-AB3D-9KXP.";
        public const string CodeInvalid = "This code does not work. Make a new one: Cabinet → Platforms → NinjaTrader 8 → Connect NinjaTrader.";
        public const string ClaimNotPaid = "Your RenviTec plan is not active. Renew it on tradejournal.example, then make a new code.";
        public const string TooManyDevices = "5 PCs are connected, the most. Disconnect one in Cabinet → Platforms → NinjaTrader 8, then make a new code.";
        public const string TooManyTries = "Too many tries from this internet address. Wait one hour and try again.";
        public const string ClaimOffline = "No answer from tradejournal.example. Check the internet and click Connect again.";
        public const string Disconnected = "This PC was disconnected. Make a new code on tradejournal.example → Cabinet → Platforms → NinjaTrader 8 and paste it here.";

        public const string ConnectHelp = "Get the code on tradejournal.example → Cabinet → Platforms → NinjaTrader 8 → Connect NinjaTrader. It works for 10 minutes, one time.";
        public const string QueueFull = "Waiting list is full (500 trades). The oldest trade was dropped.";
        public const string SaveFailed = "Could not save a RenviTec file. We try again soon.";
        public const string DisconnectConfirm = "Disconnect this PC from RenviTec? NinjaTrader stops sending trades. To connect again, you need a new code.";

        /// <summary>
        /// Any status without its own case, including values outside the named ones, shows the
        /// not-connected text. A null email leaves the name empty, since string concatenation
        /// treats null as empty.
        /// </summary>
        public static string Status(ZkStatus status, string email, long nextTryMs)
        {
            switch (status)
            {
                case ZkStatus.Checking: return Checking;
                case ZkStatus.Connected: return "Connected to " + email + ". Trades are sent by themselves.";
                case ZkStatus.Paused: return Paused;
                case ZkStatus.Offline:
                    // nextTryMs is Unix-epoch milliseconds, shown in the PC's local time as
                    // 24-hour HH:mm; the invariant culture keeps the format the same on every
                    // system.
                    return "No answer from tradejournal.example. Next try at " +
                        DateTimeOffset.FromUnixTimeMilliseconds(nextTryMs).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) +
                        ". Your trades wait here.";
                case ZkStatus.OtherInstance: return OtherInstance;
                default: return NotConnected;
            }
        }

        public static string ClockWarning(long offsetMs)
        {
            // An offset within two minutes either way gives an empty string, so callers can treat
            // empty as no warning.
            if (Math.Abs(offsetMs) <= 120000L) return "";
            // Minutes are the absolute offset rounded half away from zero: 150000 ms is 2.5
            // minutes and shows as 3, and 130000 ms shows as 2. The sign is dropped, so fast and
            // slow clocks read the same.
            return "Your PC clock is " + Math.Max(1L, (long)Math.Round(Math.Abs(offsetMs) / 60000m, 0, MidpointRounding.AwayFromZero)).ToString() +
                " minutes off. Trades may be refused. Fix it: Windows Settings → Time & language → Date & time → Sync now.";
        }
    }
}
