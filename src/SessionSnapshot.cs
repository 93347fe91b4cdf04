/*
 * Holds plain session display values: status, masked email, message, retry and send times, clock
 * offset, waiting count, token presence and base URL.
 */
namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class SessionSnapshot
    {
        public ZkStatus Status { get; set; }
        public string EmailMasked { get; set; }
        public string Message { get; set; }
        public long NextTryMs { get; set; }
        public long LastSentMs { get; set; }
        public long ClockOffsetMs { get; set; }
        public int Waiting { get; set; }
        public bool HasToken { get; set; }
        public string BaseUrl { get; set; }
    }
}
