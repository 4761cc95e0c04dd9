// Stand-in for NTextCat (not served on NuGet here): only the members OcrLanguagePolicy uses. Like the real identifier it
// ranks languages by the out-of-place distance between letter n-gram ranks of the text and of each language's profile;
// here each profile is built from the sample text of that language in the profile file.
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NTextCat;

public sealed class LanguageInfo(string iso639_3)
{
    public string Iso639_3 { get; } = iso639_3;
}

public sealed class RankedLanguageIdentifierFactory
{
    /// <summary>Reads a profile file of &lt;language iso639_3="..."&gt;sample text&lt;/language&gt; elements.</summary>
    public RankedLanguageIdentifier Load(string path) => new([.. XDocument.Load(path).Root!.Elements("language")
        .Select(language => (new LanguageInfo((string)language.Attribute("iso639_3")!), RankedLanguageIdentifier.Ranks(language.Value)))]);
}

public sealed class RankedLanguageIdentifier
{
    // The most frequent n-grams carry the language; rarer ones mostly carry the topic.
    private const int ProfileSize = 400;
    private readonly List<(LanguageInfo Language, Dictionary<string, int> Ranks)> languages;

    internal RankedLanguageIdentifier(List<(LanguageInfo, Dictionary<string, int>)> languages) => this.languages = languages;

    /// <summary>Every language, closest first; the value is the distance (lower is closer).</summary>
    public IEnumerable<Tuple<LanguageInfo, double>> Identify(string text)
    {
        Dictionary<string, int> ranks = Ranks(text);
        return languages
            .Select(language => Tuple.Create(language.Language, (double)ranks.Sum(gram =>
                language.Ranks.TryGetValue(gram.Key, out int rank) ? Math.Abs(rank - gram.Value) : ProfileSize)))
            .OrderBy(result => result.Item2);
    }

    /// <summary>Ranks of the 1- to 3-letter n-grams of each word, padded with '_' so word starts and ends count.</summary>
    internal static Dictionary<string, int> Ranks(string text)
    {
        Dictionary<string, int> counts = [];
        foreach (string word in Regex.Split(text.ToLowerInvariant(), @"\P{L}+").Where(word => word.Length > 0))
        {
            string padded = "_" + word + "_";
            for (int length = 1; length <= 3; length++)
                for (int start = 0; start + length <= padded.Length; start++)
                {
                    string gram = padded.Substring(start, length);
                    if (gram != "_") counts[gram] = counts.TryGetValue(gram, out int count) ? count + 1 : 1;
                }
        }
        return counts.OrderByDescending(gram => gram.Value).ThenBy(gram => gram.Key, StringComparer.Ordinal).Take(ProfileSize)
            .Select((gram, rank) => (gram.Key, rank)).ToDictionary(gram => gram.Key, gram => gram.rank);
    }
}
