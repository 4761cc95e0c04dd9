using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NTextCat;

namespace TranslatorTool
{
    /// <summary>
    /// Central language-acceptance policy for OCR results of the screen
    /// translation tool.  Keeping this logic in one place makes it easy
    /// to add new languages (or relax the primary-language constraint) later.
    /// </summary>
    internal static class OcrLanguagePolicy
    {
        // ------------------------------------------------------------------
        // Cached language identifier (lazy, thread-safe).
        // ------------------------------------------------------------------

        private static readonly Lazy<RankedLanguageIdentifier> Identifier = new(() =>
            new RankedLanguageIdentifierFactory()
                .Load(Path.Combine(AppContext.BaseDirectory, "tessdata", "Core14.profile.xml")));

        /// <summary>
        /// Validates that OCR-recognised text contains only acceptable
        /// language content.  Throws <see cref="UnsupportedOcrLanguageException"/>
        /// when the text fails the language gate, causing the OCR result to be
        /// discarded as if OCR had found nothing.
        ///
        /// Accepted text:
        ///   * Any text containing CJK characters (Chinese).
        ///   * Short Latin text (&lt; 30 letters).
        ///   * Long Latin text whose dominant language is identified as English.
        ///
        /// Rejected text:
        ///   * Text without any CJK character or basic Latin letter.
        ///   * Text containing any other letter or combining mark
        ///     (accented Latin, Cyrillic, Greek, Kana, etc.).
        ///   * Long Latin text whose dominant language is not identified as English.
        /// </summary>
        public static void Validate(string text)
        {
            // hasContent is set only by CJK or ASCII letters, so digits, punctuation and
            // whitespace alone still leave it false and the text is rejected.
            bool hasCJK = false;
            bool hasContent = false;

            // Phase 1: only CJK ideographs and basic Latin letters are accepted as letters.
            foreach (var rune in text.EnumerateRunes())
            {
                // Runes rather than chars, so ideographs above 0xFFFF (surrogate pairs) are seen
                // as one code point and fall in the Ext-B range below.
                int c = rune.Value;

                // CJK Ext-A + Unified Ideographs, CJK Ext-B and later extensions
                if (c is >= 0x3400 and <= 0x9FFF
                    or >= 0x20000 and <= 0x3134F)
                {
                    // A single ideograph anywhere lets the whole text skip the English check, even
                    // when Latin letters dominate.
                    hasCJK = true;
                    hasContent = true;
                    continue;
                }

                // Latin alphabet — letters are the meaningful content
                if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                {
                    hasContent = true;
                    continue;
                }

                // Any other letter or combining mark (accented Latin, Cyrillic,
                // Arabic, Greek, Devanagari, etc.) is rejected.  Digits,
                // whitespace, punctuation and symbols are always fine.
                if (Rune.IsLetter(rune)
                    || Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark
                                                     or UnicodeCategory.SpacingCombiningMark)
                    throw new UnsupportedOcrLanguageException(text);
            }

            // Without any CJK character or Latin letter the text is effectively
            // empty — reject.
            if (!hasContent)
                throw new UnsupportedOcrLanguageException(text);

            // Phase 2: For long Latin-script text (>= 30 letters), verify the
            // dominant language is English.
            if (hasCJK)
                return;

            // Only ASCII letters can reach this count, since any other letter has already thrown
            // in phase 1, so this counts a-z and A-Z only. At 29 letters the detector is skipped
            // and the text is accepted.
            var letters = text.Count(char.IsLetter);
            if (letters >= 30)
            {
                // Only the top-ranked candidate decides. An empty ranking yields null and is
                // rejected rather than accepted.
                var detector = Identifier.Value.Identify(text).FirstOrDefault()?.Item1;
                // Only ISO 639-3 "eng" passes. The profile file is loaded from the tessdata folder
                // on first use, and a missing file fails here instead of at startup.
                if (detector is null || detector.Iso639_3 != "eng")
                    throw new UnsupportedOcrLanguageException(text);
            }
        }
    }
}
