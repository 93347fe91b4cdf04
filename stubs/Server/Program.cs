// Stands in for the RenviTec server (a sign-in and billing service), which cannot be had here. It
// answers only the four calls the add-on makes, over HTTPS on localhost: it hands out one-time
// codes, gives each claimed PC a token (5 at the most), and its plan is never active, so ping and
// trades answer 403 not_paid. Usage: dotnet run --project stubs/Server -- PORT CERT.pem KEY.pem
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
var gate = new object();
var codes = new Dictionary<string, DateTimeOffset>();   // code without ZK and dashes -> expiry
var tokens = new Dictionary<string, long>();            // token -> device id
long lastDevice = 0;

void NewCode()
{
    string code = new string(Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    lock (gate) codes[code] = DateTimeOffset.UtcNow.AddMinutes(10);
    Console.WriteLine("One-time code, for 10 minutes: ZK-" + code.Substring(0, 4) + "-" + code.Substring(4) + "  (an empty line makes another)");
}

IResult Error(int status, string error) { return Results.Json(new { error }, statusCode: status); }

string Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header.Substring(7) : "";
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(int.Parse(args[0]),
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]))));
var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.Method + " " + context.Request.Path + " -> " + context.Response.StatusCode);
});

app.MapPost("/api/device/claim", async (HttpRequest request) =>
{
    string code = "";
    try { code = JsonDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).RootElement.GetProperty("code").GetString() ?? ""; }
    catch (Exception) { }
    lock (gate)
    {
        DateTimeOffset expiry;
        if (!codes.TryGetValue(code, out expiry) || expiry < DateTimeOffset.UtcNow) return Error(400, "code_invalid");
        if (tokens.Count >= 5) return Error(409, "too_many_devices");
        codes.Remove(code);
        string token = "zkd_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        tokens[token] = ++lastDevice;
        return Results.Json(new { token, device_id = lastDevice, user_email_masked = "t***@example.com" });
    }
});
app.MapGet("/api/nt/ping", (HttpRequest request) => { lock (gate) return tokens.ContainsKey(Bearer(request)) ? Error(403, "not_paid") : Error(401, "not_connected"); });
app.MapPost("/api/nt/trades", (HttpRequest request) => { lock (gate) return tokens.ContainsKey(Bearer(request)) ? Error(403, "not_paid") : Error(401, "not_connected"); });
app.MapPost("/api/nt/disconnect", (HttpRequest request) => { lock (gate) return tokens.Remove(Bearer(request)) ? Results.Json(new { ok = true }) : Error(401, "not_connected"); });

await app.StartAsync();
Console.WriteLine("RenviTec server stand-in on https://localhost:" + args[0]);
NewCode();
_ = Task.Run(() => { string line; while ((line = Console.ReadLine()) != null) if (line.Trim().Length == 0) NewCode(); });
await app.WaitForShutdownAsync();
