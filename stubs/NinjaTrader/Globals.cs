// Stands in for NinjaTrader 8's NinjaTrader.Core.Globals, which cannot be had here: the user data
// folder and the time zone that NinjaTrader shows execution times in.
using System;
using System.IO;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");
        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();
    }

    public sealed class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }
}
