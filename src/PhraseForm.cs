/*
 * Shows a dialog for maintaining a list of saved phrases, working on a copy of the settings' list.
 * A list box shows one row per phrase and a text box holds the phrase being edited. Buttons add,
 * edit or delete entries in the copy and then rebuild the list. A final button closes with OK.
 * When `selecting` is true, that button also records the highlighted phrase in `SelectedPhrase`
 * before closing.
 */
namespace TranslatorTool;

internal sealed class PhraseForm : Form
{
    /// <summary>
    /// Edited copy of the saved phrases. List box row i always shows `Phrases[i]`, because
    /// `Refresh` rebuilds the rows from this list.
    /// </summary>
    public List<string> Phrases { get; }
    public string? SelectedPhrase { get; private set; }
    public PhraseForm(Settings settings, bool selecting)
    {
        // `ToList` makes a new list, so edits here change this copy and leave `settings.Phrases`
        // as it was.
        Phrases = settings.Phrases.ToList();
        Text = UiText.Choose(settings, "常用语", "Saved phrases", "ข้อความที่ใช้บ่อย");
        Theme.Form(this);
        ClientSize = new Size(560, 430);
        MinimumSize = new Size(420, 340);
        StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The fixed 90-pixel row holds the multiline editor, and the last row sizes itself to the
        // buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        layout.RowStyles.Add(new RowStyle());
        Controls.Add(layout);
        ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 11) };
        layout.Controls.Add(list, 0, 0);
        TextBox text = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 4000, Margin = new Padding(0, 12, 0, 12) };
        layout.Controls.Add(text, 0, 1);
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(actions, 0, 2);
        // Rebuilds every row, flattening line breaks so each phrase fits on one row, for example
        // "a\r\nb" shows as "a b". An out-of-range index, such as the default -1, leaves nothing
        // selected.
        void Refresh(int index = -1)
        {
            list.Items.Clear(); list.Items.AddRange(Phrases.Select(p => p.Replace("\r", "").Replace("\n", " ")).ToArray());
            if (index >= 0 && index < Phrases.Count) list.SelectedIndex = index;
        }
        void Add(string label, Action action, bool primary = false)
        {
            // Buttons appear left to right in the order `Add` is called.
            ModernButton b = new() { Text = label, AutoSize = true }; Theme.Button(b, primary); b.Click += (_,_) => action(); actions.Controls.Add(b);
        }
        void Confirm()
        {
            // In selecting mode with no row highlighted, nothing happens and the dialog stays
            // open.
            if (selecting) { if (list.SelectedIndex < 0) return; SelectedPhrase = Phrases[list.SelectedIndex]; }
            DialogResult = DialogResult.OK;
        }
        // Loads the full phrase, with its original line breaks, into the editor.
        list.SelectedIndexChanged += (_,_) => { if (list.SelectedIndex >= 0) text.Text = Phrases[list.SelectedIndex]; };
        Add(UiText.Choose(settings, "新增", "Add", "เพิ่ม"), () =>
        {
            string value = text.Text.Trim(); if (value.Length == 0) return;
            // A phrase that already exists is selected instead of being added again.
            if (Phrases.Contains(value)) { Refresh(Phrases.IndexOf(value)); return; }
            if (Phrases.Count >= 100) { MessageBox.Show(this, UiText.Choose(settings, "最多保存 100 条常用语", "Up to 100 phrases", "บันทึกได้สูงสุด 100 ข้อความ")); return; }
            Phrases.Add(value); Refresh(Phrases.Count - 1);
        });
        Add(UiText.Choose(settings, "修改", "Edit", "แก้ไข"), () => { int i = list.SelectedIndex; if (i >= 0 && text.Text.Trim().Length > 0) { Phrases[i] = text.Text.Trim(); Refresh(i); } });
        // Keeps the selection at the same position, or on the new last row. For example, deleting
        // index 4 of 5 gives Min(4, 3) = 3, and deleting the only phrase gives -1, which selects
        // nothing.
        Add(UiText.Choose(settings, "删除", "Delete", "ลบ"), () => { int i = list.SelectedIndex; if (i >= 0) { Phrases.RemoveAt(i); Refresh(Math.Min(i, Phrases.Count - 1)); text.Clear(); } });
        Add(selecting ? UiText.Choose(settings, "翻译", "Translate", "แปล") : UiText.Choose(settings, "保存", "Save", "บันทึก"), Confirm, true);
        // Double-click confirms only in selecting mode and does nothing otherwise.
        list.DoubleClick += (_,_) => { if (selecting) Confirm(); };
        Refresh();
    }
}
