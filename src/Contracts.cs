/*
 * Declares the status values a session can be in, the kinds of answer a server call can come back
 * as, and the three interfaces the session code works through: the RenviTec server calls,
 * encryption of the device token, and reading and writing whole text files.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public enum ZkStatus { NotConnected, Checking, Connected, Paused, Offline, OtherInstance }

    public enum ApiKind { Ok, NotConnected, NotPaid, CodeInvalid, TooManyDevices, TooManyTries, TooMany, BadRequest, Offline }

    /// <summary>The four calls of the RenviTec server that SessionCoordinator makes.</summary>
    public interface IAddonApi
    {
        Task<ApiResult> ClaimAsync(string code, string deviceName, CancellationToken cancellation);
        Task<ApiResult> PingAsync(string token, CancellationToken cancellation);
        Task<ApiResult> SendTradesAsync(string token, List<TradeRecord> trades, CancellationToken cancellation);
        Task<ApiResult> DisconnectAsync(string token, CancellationToken cancellation);
    }

    /// <summary>
    /// Unprotect must give back exactly the bytes Protect was given, because the settings file
    /// keeps the device token only in protected form and reads it back through this pair.
    /// </summary>
    public interface ITokenProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] encrypted);
    }

    public interface IAtomicFileStore
    {
        bool Exists(string path);
        string Read(string path);
        void Write(string path, string text);
    }
}
