namespace TranslatorTool;

/// <summary>Reads text from a screenshot on this machine.</summary>
internal interface ILocalOcr
{
    Task<string> Recognize(Bitmap image, string languages, CancellationToken token);
}
