using Tesseract;

namespace TranslatorTool;

/// <summary>Reads screenshot text with Tesseract and the traineddata in tessdata/ beside the exe.</summary>
internal sealed class LocalOcr : ILocalOcr
{
    /// <summary>The OcrLanguages values the program accepts; each names traineddata that ships in tessdata/.</summary>
    public static readonly string[] SupportedLanguages = ["chi_sim+eng", "eng", "chi_sim"];

    // Below this mean word confidence the engine was guessing, as it does with a script it has no model for: Thai read
    // with chi_sim gives ideographs the text checks would accept.
    private const float MinimumConfidence = 0.5f;

    public Task<string> Recognize(Bitmap image, string languages, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Recognition takes a second or more, so it runs off the UI thread.
        return Task.Run(() =>
        {
            using TesseractEngine engine = new(Path.Combine(AppContext.BaseDirectory, "tessdata"), languages, EngineMode.Default);
            using Pix pix = PixConverter.ToPix(image);
            // The user selects one block of text; automatic layout analysis finds nothing in a short word with a wide margin.
            using Page page = engine.Process(pix, PageSegMode.SingleBlock);
            string text = page.GetText().Trim();
            if (text.Length == 0) return "";
            OcrLanguagePolicy.Validate(text);
            if (page.GetMeanConfidence() < MinimumConfidence) throw new UnsupportedOcrLanguageException(text);
            return text;
        }, token);
    }
}
