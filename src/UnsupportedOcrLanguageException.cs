namespace TranslatorTool;

/// <summary>OCR text that is not Chinese or English, or that the engine could not read with confidence.</summary>
internal sealed class UnsupportedOcrLanguageException(string text) : Exception("Screenshot text is not Chinese or English: " + text);
