// Stand-in for the official service https://app.service-host.example (registration, config, notices, feedback,
// usage events, chat gateway, update manifest and installer) and for a user's own OpenAI-compatible API at
// http://127.0.0.1:<port>/v1/chat/completions. stubs/start.sh starts it with
//   --data <folder> --cert <pem> --cert-key <pem> --port <custom API port> --api-key <custom API key>.
// The data folder holds notices.json (served as it is, for a person or test to edit), update.json (version, file,
// notes) and the installer it names; devices.json, feedback.jsonl and events.jsonl are written beside them.
// Both chat endpoints answer "[<target language>] <user text>" in place of a real translation.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
string data = Path.GetFullPath(builder.Configuration["data"] ?? "data");
int port = int.Parse(builder.Configuration["port"] ?? "5055");
string apiKey = builder.Configuration["api-key"] ?? throw new ArgumentException("--api-key is required");
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(builder.Configuration["cert"]!, builder.Configuration["cert-key"]);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, port);
});
var app = builder.Build();
string[] models = ["qwen3.8-flash", "qwen-mt-lite"];
string devicesPath = Path.Combine(data, "devices.json");
// Requests run concurrently; the data files are read and written one request at a time.
Lock files = new();
// Feedback in any language stays readable in the appended files.
JsonSerializerOptions readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var official = app.MapGroup("").RequireHost("app.service-host.example");
official.MapPost("/register.php", (HttpContext context, Registration device) =>
{
    if (string.IsNullOrWhiteSpace(device.Id) || string.IsNullOrWhiteSpace(device.Token)) return Error(400, "invalid_request", "id and token are required");
    lock (files)
    {
        Dictionary<string, string> devices = Devices();
        devices[device.Id] = device.Token;
        File.WriteAllText(devicesPath, JsonSerializer.Serialize(devices));
    }
    return Results.Json(new { ip = context.Connection.RemoteIpAddress?.ToString() });
});
official.MapGet("/config.php", (HttpRequest request) => !Registered(request) ? Error(401, "invalid_token", "Unknown device token")
    : Results.Json(new { endpoint = "https://app.service-host.example/gateway.php/chat/completions", model = models[0], models }));
official.MapGet("/notices.php", () => Results.Text(Read("notices.json"), "application/json"));
official.MapPost("/feedback.php", (JsonElement body) =>
    body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("message", out JsonElement message) || string.IsNullOrWhiteSpace(message.GetString())
        ? Error(400, "invalid_request", "message is required") : Append("feedback.jsonl", body));
official.MapPost("/event.php", (JsonElement body) => Append("events.jsonl", body));
official.MapPost("/gateway.php/chat/completions", async (HttpRequest request) =>
    Registered(request) ? await Complete(request) : Error(401, "invalid_token", "Unknown device token"));
official.MapGet("/update.php", () =>
{
    Update update = ReadUpdate();
    string digest = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(data, update.File))));
    return Results.Json(new { version = update.Version, url = "https://app.service-host.example/downloads/" + Uri.EscapeDataString(update.File), sha256 = digest, notes = update.Notes });
});
// Only the installer named in update.json is served, so no other data file can be fetched.
official.MapGet("/downloads/{file}", (string file) =>
    file == ReadUpdate().File ? Results.File(Path.Combine(data, file), "application/octet-stream", file) : Results.NotFound());

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
    request.Headers.Authorization == "Bearer " + apiKey ? await Complete(request) : Error(401, "invalid_api_key", "Incorrect API key provided."))
    .RequireHost("*:" + port);

app.Run();

string Read(string name) { lock (files) return File.ReadAllText(Path.Combine(data, name)); }

Update ReadUpdate() => JsonSerializer.Deserialize<Update>(Read("update.json"), JsonSerializerOptions.Web)!;

Dictionary<string, string> Devices() => File.Exists(devicesPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(devicesPath))! : [];

bool Registered(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    lock (files) return header.StartsWith("Bearer ") && Devices().ContainsValue(header["Bearer ".Length..]);
}

IResult Append(string name, JsonElement body)
{
    lock (files) File.AppendAllText(Path.Combine(data, name), JsonSerializer.Serialize(new { time = DateTimeOffset.Now, body }, readable) + "\n");
    return Results.Json(new { ok = true });
}

static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

// Reads both shapes TranslationService sends: the target named in the system prompt, or translation_options for qwen-mt models.
// The body is read only after the key check, so a wrong key is reported before a malformed body.
static async Task<IResult> Complete(HttpRequest request)
{
    const string marker = "translate the entire user's text into ";
    JsonElement body;
    try { body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
    catch (JsonException) { return Error(400, "invalid_request", "The body is not JSON"); }
    if (body.ValueKind != JsonValueKind.Object) return Error(400, "invalid_request", "The body is not a JSON object");
    List<JsonElement> messages = body.TryGetProperty("messages", out JsonElement list) && list.ValueKind == JsonValueKind.Array ? [.. list.EnumerateArray()] : [];
    string Content(string role) => messages.Where(m => m.TryGetProperty("role", out JsonElement r) && r.GetString() == role)
        .Select(m => m.TryGetProperty("content", out JsonElement c) ? c.GetString() ?? "" : "").LastOrDefault() ?? "";
    string text = Content("user"), system = Content("system");
    string target = body.TryGetProperty("translation_options", out JsonElement options) && options.TryGetProperty("target_lang", out JsonElement lang) ? lang.GetString() ?? ""
        : system.Contains(marker) ? system[(system.IndexOf(marker) + marker.Length)..].Split(". ")[0] : "";
    if (text.Length == 0 || target.Length == 0) return Error(400, "invalid_request", "A user message and a target language are required");
    string translation = $"[{target}] {text}";
    // Roughly four characters a token, as the usage counts only need to follow the text's size.
    int prompt = (system.Length + text.Length + 3) / 4, completion = (translation.Length + 3) / 4;
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        model = body.TryGetProperty("model", out JsonElement model) ? model.GetString() : null,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = translation }, finish_reason = "stop" } },
        usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion }
    });
}

sealed record Registration(string? Id, string? Token);
sealed record Update(string Version, string File, string Notes);
