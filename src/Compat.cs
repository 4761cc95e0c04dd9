using System.Diagnostics;
using System.Globalization;

namespace TranslatorTool;

/// <summary>Generated only for .NET 6+; the net48 build needs its own.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>The few newer runtime members net48 lacks even with Polyfill.</summary>
internal static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    // On .NET 5+ a response without a body has empty Content; net48 leaves it null, which the error path reads.
    public static Task<string> ReadAsStringAsync(this HttpContent? content, CancellationToken token)
        => content is null ? Task.FromResult("") : Polyfills.Polyfill.ReadAsStringAsync(content, token);

    public static IEnumerable<Rune> EnumerateRunes(this string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // A lone surrogate becomes U+FFFD, as the real enumerator does.
            yield return new(char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text[i], text[++i]) : char.IsSurrogate(text[i]) ? 0xFFFD : text[i]);
        }
    }
}

/// <summary>One Unicode code point, so characters above U+FFFF are seen whole.</summary>
internal readonly record struct Rune(int Value)
{
    public static bool IsLetter(Rune rune) => char.IsLetter(char.ConvertFromUtf32(rune.Value), 0);
    public static UnicodeCategory GetUnicodeCategory(Rune rune) => CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(rune.Value), 0);
}
