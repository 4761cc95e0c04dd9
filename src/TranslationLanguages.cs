namespace TranslatorTool;

/// <summary>Names and detection of the three languages the swap button remembers.</summary>
internal static class TranslationLanguages
{
    // Settings.Target may hold any spelling the user typed (the default is "简体中文"); the swap
    // compares it with Detect's names, so the usual spellings map onto the picker's.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["简体中文"] = "中文", ["汉语"] = "中文", ["Chinese"] = "中文", ["Simplified Chinese"] = "中文",
        // Listed so any letter case of it maps back to the picker's spelling.
        ["English"] = "English", ["英语"] = "English", ["英文"] = "English",
        ["ภาษาไทย"] = "ไทย", ["Thai"] = "ไทย", ["泰语"] = "ไทย", ["泰文"] = "ไทย",
    };

    public static string Normalize(string name) => Aliases.TryGetValue(name.Trim(), out var known) ? known : name.Trim();

    /// <summary>The script with the most letters wins, so a Latin word such as "SUV" inside Thai or Chinese text does not decide it.</summary>
    public static string? Detect(string text)
    {
        int han = 0, thai = 0, latin = 0;
        foreach (char c in text)
        {
            if (c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF') han++;
            else if (c is >= '\u0E00' and <= '\u0E7F') thai++;
            else if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') latin++;
        }
        if (han + thai + latin == 0) return null;
        return han >= thai && han >= latin ? "中文" : thai >= latin ? "ไทย" : "English";
    }
}

/// <summary>Who is speaking, so gendered wording in the translation fits the user.</summary>
internal static class SpeakerRole
{
    public static readonly string[] Codes = ["unspecified", "male", "female"];

    public static string Normalize(string code) => Codes.Contains(code) ? code : "unspecified";

    public static string Prompt(string code)
    {
        string role = Normalize(code);
        // Appended to the system prompt, hence the leading space.
        return role == "unspecified" ? "" : $" The speaker is {role}: where the target language marks the speaker's gender (pronouns, polite particles, agreement), use the {role} forms.";
    }
}
