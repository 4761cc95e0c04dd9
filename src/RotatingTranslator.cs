/*
 * Tries each translation profile in turn until one returns text. It checks the version block,
 * optionally refreshes the official service, then walks GetProfiles, giving each usable profile
 * its own timeout. It collects a localized line per failure and, if none succeeds, throws them
 * joined together.
 */
using System.Net.Http;

namespace TranslatorTool;

/// <summary>
/// ApiNumber is the 1-based position in the GetProfiles list, the same number passed to progress.
/// </summary>
internal sealed record TranslationResult(string Text, int ApiNumber, string Model);

/// <summary>Attempts saved API profiles in order and returns the first answer.</summary>
internal sealed class RotatingTranslator(HttpClient client)
{
    public async Task<TranslationResult> Translate(
        Settings settings, string input, string target, Action<int, string>? progress = null,
        CancellationToken token = default)
    {
        if (OfficialService.VersionBlocked)
            throw new InvalidOperationException("此版本已停用，请更新软件。");
        if (settings.UseOfficialApi)
        {
            // A failed refresh is ignored only when the caller has not cancelled and some custom
            // profile is usable. Otherwise the exception propagates.
            try { await OfficialService.Ensure(); }
            catch when (!token.IsCancellationRequested &&
                settings.ApiProfiles.Any(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Model))) { }
        }
        if (OfficialService.VersionBlocked)
            throw new InvalidOperationException("此版本已停用，请更新软件。");
        var profiles = settings.GetProfiles();
        var failures = new List<string>();
        for (var index = 0; index < profiles.Count; index++)
        {
            if (OfficialService.VersionBlocked)
                throw new InvalidOperationException("此版本已停用，请更新软件。");
            var profile = profiles[index];
            if (!profile.Enabled || string.IsNullOrWhiteSpace(profile.Model)) continue;
            token.ThrowIfCancellationRequested();
            progress?.Invoke(index + 1, profile.Model);
            // The per-attempt timeout is clamped, so 5 becomes 10 and 300 becomes 180. A timeout
            // cancels only the linked source, so it reaches the failure catch rather than the
            // rethrow.
            var timeoutSeconds = Math.Clamp(settings.ApiTimeoutSeconds, 10, 180);
            using var requestCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            requestCancel.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            var service = new TranslationService(client);
            try
            {
                // Each attempt gets a throwaway Settings with only endpoint, model and role. The
                // key is decrypted here, so an undecryptable key fails just this profile and the
                // loop moves on.
                var text = await service.Translate(new Settings
                {
                    Endpoint = profile.Endpoint,
                    Model = profile.Model,
                    SpeakerRole = settings.SpeakerRole
                }, KeyProtection.Decrypt(profile.EncryptedKey), input, target, requestCancel.Token);
                // Usage is reported only for hosts other than the compared one. An endpoint that
                // is not a valid URI throws here and counts as a failure.
                if (!new Uri(profile.Endpoint).Host.Equals("app.service-host.example", StringComparison.OrdinalIgnoreCase))
                    OfficialService.Report(service.EventId, true, input.Length, text.Length, service.PromptTokens, service.CompletionTokens);
                return new TranslationResult(text, index + 1, profile.Model);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or
                System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or
                IndexOutOfRangeException or InvalidOperationException or ArgumentException or
                System.ComponentModel.Win32Exception or FormatException)
            {
                if (!Uri.TryCreate(profile.Endpoint, UriKind.Absolute, out var profileUri) ||
                    profileUri.Host != "app.service-host.example")
                    OfficialService.Report(service.EventId, false, input.Length, 0, 0, 0);
                var official = Uri.TryCreate(profile.Endpoint, UriKind.Absolute, out var uri) && uri.Host == "app.service-host.example";
                failures.Add($"API {index + 1} · " +
                    ServiceErrors.Text(settings, official ? "label_official" : "label_custom") +
                    ": " + ServiceErrors.Describe(settings, ex, official));
            }
        }
        token.ThrowIfCancellationRequested();
        // If no profile was attempted, the "none" message is thrown; otherwise the failure lines
        // are joined with "; ".
        throw new InvalidOperationException(failures.Count == 0
            ? ServiceErrors.Text(settings, "none")
            : string.Join("; ", failures));
    }
}
