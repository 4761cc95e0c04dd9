/*
 * Checks the diagnostics run against saved settings. It expects one console line per API entry.
 * The official service comes first as API 1, and the saved profiles follow in order as API 2 to 4.
 * Each line carries its own outcome.
 */
namespace TranslatorTool.Tests;

public sealed class ApiDiagnosticsTests
{
    [Fact]
    public async Task EachProfileGetsItsResult()
    {
        // The three profiles cover three cases: a valid key, a wrong key and a disabled profile
        // with no key. They are expected to report OK, an HTTP 401 with its error code, and
        // skipped.
        Settings settings = new()
        {
            UseOfficialApi = true, UiLanguage = "English",
            ApiProfiles = [new() { Endpoint = StandIn.CustomEndpoint, Model = "standin-model", EncryptedKey = KeyProtection.Encrypt(StandIn.CustomKey) },
                new() { Endpoint = StandIn.CustomEndpoint, Model = "standin-model", EncryptedKey = KeyProtection.Encrypt("wrong-key") },
                new() { Endpoint = StandIn.CustomEndpoint, Model = "standin-model", Enabled = false }],
        };
        // Run takes no settings argument, so the profiles reach it only through what is saved
        // here.
        settings.Save();
        StringWriter output = new();
        TextWriter console = Console.Out;
        // Output is captured in a StringWriter. The finally block restores the real console even
        // if Run throws, so later tests still print normally.
        Console.SetOut(output);
        try { await ApiDiagnostics.Run(); }
        finally { Console.SetOut(console); }

        // Splitting on '\n' alone may leave a trailing '\r' on each line, which the StartsWith and
        // Contains checks ignore.
        string[] lines = output.ToString().Split('\n');
        Assert.Contains(lines, line => line.StartsWith("API 1 · Official service · app.service-host.example") && line.Contains(": OK "));
        Assert.Contains(lines, line => line.StartsWith("API 2 · Custom service · 127.0.0.1 · standin-model: OK "));
        Assert.Contains(lines, line => line.StartsWith("API 3 · Custom service") && line.Contains("(HTTP 401 · invalid_api_key)"));
        Assert.Contains(lines, line => line.StartsWith("API 4 · Custom service") && line.Contains("skipped"));
    }
}
