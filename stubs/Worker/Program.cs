// Stand-in for the program's backend: the config host of the managed server list and the Worker
// API (entitlement, redeem, catalog, orders, codes, account, policy, promo, notices, releases).
// It holds no signing key, so nothing it answers can make the program entitled.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvora.Core;
using Obvora.Core.Crypto;
using Worker;

// The program's settings give the API port: plain HTTP is served there, and HTTPS pay pages on the
// next port use a certificate made at start. A copy of data/remote.json, named per port and
// pointing at this backend, starts the remote v2ray, and the release is zipped once. Routes then
// answer from data files or from the in-memory Orders and Accounts. Redeem always refuses, and
// codes always gives an empty list, whatever the body.
var baseDir = AppContext.BaseDirectory;
var data = Path.Combine(baseDir, "data");
var settings = AppSecrets.Load(Path.Combine(baseDir, "program.settings.json"));
var apiBase = new Uri(settings.SubscriptionApiBackupBaseUrl);
var configBase = new Uri(settings.Api);
var payBase = $"https://127.0.0.1:{apiBase.Port + 1}";

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(System.Net.IPAddress.Loopback, apiBase.Port);
    kestrel.Listen(System.Net.IPAddress.Loopback, apiBase.Port + 1, listen => listen.UseHttps(SelfSignedCertificate()));
});
var app = builder.Build();

var remoteConfig = Path.Combine(Path.GetTempPath(), $"standin-remote-{apiBase.Port}.json");
File.WriteAllText(remoteConfig, File.ReadAllText(Path.Combine(data, "remote.json")).Replace("BACKEND", $"127.0.0.1:{apiBase.Port}"));
using var remote = RemoteServer.Start(remoteConfig);
var release = Release.Build(Path.Combine(data, "release"), "1.1.0");
var orders = new Orders();
var accounts = new Accounts();

// Managed server list: the share links of data/servers.txt, encrypted with the settings' key.
app.MapGet(configBase.AbsolutePath.TrimEnd('/') + "/{name}", (string name) =>
    name.StartsWith("ecfg6", StringComparison.Ordinal)
        ? Results.Text(VpnEncrypt.Encrypt(File.ReadAllText(Path.Combine(data, "servers.txt")), settings.VpnEncryptKey))
        : Results.NotFound());

app.MapPost("/v1/external/entitlement", (JsonObject body) => Results.Json(Unsigned(body)));
app.MapPost("/v1/external/redeem", (JsonObject body) => Results.Json(new { error = "invalid_code" }, statusCode: 400));
app.MapGet("/v1/external/catalog", () =>
{
    var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "catalog.json")))!.AsObject();
    catalog["payBases"] = new JsonArray(payBase);
    return Results.Json(catalog);
});
app.MapPost("/v1/external/orders", (JsonObject body) => orders.Create(Text(body, "deviceId"), Text(body, "code"), Path.Combine(data, "catalog.json"), payBase));
app.MapPost("/v1/external/orders/status", (JsonObject body) => orders.Status(Text(body, "code")));
app.MapPost("/v1/external/codes", (JsonObject body) => Results.Json(new { codes = Array.Empty<object>() }));
app.MapPost("/v1/external/account", (JsonObject body) => accounts.Handle(Text(body, "deviceId"), Text(body, "nonce"), Text(body, "code"), orders));

app.MapGet("/v1/desktop/policy", () => Results.Text(File.ReadAllText(Path.Combine(data, "policy.json")), "application/json"));
app.MapGet("/v1/promo/desktop", () => Results.Text(File.ReadAllText(Path.Combine(data, "promo.json")), "application/json"));
app.MapGet("/v1/desktop/notices", () => Results.Text(File.ReadAllText(Path.Combine(data, "notices.json")), "application/json"));
app.MapPost("/v1/promo/stats", (JsonObject body) =>
{
    Console.WriteLine($"promo stats: {body.ToJsonString()}");
    return Results.Ok();
});
app.MapGet("/v1/desktop/version", () => Results.Json(new { version = release.Document(Path.Combine(data, "version.json"), apiBase.ToString().TrimEnd('/') + "/releases") }));
app.MapGet("/releases/{name}", (string name) => name == release.FileName ? Results.File(release.Archive, "application/zip") : Results.NotFound());

// The connectivity check the program's speed test requests: the remote servers route it here,
// since this machine has no way out.
app.MapGet("/generate_204", () => Results.StatusCode(204));

app.MapGet("/pay/{orderNo}", (string orderNo) => Results.Content(
    $"<html><body><h1>Order {System.Net.WebUtility.HtmlEncode(orderNo)}</h1><p>This is the local stand-in backend: no payment can be made here.</p></body></html>", "text/html"));

Console.WriteLine($"Stand-in backend on {apiBase} (pay pages on {payBase}), config lists under {configBase}");
app.Run();

static string Text(JsonObject body, string name) => body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

// An entitlement answer as the Worker shapes it, not entitled and without a signature: the
// program's verification refuses it and stays unentitled.
static object Unsigned(JsonObject body)
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    return new
    {
        protocolVersion = 2,
        keyId = "",
        requestNonce = Text(body, "nonce"),
        requestHash = "",
        entitled = false,
        checkedAtMillis = now,
        servedAtMillis = now,
        leaseUntilMillis = now,
        packageName = Text(body, "installProduct"),
        deviceId = Text(body, "deviceId"),
        signature = "",
    };
}

static X509Certificate2 SelfSignedCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(System.Net.IPAddress.Loopback);
    request.CertificateExtensions.Add(san.Build());
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
}
