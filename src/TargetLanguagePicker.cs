namespace TranslatorTool;

/// <summary>Target language box: pick a listed language or type any other.</summary>
internal sealed class TargetLanguagePicker : ComboBox
{
    public TargetLanguagePicker()
    {
        DropDownStyle = ComboBoxStyle.DropDown;
        Width = 180;
        Font = new("Segoe UI", 11);
        Items.AddRange(["中文", "English", "ไทย", "日本語", "한국어", "Tiếng Việt", "Bahasa Indonesia", "Français", "Deutsch", "Español", "Русский"]);
    }
}
