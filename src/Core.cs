/*
 * Coordinates one machine's link to a trade-journal server and keeps its local settings on disk.
 * SessionCoordinator runs connect, disconnect, account changes and the periodic ProcessAsync step
 * one at a time. ProcessAsync flushes the outbox and settings, then disconnects if asked, sends
 * queued trades, or pings, and passes each server result through ConnectionPolicy via Apply.
 * Status, message, retry time, backoff and clock offset sit under a separate lock so Snapshot can
 * read them while a step awaits the network. Settings loads and validates JSON, keeps the token
 * protected on disk, and rewrites the file whenever a change leaves it dirty.
 */
namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class SessionCoordinator
    {
        private readonly Settings settings;
        private readonly OutboxQueue outbox;
        private readonly IAddonApi api;
        private readonly EventLog log;
        /// <summary>
        /// With a count of 1, at most one of ConnectAsync, SetAccountAsync, DisconnectAsync and
        /// ProcessAsync runs at a time, and QuiesceAsync waits on the same semaphore.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards status, message, nextTryMs, lastSentMs, clockOffsetMs and backoffStep. Settings
        /// and outbox calls are made outside it because they have their own synchronization.
        /// </summary>
        private readonly object stateGate = new object();
        private ZkStatus status;
        private string message = "";
        /// <summary>
        /// A nextTryMs of long.MaxValue means never due, and 0 means due on the next ProcessAsync
        /// call.
        /// </summary>
        private long nextTryMs, lastSentMs, clockOffsetMs;
        private int backoffStep;
        /// <summary>
        /// Set after a 400 or 413 on a batch of several trades, so batches drop to one trade each.
        /// It is cleared only after a successful send empties the outbox.
        /// </summary>
        private bool singles;
        /// <summary>
        /// Set before a disconnect attempt and cleared only when the token is gone, so a failed or
        /// cancelled disconnect is finished by ProcessAsync instead of sending trades.
        /// </summary>
        private volatile bool disconnectPending;

        public event Action Changed;
        public event Action WorkAvailable;

        public SessionCoordinator(Settings localSettings, OutboxQueue queue, IAddonApi client, EventLog eventLog)
        {
            settings = localSettings;
            outbox = queue;
            api = client;
            log = eventLog;
            log.ProtectSecret(settings.Token);
            // With a stored token the first ProcessAsync runs at once, and it pings because only
            // Connected status sends batches.
            status = settings.Token == null ? ZkStatus.NotConnected : ZkStatus.Checking;
            nextTryMs = settings.Token == null ? long.MaxValue : 0;
        }

        public SessionSnapshot Snapshot()
        {
            SessionSnapshot copy;
            // Only these fields are copied under stateGate. The settings and outbox values read
            // below come from separate locks, so the whole snapshot is not taken atomically.
            lock (stateGate)
                copy = new SessionSnapshot
                {
                    Status = status,
                    Message = message,
                    NextTryMs = nextTryMs,
                    LastSentMs = lastSentMs,
                    ClockOffsetMs = clockOffsetMs
                };
            copy.EmailMasked = settings.EmailMasked;
            copy.Waiting = outbox.Count;
            copy.HasToken = settings.Token != null;
            copy.BaseUrl = settings.BaseUrl;
            return copy;
        }

        private void Publish()
        {
            // Each callback runs separately, so one that throws does not stop the rest.
            var handler = Changed;
            if (handler == null) return;
            foreach (Action callback in handler.GetInvocationList())
                try { callback(); }
                catch (Exception) { }
        }

        private void Wake()
        {
            var handler = WorkAvailable;
            if (handler == null) return;
            foreach (Action callback in handler.GetInvocationList())
                try { callback(); }
                catch (Exception) { }
        }

        public void NotifyQueued()
        {
            // Only a live, connected session is made due at once. Other states keep their backoff
            // time, but Publish still runs so the Waiting count refreshes.
            lock (stateGate) if (status == ZkStatus.Connected && !disconnectPending) nextTryMs = 0;
            Publish();
            Wake();
        }

        public void TryNow()
        {
            // Cuts backoff short only in Paused or Offline. Checking and NotConnected keep their
            // schedule.
            lock (stateGate) if (status == ZkStatus.Paused || status == ZkStatus.Offline) nextTryMs = 0;
            Wake();
        }

        public async Task ConnectAsync(string input, string machineName, long nowMs, CancellationToken cancellation)
        {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                if (settings.Token != null || cancellation.IsCancellationRequested) return;
                // The raw input is masked in the log before anything else is logged.
                log.ProtectSecret(input);
                string code;
                // A code with the wrong shape never reaches the server.
                if (!Helpers.NormalizeCode(input, out code))
                {
                    lock (stateGate) { status = ZkStatus.NotConnected; message = UiText.WrongShape; }
                    Publish();
                    return;
                }
                log.ProtectSecret(code);
                ApiResult result = await api.ClaimAsync(code, machineName, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                var answer = result.Body as ClaimAnswer;
                // These checks match the ones SetToken enforces, so its ArgumentException is not
                // reached from here.
                if (result.Kind == ApiKind.Ok && answer != null && Settings.ValidToken(answer.Token) && answer.DeviceId > 0)
                {
                    log.ProtectSecret(answer.Token);
                    bool saved = settings.SetToken(answer);
                    lock (stateGate)
                    {
                        // If the save fails, the token is still held in memory but status stays
                        // Checking with a retry 15 s later. ProcessAsync's TrySave rewrites the
                        // file before anything is sent.
                        status = saved ? ZkStatus.Connected : ZkStatus.Checking;
                        message = saved ? "" : UiText.SaveFailed;
                        nextTryMs = saved ? nowMs : nowMs + 15000;
                        backoffStep = 0;
                    }
                    log.Write("Connected to " + settings.EmailMasked + ". This PC is " + Helpers.Cut(machineName, 60) + ".");
                    Wake();
                }
                else lock (stateGate) { status = ZkStatus.NotConnected; message = ConnectionPolicy.ClaimMessage(result.Kind); nextTryMs = long.MaxValue; }
                Publish();
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                log.Error(UiText.SaveFailed, error);
                lock (stateGate) { status = ZkStatus.NotConnected; message = UiText.SaveFailed; }
                Publish();
            }
            finally { serial.Release(); }
        }

        public async Task SetAccountAsync(string account, bool enabled, CancellationToken cancellation)
        {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            // Publish runs even when the save fails. The settings stay dirty, so the next
            // ProcessAsync flush retries the write.
            try { settings.SetAccount(account, enabled); Publish(); }
            finally { serial.Release(); }
        }

        public async Task DisconnectAsync(long nowMs, CancellationToken cancellation)
        {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // The flag is set before the attempt so that a failure or cancellation still
                // leaves the disconnect pending.
                disconnectPending = true;
                await DisconnectCoreAsync(nowMs, cancellation).ConfigureAwait(false);
            }
            finally { serial.Release(); }
        }

        private async Task DisconnectCoreAsync(long nowMs, CancellationToken cancellation)
        {
            if (settings.Token == null) { disconnectPending = false; return; }
            ApiResult result = await api.DisconnectAsync(settings.Token, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var answer = result.Body as DisconnectAnswer;
            // && binds tighter than ||, so there are three ways to succeed: an Ok answer with Ok
            // true, a NotConnected result, or HTTP 404. Only 404 leaves a message telling the user
            // to free the slot by hand.
            if (result.Kind == ApiKind.Ok && answer != null && answer.Ok || result.Kind == ApiKind.NotConnected || result.Status == 404)
            {
                settings.DeleteToken();
                disconnectPending = false;
                lock (stateGate)
                {
                    status = ZkStatus.NotConnected;
                    nextTryMs = long.MaxValue;
                    message = result.Status == 404 ? "This PC stopped sending. It still uses one of your 5 places. To free it: trade-journal.example → Cabinet → Platforms → NinjaTrader 8 → Connected PCs → Disconnect next to " + Helpers.Cut(Environment.MachineName, 60) + "." : "";
                }
                // If DeleteToken could not write the file, nextTryMs is set 15 s ahead instead of
                // staying at long.MaxValue.
                if (settings.IsDirty) lock (stateGate) nextTryMs = nowMs + 15000;
            }
            else Apply(result, nowMs);
            Publish();
            Wake();
        }

        /// <summary>
        /// The policy decision is stored under stateGate. The token is deleted outside the lock
        /// because Settings takes its own lock and writes the file.
        /// </summary>
        private void Apply(ApiResult result, long nowMs)
        {
            PolicyDecision decision;
            lock (stateGate)
            {
                decision = ConnectionPolicy.Apply(status, result, backoffStep, nowMs);
                status = decision.Status;
                nextTryMs = decision.NextTryMs;
                backoffStep = decision.BackoffStep;
                message = decision.Message ?? "";
            }
            if (decision.DeleteToken)
            {
                settings.DeleteToken();
                if (settings.IsDirty) lock (stateGate) nextTryMs = nowMs + 15000;
            }
        }

        public async Task ProcessAsync(long nowMs, CancellationToken cancellation)
        {
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            // The send guard is taken after serial and released before it in finally. It is null
            // if EnterSendAsync never returned.
            IDisposable sendGuard = null;
            try
            {
                sendGuard = await outbox.EnterSendAsync(cancellation).ConfigureAwait(false);
                if (cancellation.IsCancellationRequested) return;
                // TrySave runs only if TryFlush succeeded. On failure the retry is pushed at least
                // 15 s out, and a session with a token shows Offline unless it is Paused.
                bool flush = outbox.TryFlush() && settings.TrySave();
                if (!flush)
                {
                    bool hasToken = settings.Token != null;
                    lock (stateGate)
                    {
                        // Math.Max keeps a later time that is already scheduled, such as the
                        // 300000 ms idle wait.
                        nextTryMs = Math.Max(nextTryMs, nowMs + 15000);
                        if (hasToken && status != ZkStatus.Paused) status = ZkStatus.Offline;
                    }
                    Publish();
                    return;
                }
                long due;
                ZkStatus current;
                lock (stateGate) due = nextTryMs;
                if (settings.Token == null || nowMs < due) return;
                // A pending disconnect takes priority over sending.
                if (disconnectPending) { await DisconnectCoreAsync(nowMs, cancellation).ConfigureAwait(false); return; }
                lock (stateGate) current = status;
                // Only Connected status sends. Every other status, and Connected with an empty
                // outbox, pings, and Apply may change the status from that ping.
                List<OutboxLine> batch = current == ZkStatus.Connected ? outbox.Peek(singles ? 1 : 20) : new List<OutboxLine>();
                if (batch.Count > 0)
                {
                    ApiResult sent = await api.SendTradesAsync(settings.Token, batch.Select(x => x.Trade).ToList(), cancellation).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    // A rejected batch of several trades switches to single sends and retries at
                    // once to isolate the bad trade. A single rejected trade is dropped and
                    // treated as Ok so backoff resets. If the removal fails, the result counts as
                    // Offline.
                    if (sent.Kind == ApiKind.BadRequest && (sent.Status == 400 || sent.Status == 413))
                    {
                        if (batch.Count > 1)
                        {
                            singles = true;
                            lock (stateGate) nextTryMs = nowMs;
                        }
                        else if (outbox.Remove(batch.Select(x => x.Identity)))
                        {
                            log.Write("The server refused this trade: " + sent.Error);
                            Apply(new ApiResult { Kind = ApiKind.Ok }, nowMs);
                            int remaining = outbox.Count;
                            // For example, 3 trades left makes the next step due now, while 0 left
                            // waits 300000 ms.
                            lock (stateGate) nextTryMs = remaining > 0 ? nowMs : nowMs + 300000;
                        }
                        else Apply(new ApiResult { Kind = ApiKind.Offline }, nowMs);
                    }
                    else if (sent.Kind == ApiKind.Ok)
                    {
                        TradesAnswer ok = sent.Body as TradesAnswer;
                        // Invalid answers and failed removals keep the batch queued and count as
                        // Offline, so the same trades are sent again later.
                        if (!ValidTradesAnswer(ok, batch.Count))
                            Apply(new ApiResult { Kind = ApiKind.Offline }, nowMs);
                        else if (!outbox.Remove(batch.Select(x => x.Identity)))
                            Apply(new ApiResult { Kind = ApiKind.Offline }, nowMs);
                        else
                        {
                        if (ok.Inserted != 0) log.Write("Sent " + ok.Inserted + " trade" + (ok.Inserted == 1 ? "." : "s."));
                        if (ok.Duplicates != 0) log.Write("Already saved: " + ok.Duplicates + " trade" + (ok.Duplicates == 1 ? "." : "s."));
                        foreach (RejectedTrade rejected in ok.Rejected)
                        {
                            log.Write("The server refused 1 trade: " + rejected.Error);
                            // A rejection whose error mentions "future" also logs a hint to sync
                            // the PC clock.
                            if ((rejected.Error ?? "").IndexOf("future", StringComparison.OrdinalIgnoreCase) >= 0)
                                log.Write("Fix it: Windows Settings → Time & language → Date & time → Sync now.");
                        }
                        Apply(sent, nowMs);
                        int remaining = outbox.Count;
                        lock (stateGate)
                        {
                            lastSentMs = nowMs;
                            nextTryMs = remaining > 0 ? nowMs : nowMs + 300000;
                        }
                        if (outbox.Count == 0) singles = false;
                        }
                    }
                    else Apply(sent, nowMs);
                }
                else
                {
                    ApiResult ping = await api.PingAsync(settings.Token, cancellation).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    var answer = ping.Body as PingAnswer;
                    // An Ok ping without a PingAnswer, with Ok false, or with a ServerTime below
                    // the threshold counts as Offline. This also makes answer non-null at the
                    // offset calculation below.
                    if (ping.Kind == ApiKind.Ok && (answer == null || !answer.Ok || answer.ServerTime < 1000000000000L)) ping = new ApiResult { Kind = ApiKind.Offline };
                    Apply(ping, nowMs);
                    if (ping.Kind == ApiKind.Ok)
                    {
                        // Peek(1) only checks whether anything waits. If it does, the next step is
                        // due now, since Apply may just have made the session Connected.
                        int waiting = outbox.Peek(1).Count;
                        lock (stateGate)
                        {
                            // The offset is server time minus local time, so a server 1000 ms
                            // ahead gives +1000. UiText.ClockWarning decides whether this is worth
                            // logging.
                            clockOffsetMs = answer.ServerTime - nowMs;
                            if (waiting != 0) nextTryMs = nowMs;
                        }
                        string warning = UiText.ClockWarning(clockOffsetMs);
                        if (warning.Length != 0) log.Write(warning);
                    }
                }
                Publish();
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // Any other exception is handled like an Offline result, so the same backoff
                // applies.
                log.Error("Could not send waiting trades", error);
                Apply(new ApiResult { Kind = ApiKind.Offline }, nowMs);
                Publish();
            }
            finally
            {
                if (sendGuard != null) sendGuard.Dispose();
                serial.Release();
            }
        }

        /// <summary>
        /// The counts must account for every trade sent. For example, a batch of 20 passes with 17
        /// inserted, 2 duplicates and 1 rejected. Rejected indexes must be non-null, inside
        /// 0..count-1 and distinct.
        /// </summary>
        private static bool ValidTradesAnswer(TradesAnswer answer, int count)
        {
            if (answer == null || answer.Rejected == null || answer.Inserted < 0 || answer.Duplicates < 0 || answer.Inserted + answer.Duplicates + answer.Rejected.Count != count) return false;
            if (!answer.Rejected.All(x => x != null && x.Index >= 0 && x.Index < count)) return false;
            return answer.Rejected.Select(x => x.Index).Distinct().Count() == answer.Rejected.Count;
        }

        /// <summary>
        /// Waits for the running step to finish and releases at once, so it does not block later
        /// calls.
        /// </summary>
        public async Task QuiesceAsync()
        {
            await serial.WaitAsync().ConfigureAwait(false);
            serial.Release();
        }
    }

    /// <summary>
    /// The DataMember names fix the JSON keys. Version 1 is the only version the loader accepts.
    /// </summary>
    [DataContract]
    public sealed class SettingsData
    {
        public SettingsData()
        {
            Version = 1;
            DisabledAccounts = new List<string>();
        }

        [DataMember(Name = "version")] public int Version { get; set; }
        [DataMember(Name = "base_url")] public string BaseUrl { get; set; }
        [DataMember(Name = "token_protected")] public string TokenProtected { get; set; }
        [DataMember(Name = "token_base_url")] public string TokenBaseUrl { get; set; }
        [DataMember(Name = "device_id")] public long DeviceId { get; set; }
        [DataMember(Name = "email_masked")] public string EmailMasked { get; set; }
        [DataMember(Name = "disabled_accounts")] public List<string> DisabledAccounts { get; set; }
        [DataMember(Name = "allow_playback")] public bool AllowPlayback { get; set; }
        [DataMember(Name = "debug_fills")] public bool DebugFills { get; set; }
    }

    public sealed class Settings
    {
        private readonly string path;
        private readonly IAtomicFileStore files;
        private readonly ITokenProtector protector;
        private readonly Action<string> log;
        private readonly object gate = new object();
        private SettingsData data;
        private string token;
        private bool dirty;

        public Settings(string filePath, IAtomicFileStore store, ITokenProtector tokenProtector, Action<string> writeLog)
        {
            path = filePath;
            files = store;
            protector = tokenProtector;
            // A null writeLog is replaced by a no-op, so log can always be called.
            log = writeLog ?? (_ => { });
            data = new SettingsData();
            string normalized;
            if (files.Exists(path))
            {
                SettingsData loaded;
                // An unreadable file or one with another version keeps the defaults and is not
                // rewritten until a change marks it dirty.
                if (Json.TryRead(files.Read(path), out loaded) && loaded.Version == 1) data = loaded;
                else log("Could not read settings. Connect this PC with a new code.");
            }
            if (data.DisabledAccounts == null) data.DisabledAccounts = new List<string>();
            if (!TryBaseUrl(data.BaseUrl, out normalized)) { log("Ignored an invalid server address."); data.BaseUrl = null; }
            else data.BaseUrl = normalized == "https://trade-journal.example" ? null : normalized;
            if (!string.IsNullOrEmpty(data.TokenProtected))
            {
                try
                {
                    string protectedBase;
                    // The stored token is discarded if it was saved for a different server than
                    // the current BaseUrl, or if base64 decoding, unprotecting or format
                    // validation fails. The data is then cleared and marked dirty so the next save
                    // writes the cleared file.
                    if (!TryBaseUrl(data.TokenBaseUrl, out protectedBase) || protectedBase != BaseUrl) throw new InvalidOperationException();
                    token = Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(data.TokenProtected)));
                    if (!ValidToken(token)) throw new InvalidOperationException();
                }
                catch (Exception)
                {
                    token = null; ClearData(); dirty = true; log("Connect this PC with a new code.");
                }
            }
        }

        public static bool ValidToken(string value)
        {
            // The token must be the prefix followed by exactly 43 URL-safe base64 characters. \A
            // and \z anchor the whole string, so a trailing newline also fails.
            return Regex.IsMatch(value ?? "", "\\Azkd_[A-Za-z0-9_-]{43}\\z");
        }

        public static bool TryBaseUrl(string value, out string normalized)
        {
            normalized = "https://trade-journal.example";
            if (string.IsNullOrWhiteSpace(value)) return true;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0) return false;
            normalized = uri.GetLeftPart(UriPartial.Authority);
            return true;
        }

        public string BaseUrl { get { lock (gate) return data.BaseUrl ?? "https://trade-journal.example"; } }
        public bool IsLive { get { return new Uri(BaseUrl).Host.Equals("trade-journal.example", StringComparison.OrdinalIgnoreCase) || new Uri(BaseUrl).Host.Equals("www.trade-journal.example", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// BaseUrl takes gate again from inside this lock, which works because Monitor locks are
        /// reentrant. Playback is never allowed against the live host.
        /// </summary>
        public bool AllowPlayback { get { lock (gate) return data.AllowPlayback && !IsLive; } }
        public bool DebugFills { get { lock (gate) return data.DebugFills; } }
        public string Token { get { lock (gate) return token; } }
        public string EmailMasked { get { lock (gate) return data.EmailMasked; } }
        public bool IsDirty { get { lock (gate) return dirty; } }

        public bool IsEnabled(string account)
        {
            lock (gate) return !data.DisabledAccounts.Contains(account);
        }

        public bool SetAccount(string account, bool enabled)
        {
            lock (gate)
            {
                // Enabling removes every copy of the name, while disabling adds it only once.
                if (enabled) data.DisabledAccounts.RemoveAll(x => x == account); else if (!data.DisabledAccounts.Contains(account)) data.DisabledAccounts.Add(account);
                dirty = true; return SaveLocked();
            }
        }

        public bool SetToken(ClaimAnswer answer)
        {
            lock (gate)
            {
                // SetToken is public, so it repeats the checks ConnectAsync makes.
                if (!ValidToken(answer.Token) || answer.DeviceId <= 0) throw new ArgumentException("Invalid claim answer.");
                data.TokenProtected = Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(answer.Token)));
                // Records which server issued the token, so the constructor can reject it after
                // the base URL changes.
                data.TokenBaseUrl = BaseUrl;
                data.DeviceId = answer.DeviceId;
                data.EmailMasked = Helpers.Cut64(answer.EmailMasked);
                token = answer.Token;
                dirty = true;
                return SaveLocked();
            }
        }

        private void ClearData()
        {
            data.TokenProtected = null;
            data.TokenBaseUrl = null;
            data.DeviceId = 0;
            data.EmailMasked = null;
        }

        public bool DeleteToken()
        {
            lock (gate) { token = null; ClearData(); dirty = true; return SaveLocked(); }
        }

        public bool TrySave()
        {
            // Returns true without writing when nothing has changed.
            lock (gate) return !dirty || SaveLocked();
        }

        private bool SaveLocked()
        {
            // dirty is cleared only after a successful write, so a failed write is retried by a
            // later TrySave.
            try { files.Write(path, Json.Write(data)); dirty = false; return true; }
            catch (Exception) { log(UiText.SaveFailed); return false; }
        }
    }
}
