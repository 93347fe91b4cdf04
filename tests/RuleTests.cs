/*
 * Unit tests for the connection rules, the HTTP answer mapping, the connect, send and disconnect
 * flows, trade building from fills, account resync, the outbox and settings, and log masking. Flow
 * tests drive a Session, whose FakeServer answers each request through the Answer callback and
 * records it in Calls, and they read results from Status, Settings, Outbox, Events and the
 * coordinator snapshot. Trade tests feed fills built by F into a TradeBuilder and check the
 * TradeRecord values it returns. Time is passed as milliseconds, so tests jump ahead by setting
 * session.Now to the snapshot's NextTryMs instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using NinjaTrader.NinjaScript.AddOns.RenviTec;
using Xunit;

namespace RenviTec.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// One timestamp shared by every fill, so TimeMs and ArrivedMs are equal unless a test
        /// moves ArrivedMs.
        /// </summary>
        private static readonly long T = Helpers.NowMs();
        /// <summary>
        /// Every builder in the class logs here and the list is never cleared, so tests check it
        /// with Contains rather than exact contents.
        /// </summary>
        private static readonly List<string> builderLog = new List<string>();

        /// <summary>
        /// Builds a fill on Sim101 in ES 03-27 worth 50 per point; after is the signed position
        /// once the fill is applied, negative for short, and op "Update" or "Remove" turns the fill
        /// into a correction of an earlier exec id.
        /// </summary>
        private static Fill F(string id, bool buy, int qty, decimal price, int after, decimal commission = 0, string op = "Add")
        {
            return new Fill { Op = op, Account = "Sim101", Instrument = "ES 03-27", ExecId = id, IsBuy = buy, Qty = qty, Price = price, Commission = commission, TimeMs = T, ArrivedMs = T, PositionAfter = after, PointValue = 50, Currency = "USD", Name = "" };
        }

        private static TradeBuilder Builder() { return new TradeBuilder(TimeZoneInfo.Utc, builderLog.Add); }

        /// <summary>
        /// Only a unique path is returned; the directory itself is not created here.
        /// </summary>
        private static string Folder() { return Path.Combine(Path.GetTempPath(), "renvitec-" + Guid.NewGuid().ToString("N")); }

        [Fact]
        public void ConnectionPolicy_BackoffRetryAfterRateLimitsAndNotPaid()
        {
            ApiResult offline = new ApiResult { Kind = ApiKind.Offline };
            List<long> waits = new List<long>();
            int step = 0;
            for (int i = 0; i < 6; i++)
            {
                // With now at 1000, each offline result moves to the next backoff step, so
                // NextTryMs minus 1000 is the wait for that step.
                PolicyDecision next = ConnectionPolicy.Apply(ZkStatus.Connected, offline, step, 1000);
                Assert.Equal(ZkStatus.Offline, next.Status);
                waits.Add(next.NextTryMs - 1000);
                step = next.BackoffStep;
            }
            // Waits grow 15 s, 1 min, 5 min, 15 min, 1 h and then stay at 1 h.
            Assert.Equal(new long[] { 15000, 60000, 300000, 900000, 3600000, 3600000 }, waits);
            // At step 0 the 15 s wait is shorter than the 120 s Retry-After, so the retry comes at
            // 1000 + 120000.
            Assert.Equal(121000, ConnectionPolicy.Apply(ZkStatus.Offline, new ApiResult { Kind = ApiKind.Offline, RetryAfter = TimeSpan.FromSeconds(120) }, 0, 1000).NextTryMs);
            // At step 2 the 5 min step wait is longer than a 1 s Retry-After and wins, giving
            // 301000.
            Assert.Equal(301000, ConnectionPolicy.Apply(ZkStatus.Offline, new ApiResult { Kind = ApiKind.Offline, RetryAfter = TimeSpan.FromSeconds(1) }, 2, 1000).NextTryMs);
            // A rate limit from step 0 waits 60 s and jumps to step 2 instead of using the 15 s
            // first step.
            PolicyDecision limited = ConnectionPolicy.Apply(ZkStatus.Connected, new ApiResult { Kind = ApiKind.TooMany }, 0, 1000);
            Assert.Equal(61000, limited.NextTryMs);
            Assert.Equal(2, limited.BackoffStep);
            PolicyDecision paused = ConnectionPolicy.Apply(ZkStatus.Offline, new ApiResult { Kind = ApiKind.NotPaid }, 3, 1000);
            // Not paid pauses for one hour, keeps the backoff step at 3 and keeps the token.
            Assert.Equal(new object[] { ZkStatus.Paused, 3601000L, 3, false }, new object[] { paused.Status, paused.NextTryMs, paused.BackoffStep, paused.DeleteToken });
            PolicyDecision gone = ConnectionPolicy.Apply(ZkStatus.Connected, new ApiResult { Kind = ApiKind.NotConnected }, 1, 1000);
            // Not connected never retries, because NextTryMs is long.MaxValue, and asks for the
            // token to be deleted.
            Assert.Equal(new object[] { ZkStatus.NotConnected, long.MaxValue, true }, new object[] { gone.Status, gone.NextTryMs, gone.DeleteToken });
            PolicyDecision ok = ConnectionPolicy.Apply(ZkStatus.Offline, new ApiResult { Kind = ApiKind.Ok }, 4, 1000);
            // Success resets the step to 0 and schedules the next check 5 min later.
            Assert.Equal(new object[] { ZkStatus.Connected, 301000L, 0 }, new object[] { ok.Status, ok.NextTryMs, ok.BackoffStep });
        }

        [Fact]
        public void ApiClient_MapsStatusesAndReadsAnswers()
        {
            // The error code only matters for some statuses: 403 means not paid only with
            // "not_paid", 409 means too many devices only with "too_many_devices", and 429 splits
            // into TooManyTries or TooMany; 413 counts as a bad request, while a redirect or 5xx
            // is treated as offline.
            var cases = new[] { Tuple.Create(200, (string)null, ApiKind.Ok), Tuple.Create(401, "x", ApiKind.NotConnected), Tuple.Create(403, "not_paid", ApiKind.NotPaid),
                Tuple.Create(403, "other", ApiKind.Offline), Tuple.Create(400, "code_invalid", ApiKind.CodeInvalid), Tuple.Create(400, (string)null, ApiKind.BadRequest),
                Tuple.Create(409, "too_many_devices", ApiKind.TooManyDevices), Tuple.Create(409, (string)null, ApiKind.Offline), Tuple.Create(429, "too_many_tries", ApiKind.TooManyTries),
                Tuple.Create(429, (string)null, ApiKind.TooMany), Tuple.Create(413, (string)null, ApiKind.BadRequest), Tuple.Create(302, (string)null, ApiKind.Offline), Tuple.Create(503, (string)null, ApiKind.Offline) };
            foreach (var item in cases) Assert.Equal(item.Item3, ApiClient.Map(item.Item1, item.Item2));

            FakeServer server = new FakeServer();
            ApiClient client = new ApiClient("https://renvitec.test", server, null);
            // A 200 whose body is not JSON is treated as offline with a readable error, not as
            // success.
            server.Answer = (path, body) => FakeServer.Reply(200, "not json");
            ApiResult unreadable = client.PingAsync(Session.Token, CancellationToken.None).Result;
            Assert.Equal(new object[] { ApiKind.Offline, "Could not read the server answer." }, new object[] { unreadable.Kind, unreadable.Error });
            // The Retry-After header is read into the result along with the status and the error
            // code.
            server.Answer = (path, body) => { HttpResponseMessage reply = FakeServer.Reply(429, "{\"error\":\"too_many_tries\"}"); reply.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90)); return reply; };
            ApiResult limited = client.ClaimAsync("AB3D9KXP", "PC", CancellationToken.None).Result;
            Assert.Equal(new object[] { ApiKind.TooManyTries, 429, "too_many_tries", TimeSpan.FromSeconds(90) }, new object[] { limited.Kind, limited.Status, limited.Error, limited.RetryAfter });
            // A transport exception comes back as an Offline result instead of escaping from the
            // call.
            server.Answer = (path, body) => { throw new HttpRequestException(); };
            Assert.Equal(ApiKind.Offline, client.DisconnectAsync(Session.Token, CancellationToken.None).Result.Kind);
        }

        [Fact]
        public void Connect_MalformedCodeMakesNoCallAndRefusalsShowTheirMessage()
        {
            Session session = new Session();
            // The last group is one character short, so the code is refused before any request is
            // made.
            session.Coordinator.ConnectAsync("ZK-AB3D-9KX", "PC", session.Now, CancellationToken.None).Wait();
            Assert.Empty(session.Server.Calls);
            Assert.Equal(UiText.WrongShape, session.Coordinator.Snapshot().Message);
            var refusals = new[] { Tuple.Create(400, "code_invalid", ApiKind.CodeInvalid), Tuple.Create(403, "not_paid", ApiKind.NotPaid),
                Tuple.Create(409, "too_many_devices", ApiKind.TooManyDevices), Tuple.Create(429, "too_many_tries", ApiKind.TooManyTries), Tuple.Create(0, "", ApiKind.Offline) };
            foreach (var refusal in refusals)
            {
                // When the status is 0 the server throws, so the last case covers a request with
                // no answer.
                session.Server.Answer = (path, body) => { if (refusal.Item1 == 0) throw new HttpRequestException(); return FakeServer.Reply(refusal.Item1, "{\"error\":\"" + refusal.Item2 + "\"}"); };
                session.Coordinator.ConnectAsync("ZK-AB3D-9KXP", "PC", session.Now, CancellationToken.None).Wait();
                Assert.Equal(ConnectionPolicy.ClaimMessage(refusal.Item3), session.Coordinator.Snapshot().Message);
                Assert.Equal(ZkStatus.NotConnected, session.Status);
                // Every refusal leaves the PC not connected and stores no token.
                Assert.Null(session.Settings.Token);
            }
            Assert.Equal(UiText.CodeInvalid, ConnectionPolicy.ClaimMessage(ApiKind.CodeInvalid));
            Assert.Equal(UiText.TooManyDevices, ConnectionPolicy.ClaimMessage(ApiKind.TooManyDevices));
            // One claim per refusal and none for the malformed code.
            Assert.Equal(5, session.Server.Calls.Count);
        }

        [Fact]
        public void Send_RefusedBatchGoesOneByOneAndTheRefusedTradeIsDropped()
        {
            Session session = new Session();
            session.Connect();
            session.Outbox.Add(Session.Trade("A"));
            session.Outbox.Add(Session.Trade("B"));
            List<int> sizes = new List<int>();
            session.Server.Answer = (path, body) =>
            {
                // Counting "exit_exec_id" gives the number of trades in the uploaded batch.
                sizes.Add(Regex.Matches(body, "exit_exec_id").Count);
                // Any batch of more than one trade is refused, and so is trade A on its own.
                return sizes.Last() > 1 || body.Contains("\"exit_exec_id\":\"A\"") ? FakeServer.Reply(400, "{\"error\":\"bad_trade\"}") : FakeServer.Reply(200, "{\"inserted\":1,\"duplicates\":0,\"rejected\":[]}");
            };
            for (int i = 0; i < 3; i++) session.Process();
            // Pass one sends A and B together and is refused; pass two sends A alone, which is
            // refused and dropped; pass three sends B, which is accepted.
            Assert.Equal(new[] { 2, 1, 1 }, sizes);
            Assert.Equal(0, session.Outbox.Count);
            Assert.Contains("The server refused this trade: bad_trade", session.Events);
            Assert.Contains("Sent 1 trade.", session.Events);
        }

        [Fact]
        public void Send_CountsThatDoNotCoverTheBatchKeepTheTrades()
        {
            Session session = new Session();
            session.Connect();
            session.Outbox.Add(Session.Trade("A"));
            session.Outbox.Add(Session.Trade("B"));
            // Inserted 1 plus duplicates 0 covers one trade, and the rejection's index 5 lies
            // outside a batch of two, so the answer does not account for the batch.
            session.Server.Answer = (path, body) => FakeServer.Reply(200, "{\"inserted\":1,\"duplicates\":0,\"rejected\":[{\"index\":5,\"error\":\"x\"}]}");
            session.Process();
            // Because the counts do not add up, both trades stay queued and the status drops to
            // Offline.
            Assert.Equal(2, session.Outbox.Count);
            Assert.Equal(ZkStatus.Offline, session.Status);
            session.Now = session.Coordinator.Snapshot().NextTryMs;
            // The server answers the ping path and the upload path, so both the connection check
            // and the send succeed once the retry time is reached.
            session.Server.Answer = (path, body) => FakeServer.Reply(200, path == "/api/nt/ping" ? "{\"ok\":true,\"server_time\":" + session.Now + "}" : "{\"inserted\":1,\"duplicates\":1,\"rejected\":[]}");
            session.Process();
            // Two passes run before the outbox is empty.
            session.Process();
            Assert.Equal(0, session.Outbox.Count);
            // Duplicates are reported separately from inserted trades.
            Assert.Contains("Already saved: 1 trade.", session.Events);
        }

        [Fact]
        public void Disconnect_RefusedAnswersDropTheTokenAndNoAnswerIsRetried()
        {
            foreach (int status in new[] { 401, 404 })
            {
                Session gone = new Session();
                gone.Connect();
                gone.Server.Answer = (path, body) => FakeServer.Reply(status, "{}");
                gone.Coordinator.DisconnectAsync(gone.Now, CancellationToken.None).Wait();
                // NewSettings builds settings from the settings file, so this checks that the
                // stored token is gone too.
                Assert.Null(gone.NewSettings().Token);
                // Both refusals drop the token, but only 404 shows the message that the PC still
                // uses one of the 5 places.
                Assert.Equal(status == 404, gone.Coordinator.Snapshot().Message.StartsWith("This PC stopped sending. It still uses one of your 5 places."));
            }
            Session session = new Session();
            session.Connect();
            session.Server.Answer = (path, body) => { throw new HttpRequestException(); };
            session.Coordinator.DisconnectAsync(session.Now, CancellationToken.None).Wait();
            Assert.Equal(ZkStatus.Offline, session.Status);
            // With no answer the token is kept, so the disconnect can be sent again later.
            Assert.Equal(Session.Token, session.Settings.Token);
            session.Now = session.Coordinator.Snapshot().NextTryMs;
            session.Server.Answer = (path, body) => FakeServer.Reply(200, "{\"ok\":true}");
            session.Process();
            // At the retry time the pending disconnect is sent again instead of a ping.
            Assert.StartsWith("POST /api/nt/disconnect", session.Server.Calls.Last());
            Assert.Null(session.Settings.Token);
            Assert.Equal(ZkStatus.NotConnected, session.Status);
        }

        [Fact]
        public void TradeBuilder_ReversalSplitsCommissionAndPartialExitsMakeOneTrade()
        {
            TradeBuilder builder = Builder();
            // Buy 2 at 100 with commission 2 opens a long of 2 and closes nothing.
            Assert.Empty(builder.Process(F("1", true, 2, 100, 2, 2)));
            // Selling 5 from long 2 closes the long and opens a short of 3.
            TradeRecord closed = builder.Process(F("2", false, 5, 110, -3, 5)).Single();
            // Gross is (110 - 100) x 2 x 50 = 1000 dollars = 100000 cents; commission is the 2
            // from the entry plus 2 of the 5 for 2 of 5 contracts, 400 cents, taken from the PnL.
            Assert.Equal(new object[] { "long", 2, 100.0, 110.0, 400L, 100000L - 400 }, new object[] { closed.Side, closed.Qty, closed.EntryPrice, closed.ExitPrice, closed.CommissionCents, closed.PnlCents });
            TradeRecord reversed = builder.Process(F("3", true, 3, 105, 0, 3)).Single();
            // The short of 3 opened at 110 and closes at 105: 5 x 3 x 50 = 750 dollars, less the 3
            // carried from the reversal plus 3 on exit, 600 cents.
            Assert.Equal(new object[] { "short", 3, 110.0, 105.0, 600L, 75000L - 600 }, new object[] { reversed.Side, reversed.Qty, reversed.EntryPrice, reversed.ExitPrice, reversed.CommissionCents, reversed.PnlCents });

            Assert.Empty(builder.Process(F("4", true, 3, 100, 3)));
            Assert.Empty(builder.Process(F("5", false, 1, 101, 2)));
            // Two partial exits make one trade: exit price (101 + 2 x 104) / 3 = 103 and PnL (103
            // - 100) x 3 x 50 = 45000 cents, with the last fill as the exit id.
            TradeRecord partial = builder.Process(F("6", false, 2, 104, 0)).Single();
            Assert.Equal(new object[] { 3, 103.0, 45000L, "6", "4" }, new object[] { partial.Qty, partial.ExitPrice, partial.PnlCents, partial.ExitExecId, string.Join(",", partial.EntryExecIds) });
            // A repeated exec id makes no second trade.
            Assert.Empty(builder.Process(F("6", false, 2, 104, 0)));
        }

        [Fact]
        public void TradeBuilder_UnknownStartLateFillAndResetMakeNoTrade()
        {
            TradeBuilder builder = Builder();
            // A sell that leaves a long of 1 cannot follow a flat start, so the position was open
            // before and is only logged.
            Assert.Empty(builder.Process(F("1", false, 1, 100, 1)));
            Assert.Contains("Position in ES 03-27 was open before RenviTec started. It is not sent. Add it later by CSV.", builderLog);
            // Closing that unknown position makes no trade and leaves nothing open.
            Assert.Empty(builder.Process(F("2", false, 1, 100, 0)));
            Assert.Empty(builder.Open);

            Fill late = F("3", true, 1, 100, 1);
            // Arriving 900001 ms after the execution, just over 15 minutes, marks the fill as
            // late.
            late.ArrivedMs = late.TimeMs + 900001;
            builder.Process(late);
            Assert.Empty(builder.Process(F("4", false, 1, 101, 0)));
            late = F("5", true, 1, 100, 1);
            late.ArrivedMs = late.TimeMs + 900001;
            late.IsPlayback = true;
            builder.Process(late);
            // The same late fill flagged as playback is accepted, so its exit makes a trade.
            Assert.Single(builder.Process(F("6", false, 1, 101, 0)));

            builder.Process(F("7", true, 1, 100, 1));
            // A reset drops the open long, so the next sell finds nothing to close.
            builder.OnReset("Sim101");
            Assert.Empty(builder.Process(F("8", false, 1, 101, 0)));
            Assert.Contains("Sim101 was reset. Its open trades were dropped.", builderLog);
        }

        [Fact]
        public void TradeBuilder_CommissionOnlyCorrectionKeepsTheTradeAndOtherChangesBreakIt()
        {
            TradeBuilder builder = Builder();
            builder.Process(F("1", true, 2, 100, 2, 2));
            builder.Process(F("1", true, 2, 100, 2, 3, "Update"));
            // Only the corrected commission of 3 counts, 300 cents, and the trade survives the
            // update.
            Assert.Equal(300L, builder.Process(F("2", false, 2, 101, 0, 0)).Single().CommissionCents);

            builder.Process(F("3", true, 1, 100, 1));
            builder.Process(F("3", true, 1, 99, 1, 0, "Update"));
            // A price change on an open fill breaks the trade, so its exit makes none.
            Assert.Empty(builder.Process(F("4", false, 1, 101, 0)));
            builder.Process(F("5", true, 1, 100, 1));
            builder.Process(F("5", true, 1, 100, 1, 0, "Remove"));
            // Removing the entry fill also breaks the trade.
            Assert.Empty(builder.Process(F("6", false, 1, 101, 0)));
        }

        [Fact]
        public void Resync_SnapshotMustHoldStillAndTradesMustMatchIt()
        {
            List<ExecutionEvidence> history = new[] { F("1", true, 1, 100, 1), F("2", false, 1, 101, 0) }.Select(ExecutionEvidence.From).ToList();
            List<PositionSnapshot> flat = new List<PositionSnapshot>();
            // Flat positions and a buy matched by a sell agree, so the capture is consistent.
            Assert.True(AccountSnapshot.Capture(() => flat, () => history).Consistent);
            int reads = 0;
            // The first history read returns one execution and later reads return two; a history
            // that changes between reads is not consistent.
            Assert.False(AccountSnapshot.Capture(() => flat, () => ++reads == 1 ? history.Take(1).ToList() : history).Consistent);
            // A lone buy would leave a long of 1 against flat positions, so this history does not
            // match them.
            Assert.False(AccountSnapshot.Capture(() => flat, () => history.Take(1).ToList()).Consistent);

            TradeBuilder builder = Builder();
            builder.Process(F("1", true, 1, 100, 1));
            TradeRecord trade = builder.Process(F("2", false, 1, 101, 0)).Single();
            Assert.True(trade.Provenance.VerifiedBy("Sim101", new AccountSnapshot(flat, history)));
            Assert.False(trade.Provenance.VerifiedBy("Sim102", new AccountSnapshot(flat, history)));
            // An uncertain snapshot never verifies a trade, even on the right account.
            Assert.False(trade.Provenance.VerifiedBy("Sim101", new AccountSnapshot(flat, history).Uncertain()));
            // The evidence list shares these objects with the snapshot, so changing a price here
            // makes the trade fail verification.
            history[1].Price = 102;
            Assert.False(trade.Provenance.VerifiedBy("Sim101", new AccountSnapshot(flat, history)));

            builder.Process(F("3", true, 1, 100, 1));
            // The resync shows a long of 1 at 100 and names exec id 3 as known, so the open trade
            // is kept and its exit still makes a trade.
            builder.OnResync("Sim101", new[] { new PositionSnapshot { Instrument = "ES 03-27", Net = 1, AveragePrice = 100, PointValue = 50, Currency = "USD" } }, new[] { "3" });
            Assert.Single(builder.Process(F("4", false, 1, 101, 0)));
        }

        [Fact]
        public void Outbox_RestoredRowsWaitForValidationAndInvalidationsSurvive()
        {
            string path = Path.Combine(Folder(), "outbox.jsonl");
            TradeBuilder builder = Builder();
            builder.Process(F("1", true, 1, 100, 1));
            TradeRecord trade = builder.Process(F("2", false, 1, 101, 0)).Single();
            List<ExecutionEvidence> history = trade.Provenance.Executions;
            // Add writes the row to the file that the following queues reload.
            Assert.True(new OutboxQueue(path, new AtomicFileStore(), null).Add(trade));

            OutboxQueue restored = new OutboxQueue(path, new AtomicFileStore(), null);
            Assert.Equal(1, restored.Count);
            // Restored rows are counted but not offered for sending until they are validated
            // against the account.
            Assert.Empty(restored.Peek(20));
            restored.ValidateRestored("Sim101", new AccountSnapshot(new PositionSnapshot[0], history));
            Assert.Single(restored.Peek(20));

            restored = new OutboxQueue(path, new AtomicFileStore(), null);
            // With only the entry in the history the trade cannot be verified, so the restored row
            // is removed.
            restored.ValidateRestored("Sim101", new AccountSnapshot(new PositionSnapshot[0], history.Take(1)));
            Assert.Equal(0, restored.Count);
            OutboxQueue again = new OutboxQueue(path, new AtomicFileStore(), null);
            Assert.True(again.Add(trade));
            // The removal is stored, so adding the same trade to a fresh queue reports success but
            // queues nothing.
            Assert.Equal(0, again.Count);
        }

        [Fact]
        public void Outbox_HoldsAtMost500Trades()
        {
            List<string> log = new List<string>();
            OutboxQueue outbox = new OutboxQueue(Path.Combine(Folder(), "outbox.jsonl"), new AtomicFileStore(), log.Add);
            // 501 adds into a cap of 500 drop the oldest trade, E0, so E1 comes first.
            for (int i = 0; i <= 500; i++) outbox.Add(Session.Trade("E" + i));
            Assert.Equal(500, outbox.Count);
            Assert.Equal("E1", outbox.Peek(1).Single().Trade.ExitExecId);
            Assert.Contains(UiText.QueueFull, log);
        }

        [Fact]
        public void Settings_BaseUrlRulesPlaybackAndTokenForAnotherServer()
        {
            string normalized;
            // A trailing slash is trimmed; an empty value gives the default address.
            Assert.True(Settings.TryBaseUrl("https://localhost:5443/", out normalized));
            Assert.Equal("https://localhost:5443", normalized);
            Assert.True(Settings.TryBaseUrl("", out normalized));
            Assert.Equal("https://trade-journal.example", normalized);
            // Plain http, a path, user info, a query or a missing scheme are all refused.
            foreach (string bad in new[] { "http://localhost", "https://localhost/api", "https://user:pw@localhost", "https://localhost/?a=1", "localhost" })
                Assert.False(Settings.TryBaseUrl(bad, out normalized));

            Session session = new Session();
            Directory.CreateDirectory(session.Folder);
            // The stored address is invalid, so loading falls back to the default and logs it;
            // playback also comes out off.
            File.WriteAllText(session.SettingsPath, "{\"version\":1,\"base_url\":\"http://localhost\",\"allow_playback\":true}");
            Settings live = session.NewSettings();
            Assert.Equal("https://trade-journal.example", live.BaseUrl);
            Assert.False(live.AllowPlayback);
            Assert.Contains("Ignored an invalid server address.", session.Events);

            session.Connect();
            // The Replace expects the saved file to hold a null base_url; pointing it at another
            // server drops the token and asks for a new code.
            File.WriteAllText(session.SettingsPath, File.ReadAllText(session.SettingsPath).Replace("\"base_url\":null", "\"base_url\":\"https:\\/\\/localhost:5443\""));
            Settings moved = session.NewSettings();
            Assert.Null(moved.Token);
            Assert.Contains("Connect this PC with a new code.", session.Events);
        }

        [Fact]
        public void EventLog_MasksSecretsTokensAndCodes()
        {
            string folder = Folder();
            EventLog log = new EventLog(folder);
            log.ProtectSecret("hunter2");
            // The protected secret, the token and the lowercase connect code are masked, and CR
            // and LF are removed, so "d\r\ne" becomes "de" and the entry stays on one line.
            log.Write("a hunter2 b " + Session.Token + " c zk-ab3d-9kxp d\r\ne");
            Assert.EndsWith(" a [redacted] b [redacted] c [redacted] de", log.Recent.Single());
            // The file copy is masked the same way and ends with a newline.
            Assert.EndsWith(" a [redacted] b [redacted] c [redacted] de" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "renvitec.log")));
        }
    }
}
