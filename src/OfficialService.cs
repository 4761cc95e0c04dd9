/*
 * Gets a chat endpoint, a model list and notices from one fixed remote service, and queues usage
 * reports to upload later. Initialize runs under a one-slot semaphore. It loads or creates a saved
 * device identity, registers it once per process, then fetches and checks the config. After that
 * it refreshes notices and sends queued reports. Ensure calls it on demand and throws with State
 * when it fails. The identity's decrypted token is the Bearer header on each Request and also the
 * key copied into the profile. Notices set Enabled and VersionBlocked, which Available combines
 * with profile.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TranslatorTool;

internal static class OfficialService
{
    /// <summary>
    /// The twelve-second timeout covers every call, including registration, config and each queued
    /// report upload.
    /// </summary>
    static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// gate serializes Initialize; reports guards every read and write of the pending-usage file,
    /// so Report's append and FlushReports' drain never overlap.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1), reports = new(1);
    /// <summary>
    /// Loaded in Initialize; until then Request adds no Authorization header and Report queues
    /// nothing.
    /// </summary>
    static Identity? identity;
    /// <summary>
    /// Set only after a full, valid config fetch and never cleared, so later Initialize calls
    /// return at once.
    /// </summary>
    static ApiProfile? profile;
    /// <summary>
    /// Lets a retry after a failed config fetch skip registering again.
    /// </summary>
    static bool registered;
    static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AITranslator");
    public static List<string> Models { get; private set; } = [];
    public static bool Enabled { get; private set; } = true;
    public static bool VersionBlocked { get; private set; }
    public static event Action? NoticesChanged;
    /// <summary>
    /// A requested model is used only if the server listed it, else Profile's default; e.g. Models
    /// ["a","b"] with "c" or null gives Profile.Model.
    /// </summary>
    public static ApiProfile SelectedProfile(string? model)
        => new() { Endpoint = Profile.Endpoint, Model = Models.Contains(model!) ? model! : Profile.Model, EncryptedKey = Profile.EncryptedKey };
    public static bool Available => profile is not null && Enabled && !VersionBlocked;
    /// <summary>
    /// noticesRaw keeps the last notice JSON for ShowNewNotices to parse again; the other three are
    /// one-line summaries per language.
    /// </summary>
    static string noticesRaw = "", noticeZh = "", noticeEn = "", noticeTh = "";
    public static string State { get; private set; } = "启动时从官网下载接口";
    public static string Notice(Settings settings)
        => UiText.Choose(settings, noticeZh, noticeEn, noticeTh);
    public static string DeviceIp { get; private set; } = "";
    /// <summary>
    /// Before a successful connection this placeholder has no key.
    /// </summary>
    public static ApiProfile Profile => profile ?? new() { Endpoint = "https://app.service-host.example/gateway.php/chat/completions", Model = "官网接口（连接中）" };
    public static string DeviceId => identity?.Id ?? "首次启动后生成";

    /// <summary>
    /// A stored identity is reused only if its Id parses as a GUID and its token decrypts to 64
    /// characters; a missing, unreadable or failing file yields a new identity that overwrites it.
    /// </summary>
    static Identity LoadIdentity()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "identity.json");
        if (File.Exists(path))
        {
            try
            {
                Identity? old = JsonSerializer.Deserialize<Identity>(File.ReadAllText(path));
                if (old is not null && Guid.TryParse(old.Id, out _) && KeyProtection.Decrypt(old.EncryptedToken).Length == 64) return old;
            }
            catch { }
        }
        // 32 random bytes as hex give 64 lowercase characters, which matches the length check on
        // reload.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Identity next = new(Guid.NewGuid().ToString(), KeyProtection.Encrypt(token));
        File.WriteAllText(path, JsonSerializer.Serialize(next));
        return next;
    }

    /// <summary>
    /// If the BIOS key or values are missing, the concatenation is " " and trims to an empty
    /// string; "Windows PC" is used only when the registry read throws.
    /// </summary>
    static string Model()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            return ((key?.GetValue("SystemManufacturer") + " " + key?.GetValue("SystemProductName")).Trim());
        }
        catch { return "Windows PC"; }
    }

    /// <summary>
    /// The path is appended to the fixed service base, the token is decrypted on each call, and any
    /// body is sent as UTF-8 JSON.
    /// </summary>
    static HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        HttpRequestMessage request = new(method, "https://app.service-host.example" + path);
        if (identity is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", KeyProtection.Decrypt(identity.EncryptedToken));
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return request;
    }

    public static async Task Initialize()
    {
        await gate.WaitAsync();
        try
        {
            // This return still releases gate through finally.
            if (profile is not null) return;
            identity ??= LoadIdentity();
            if (!registered)
            {
                using HttpRequestMessage registration = Request(HttpMethod.Post, "/register.php", new { id = identity.Id, token = KeyProtection.Decrypt(identity.EncryptedToken), model = Model(), os = Environment.OSVersion.VersionString, version = "1.6.10" });
                using HttpResponseMessage responseRegistration = await client.SendAsync(registration);
                // A non-success status throws into the catch below, which sets the failure State
                // and leaves profile null, so Ensure then throws.
                responseRegistration.EnsureSuccessStatusCode();
                using JsonDocument registrationJson = JsonDocument.Parse(await responseRegistration.Content.ReadAsStringAsync());
                // The service may omit ip; DeviceIp then keeps its earlier value.
                if (registrationJson.RootElement.TryGetProperty("ip", out JsonElement deviceIp)) DeviceIp = deviceIp.GetString() ?? "";
                registered = true;
            }
            using HttpRequestMessage request = Request(HttpMethod.Get, "/config.php");
            using HttpResponseMessage response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // The body is read once and parsed twice: ParseConfig checks endpoint and model, and
            // JsonDocument reads the optional models array.
            string raw = await response.Content.ReadAsStringAsync();
            (string endpoint, string model) = ParseConfig(raw);
            // Without "models" the list is just the default model; otherwise empty or
            // over-100-character names and duplicates are dropped. For example ["x","","x"] gives
            // ["x"], and an empty array leaves SelectedProfile always using the default.
            using (JsonDocument document = JsonDocument.Parse(raw))
                Models = !document.RootElement.TryGetProperty("models", out JsonElement list) ? [model]
                    : list.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0 && x.Length <= 100).Distinct().ToList();
            // The gateway key is the device token, the same secret Request sends.
            profile = new() { Endpoint = endpoint, Model = model, EncryptedKey = identity.EncryptedToken };
            State = "官网接口已更新 · " + model;
            // Both calls swallow their own errors, so a notice or upload failure cannot replace
            // the success State set above.
            await RefreshNotices();
            await FlushReports();
        }
        catch { State = "官网连接失败，可重试或使用自定义 API"; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Keys match case-insensitively. Only an absolute https URL on the service host with the exact
    /// gateway path, no query and no user info, plus a non-blank model of at most 100 characters,
    /// passes. Anything else, including a JSON null, throws InvalidDataException.
    /// </summary>
    internal static (string Endpoint, string Model) ParseConfig(string raw)
    {
        RemoteConfig config = JsonSerializer.Deserialize<RemoteConfig>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException();
        if (!Uri.TryCreate(config.Endpoint, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != "app.service-host.example" || uri.AbsolutePath != "/gateway.php/chat/completions" || uri.Query.Length > 0 || uri.UserInfo.Length > 0
            || string.IsNullOrWhiteSpace(config.Model) || config.Model.Length > 100) throw new InvalidDataException("官网接口配置无效");
        return (config.Endpoint, config.Model);
    }

    /// <summary>
    /// After this returns normally, profile is non-null; otherwise the exception carries the
    /// current State text.
    /// </summary>
    public static async Task Ensure()
    {
        if (profile is null) await Initialize();
        if (profile is null) throw new InvalidOperationException(State);
    }

    /// <summary>
    /// The request carries no identity header. NoticesChanged fires only if ApplyNotices finished;
    /// any failure keeps the previous notice state.
    /// </summary>
    public static async Task RefreshNotices()
    {
        try
        {
            using HttpResponseMessage response = await client.GetAsync("https://app.service-host.example/notices.php?version=" + Uri.EscapeDataString("1.6.10"));
            response.EnsureSuccessStatusCode();
            ApplyNotices(await response.Content.ReadAsStringAsync());
            NoticesChanged?.Invoke();
        }
        catch { }
    }

    internal static void ApplyNotices(string raw)
    {
        noticesRaw = raw;
        using JsonDocument document = JsonDocument.Parse(raw);
        JsonElement root = document.RootElement;
        // A missing "enabled" means enabled. The version is blocked when version_enabled is false
        // or force_update is true.
        Enabled = !root.TryGetProperty("enabled", out JsonElement enabled) || enabled.GetBoolean();
        VersionBlocked = root.TryGetProperty("version_enabled", out JsonElement versionEnabled) && !versionEnabled.GetBoolean()
            || root.TryGetProperty("force_update", out JsonElement forced) && forced.GetBoolean();
        // Order is: blocked text plus any version_notice, then the disabled text, then each notice
        // in the language, falling back to "zh". Parts join with " · " and line breaks become
        // spaces; e.g. blocked, disabled and one notice give "blocked · disabled · notice".
        string Build(string language, string disabled, string blocked)
        {
            List<string> lines = [];
            if (VersionBlocked)
            {
                lines.Add(blocked);
                if (root.TryGetProperty("version_notice", out JsonElement versionNotice) && !string.IsNullOrWhiteSpace(versionNotice.GetString()))
                    lines.Add(versionNotice.GetString()!);
            }
            if (!Enabled) lines.Add(disabled);
            if (root.TryGetProperty("notices", out JsonElement notices))
                foreach (JsonElement item in notices.EnumerateArray())
                {
                    string? text = item.TryGetProperty(language, out JsonElement selected) ? selected.GetString() : null;
                    if (string.IsNullOrWhiteSpace(text) && item.TryGetProperty("zh", out JsonElement fallback)) text = fallback.GetString();
                    if (!string.IsNullOrWhiteSpace(text)) lines.Add(text);
                }
            return string.Join(" · ", lines).Replace("\r", " ").Replace("\n", " ");
        }
        noticeZh = Build("zh", "官方接口已停用，可使用自定义接口", "此版本已停用，请更新软件");
        noticeEn = Build("en", "Official service disabled. Use a custom API.", "This version requires an update.");
        noticeTh = Build("th", "ปิดบริการหลักแล้ว ใช้ API ของคุณได้", "รุ่นนี้หยุดให้บริการ กรุณาอัปเดต");
    }

    /// <summary>
    /// Each notice is keyed by the SHA-256 of its raw JSON, so any edit makes it unread again.
    /// Notices with no text in the chosen language or "zh" are skipped and not marked seen. The
    /// seen file is written only after the modal dialog closes, and only if something was shown.
    /// </summary>
    public static void ShowNewNotices(Form owner, Settings settings)
    {
        string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        if (string.IsNullOrWhiteSpace(noticesRaw)) return;
        try
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "seen-notices.json");
            HashSet<string> seenItems = File.Exists(path) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(path)) ?? [] : [];
            using JsonDocument document = JsonDocument.Parse(noticesRaw);
            JsonElement root = document.RootElement;
            List<string> unread = [];
            if (root.TryGetProperty("notices", out JsonElement notices))
                foreach (JsonElement item in notices.EnumerateArray())
                {
                    string id = Hash(item.GetRawText());
                    if (seenItems.Contains(id)) continue;
                    string language = settings.UiLanguage == "English" ? "en" : settings.UiLanguage == "ไทย" ? "th" : "zh";
                    string text = item.TryGetProperty(language, out JsonElement selected) ? selected.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(text) && item.TryGetProperty("zh", out JsonElement fallback)) text = fallback.GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    unread.Add((item.TryGetProperty("title", out JsonElement title) ? title.GetString() + "\n" : "") + text);
                    seenItems.Add(id);
                }
            if (!Enabled)
            {
                // The disabled message shows once for each service_revision value; a missing
                // revision uses one shared key.
                string id = Hash("service-disabled:" + (root.TryGetProperty("service_revision", out JsonElement revision) ? revision.GetString() : ""));
                if (seenItems.Add(id)) unread.Add(UiText.Choose(settings, "官方接口已停用，可使用自定义接口。", "Official service disabled. Use a custom API.", "ปิดบริการหลักแล้ว ใช้ API ของคุณได้"));
            }
            if (unread.Count == 0) return;
            MessageBox.Show(owner, string.Join("\n\n", unread), UiText.Choose(settings, "官网通知", "Announcements", "ประกาศ"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            File.WriteAllText(path, JsonSerializer.Serialize(seenItems));
        }
        catch { }
    }

    public static async Task SendFeedback(string message, string contact)
    {
        await Initialize();
        using HttpRequestMessage request = Request(HttpMethod.Post, "/feedback.php", new { message, contact });
        using HttpResponseMessage response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Nothing is queued before an identity exists. The file keeps only the newest 1000 entries.
    /// The lock is released before FlushReports because it takes the same non-reentrant semaphore
    /// and would otherwise wait on itself.
    /// </summary>
    public static async Task Report(string id, bool success, int input, int output, int prompt, int completion)
    {
        if (identity is null) return;
        await reports.WaitAsync();
        try
        {
            string queuePath = Path.Combine(folder, "pending-usage.json");
            List<JsonElement> queue = File.Exists(queuePath) ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(queuePath)) ?? [] : [];
            queue.Add(JsonSerializer.SerializeToElement(new { id, success, input, output, prompt, completion }));
            File.WriteAllText(queuePath, JsonSerializer.Serialize(queue.TakeLast(1000)));
        }
        catch { }
        finally { reports.Release(); }
        await FlushReports();
    }

    /// <summary>
    /// Entries go out oldest first, and the file is rewritten after each success. A failed send
    /// ends the loop and keeps the unsent rest for the next flush.
    /// </summary>
    static async Task FlushReports()
    {
        await reports.WaitAsync();
        try
        {
            string path = Path.Combine(folder, "pending-usage.json");
            if (!File.Exists(path)) return;
            List<JsonElement> queue = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(path)) ?? [];
            while (queue.Count > 0)
            {
                using HttpRequestMessage request = Request(HttpMethod.Post, "/event.php", queue[0]);
                using HttpResponseMessage response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                queue.RemoveAt(0);
                File.WriteAllText(path, JsonSerializer.Serialize(queue));
            }
        }
        catch { }
        finally { reports.Release(); }
    }
    /// <summary>
    /// Saved to identity.json; the token stays encrypted at rest.
    /// </summary>
    sealed record Identity(string Id, string EncryptedToken);
    sealed record RemoteConfig(string Endpoint, string Model);
}
