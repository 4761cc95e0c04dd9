/*
 * Checks that the OCR language check accepts a long English sentence. Equally long Latin-script
 * sentences in other languages must throw UnsupportedOcrLanguageException.
 */
namespace TranslatorTool.Tests;

public sealed class OcrLanguagePolicyTests
{
    [Fact]
    public void LongPlainLatinTextIsAcceptedOnlyWhenEnglish()
    {
        // There is no assert here: the test passes this step only if Validate does not throw.
        OcrLanguagePolicy.Validate("Please remember to turn off the lights when you leave the office tonight.");

        foreach (string other in new[]
                 {
                     "Saya tidak tahu apakah kita bisa datang malam ini karena saya harus bekerja.",
                     "No se si podemos ir esta noche porque tengo que trabajar hasta muy tarde.",
                 })
            Assert.Throws<UnsupportedOcrLanguageException>(() => OcrLanguagePolicy.Validate(other));
    }
}
