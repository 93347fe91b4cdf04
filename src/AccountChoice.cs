/*
 * Plain data holders: an account name with its enabled flag, and a snapshot that bundles session
 * state, the account list and event strings.
 */
namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class AccountChoice
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class EngineSnapshot
    {
        public SessionSnapshot Session { get; set; }
        public System.Collections.Generic.List<AccountChoice> Accounts { get; set; }
        public System.Collections.Generic.List<string> Events { get; set; }
    }
}
