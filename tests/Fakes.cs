/*
 * Builds a SessionCoordinator on real settings, outbox and log files in a fresh temp folder. Only
 * the HTTP layer is faked: ApiClient is handed a FakeServer as its message handler. The fake
 * records every request and answers through Answer, which each test replaces before it calls the
 * coordinator. Time is the Now field, passed into every coordinator call, so a test moves the
 * clock by changing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.NinjaScript.AddOns.RenviTec;

namespace RenviTec.Tests
{
    /// <summary>Plays the RenviTec server behind ApiClient: records each call and answers with Answer.</summary>
    public sealed class FakeServer : HttpMessageHandler
    {
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// With no answer set, every call gets a 404 with an empty JSON body.
        /// </summary>
        public Func<string, string, HttpResponseMessage> Answer = (path, body) => Reply(404, "{}");

        public static HttpResponseMessage Reply(int status, string json) { return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json) }; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
            // A call with no Authorization header leaves an empty field here, which gives the
            // double space that the claim assertion expects.
            Calls.Add(request.Method + " " + request.RequestUri.AbsolutePath + " " + request.Headers.Authorization + " " + body);
            return Answer(request.RequestUri.AbsolutePath, body);
        }
    }

    /// <summary>SessionCoordinator joined as ZkEngine joins it, on files in a new folder; only the server is played.</summary>
    public sealed class Session
    {
        public static readonly string Token = "zkd_" + new string('T', 43);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "renvitec-" + Guid.NewGuid().ToString("N"));
        public readonly FakeServer Server = new FakeServer();
        public readonly EventLog Log;
        public readonly Settings Settings;
        public readonly OutboxQueue Outbox;
        public readonly SessionCoordinator Coordinator;
        /// <summary>
        /// Starts at the real current time, then changes only when a test changes it.
        /// </summary>
        public long Now = Helpers.NowMs();

        public Session()
        {
            Log = new EventLog(Folder);
            Settings = NewSettings();
            Outbox = new OutboxQueue(Path.Combine(Folder, "outbox.jsonl"), new AtomicFileStore(), Log.Write);
            // The coordinator shares the outbox and settings held in these fields, so a test can
            // inspect exactly what it changed.
            Coordinator = new SessionCoordinator(Settings, Outbox, new ApiClient(Settings.BaseUrl, Server, Log.ProtectSecret), Log);
        }

        /// <summary>
        /// A second Settings over the same file. Tests use it to check what was written to disk,
        /// not what is held in memory.
        /// </summary>
        public Settings NewSettings() { return new Settings(SettingsPath, new AtomicFileStore(), new WindowsTokenProtector(), Log.Write); }

        public string SettingsPath { get { return Path.Combine(Folder, "settings.json"); } }

        public ZkStatus Status { get { return Coordinator.Snapshot().Status; } }

        public string Events { get { return string.Join("\n", Log.Recent); } }

        public void Connect(string code = "zk-ab3d 9kxp")
        {
            // Every later call gets this successful claim reply until a test sets another answer.
            Server.Answer = (path, body) => FakeServer.Reply(200, "{\"token\":\"" + Token + "\",\"device_id\":7,\"user_email_masked\":\"t***@example.com\"}");
            Coordinator.ConnectAsync(code, "TRADING-PC", Now, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Runs one processing step of the coordinator at the current Now and waits for it to
        /// finish.
        /// </summary>
        public void Process() { Coordinator.ProcessAsync(Now, CancellationToken.None).Wait(); }

        public static TradeRecord Trade(string exitId) { return new TradeRecord { Account = "Sim101", Instrument = "ES 03-27", Side = "long", Qty = 1, ExitExecId = exitId, Currency = "USD" }; }
    }
}
