/*
 * Holds the persisted preferences as one JSON file under local application data and builds the
 * ordered list of translation profiles. Load reads the file and replaces an unsupported OCR
 * setting. It falls back to BundledApi settings when the file is absent or cannot be read or
 * parsed. Save writes the whole object back, legacy single-profile fields included.
 */
using System.IO;
using System.Text.Json;

namespace TranslatorTool;

/// <summary>Persisted application preferences and lists.</summary>
public sealed class Settings
{
    public List<string> Phrases { get; set; } = ["你好", "好的", "谢谢", "稍等一下", "没问题"];
    /// <summary>Ordered translation fallback profiles; the first is primary.</summary>
    public List<ApiProfile> ApiProfiles { get; set; } = [];
    public bool UseOfficialApi { get; set; } = false;
    public string OfficialModel { get; set; } = "";
    public string CustomApiVerifiedHash { get; set; } = "";

    /// <summary>Returns official fallback before custom, while keeping saved profiles intact.</summary>
    public List<ApiProfile> GetProfiles()
    {
        // At most the first three saved profiles are used. With none saved, the legacy Endpoint,
        // Model and EncryptedKey fields form a single profile, so older files still translate.
        var custom = ApiProfiles.Count > 0
            ? ApiProfiles.Take(3).ToList()
            : [new ApiProfile { Endpoint = Endpoint, Model = Model, EncryptedKey = EncryptedKey }];
        // The official profile is put first, ahead of every custom profile, only when both the
        // user setting and the service flag allow it.
        return UseOfficialApi && OfficialService.Enabled
            ? [OfficialService.SelectedProfile(OfficialModel), .. custom]
            : custom;
    }
    // Retained only so older settings.json remains readable; use ApiProfiles.
    public string Endpoint { get; set; } =
        "https://api.openai.com/v1";
    public string Model { get; set; } = "";
    public string UiLanguage { get; set; } = ServiceLocalization.Detect();
    public string SpeakerRole { get; set; } = "unknown";
    public string Target { get; set; } = "简体中文";
    public string EncryptedKey { get; set; } = "";
    public int SendDelaySeconds { get; set; } = 5;
    public bool ClearAfterSend { get; set; } = false;
    public bool CheckForUpdates { get; set; } = true;
    public bool CloseToTaskbar { get; set; } = true;
    public string LastSourceLanguage { get; set; } = "";
    public string LastTargetLanguage { get; set; } = "";
    public bool AutoCollapse { get; set; } = true;
    public int CollapseIdleSeconds { get; set; } = 30;
    public string OcrLanguages { get; set; } = "chi_sim+eng";
    public int ApiTimeoutSeconds { get; set; } = 60;

    public static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "AITranslator", "settings.json");

    public static Settings Load() => Load(FilePath);

    /// <summary>Loads settings from a specific path; falls back to
    /// the bundled official translation service when the file is absent or unreadable.</summary>
    internal static Settings Load(string path)
    {
        if (!File.Exists(path)) return BundledApi.CreateSettings();
        try
        {
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
            using var document = JsonDocument.Parse(json);
            // UseOfficialApi defaults to false, so a file written without that property would
            // otherwise turn the official service off. Its absence is read as true instead.
            if (!document.RootElement.TryGetProperty("UseOfficialApi", out _)) settings.UseOfficialApi = true;
            // An OCR language string outside the supported list is reset to the default pair.
            if (!LocalOcr.SupportedLanguages.Contains(settings.OcrLanguages))
                settings.OcrLanguages = "chi_sim+eng";
            return settings;
        }
        catch { return BundledApi.CreateSettings(); }
    }

    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Factory for fresh settings that include the bundled official service.</summary>
internal static class BundledApi
{
    /// <summary>
    /// Fresh settings enable the official service and hold one disabled custom profile. GetProfiles
    /// therefore sees a saved list and does not build a profile from the legacy fields.
    /// </summary>
    public static Settings CreateSettings() => new()
    {
        UseOfficialApi = true,
        ApiProfiles = [new ApiProfile { Enabled = false }]
    };
}

public sealed class ApiProfile
{
    /// <summary>
    /// New profiles start enabled but with an empty Model, and the translator skips any profile
    /// whose Model is blank.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Endpoint { get; set; } = "https://api.openai.com/v1";
    public string Model { get; set; } = "";
    public string EncryptedKey { get; set; } = "";
}
