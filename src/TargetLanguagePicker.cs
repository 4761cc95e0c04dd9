namespace TranslatorTool;

/// <summary>Target language box: pick a listed language or type any other.</summary>
internal sealed class TargetLanguagePicker : ComboBox
{
    public TargetLanguagePicker()
    {
        DropDownStyle = ComboBoxStyle.DropDown;
        Width = 180;
        Font = new("Segoe UI", 11);
        // Mono keeps a never-set height at its 21 px default while laying out the edit box for the
        // font, which hides the lower border and text; setting it snaps to the font's height.
        Height = PreferredHeight;
        Items.AddRange(["中文", "English", "ไทย", "日本語", "한국어", "Tiếng Việt", "Bahasa Indonesia", "Français", "Deutsch", "Español", "Русский"]);
    }
}
