/*
 * Checks each saved translation profile from the command line and prints one status line per
 * profile. When the official service is on, it is initialized first and its state is printed. Each
 * enabled profile that has a model gets one real translation request of a fixed Chinese sample
 * into English, with a timeout taken from the settings. The line then shows the elapsed
 * milliseconds and the reply, or a readable error. A final message appears when no profile was
 * tested.
 */
using System.Diagnostics;

namespace TranslatorTool;

/// <summary>Tests each of the user's translation profiles once and prints one line per profile (--diagnose-api).</summary>
internal static class ApiDiagnostics
{
    public static async Task Run()
    {
        Settings settings = Settings.Load();
        if (settings.UseOfficialApi)
        {
            await OfficialService.Initialize();
            Console.WriteLine(ServiceErrors.Text(settings, "label_official") + ": " + OfficialService.State);
        }
        // No client-wide timeout, because every request gets its own cancellation token; one
        // client serves all profiles.
        HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        List<ApiProfile> profiles = settings.GetProfiles();
        int tested = 0;
        for (int index = 0; index < profiles.Count; index++)
        {
            ApiProfile profile = profiles[index];
            // An endpoint that does not parse leaves uri null, so the line below falls back to the
            // raw endpoint text.
            bool official = Uri.TryCreate(profile.Endpoint, UriKind.Absolute, out Uri? uri) && uri.Host == "app.service-host.example";
            string line = $"API {index + 1} · {ServiceErrors.Text(settings, official ? "label_official" : "label_custom")} · {uri?.Host ?? profile.Endpoint} · {profile.Model}: ";
            // Skipped for the same reason the translator skips them, so the list matches what translation tries.
            if (!profile.Enabled || string.IsNullOrWhiteSpace(profile.Model))
            {
                Console.WriteLine(line + UiText.Choose(settings, "已跳过（未启用或没有模型）", "skipped (disabled or no model)", "ข้าม (ปิดอยู่หรือไม่มีโมเดล)"));
                continue;
            }
            // Counts only profiles that really sent a request; the check at the end uses it.
            tested++;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // The same bounds the translator puts on the configured timeout.
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(Math.Clamp(settings.ApiTimeoutSeconds, 10, 180)));
                // A configured 5 s becomes 10 s and 300 s becomes 180 s. The bare Settings carries
                // only this profile's endpoint and model plus the speaker role, so each profile is
                // tested on its own; a key that fails to decrypt lands in the catch and is printed
                // on this profile's line.
                string reply = await new TranslationService(client).Translate(new Settings { Endpoint = profile.Endpoint, Model = profile.Model, SpeakerRole = settings.SpeakerRole },
                    KeyProtection.Decrypt(profile.EncryptedKey), "你好", "English", timeout.Token);
                // Line breaks in the reply are flattened so that each profile keeps to one console
                // line.
                Console.WriteLine(line + $"OK {watch.ElapsedMilliseconds} ms · " + reply.Replace("\r", " ").Replace("\n", " "));
            }
            catch (Exception ex) { Console.WriteLine(line + ServiceErrors.Describe(settings, ex, official)); }
        }
        if (tested == 0) Console.WriteLine(ServiceErrors.Text(settings, "none"));
    }
}
