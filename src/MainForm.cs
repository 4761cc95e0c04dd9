/*
 * Runs the translator's main window. Text that is typed, pasted, picked from saved phrases or read
 * from a screenshot goes into the input box, and RotatingTranslator writes its translation into
 * the output box. The result can then be sent to a chat window through ChatSender, either after a
 * countdown or by switching windows at once. The operation field works as a lock shared by every
 * long action: each one creates a CancellationTokenSource, stores it there, calls UpdateButtons,
 * and clears it again in finally, while Clear, Escape and closing cancel through it. A one-second
 * idle timer, fed by a message filter that records mouse and key activity, hides the window behind
 * an edge icon after the configured idle time.
 */
namespace TranslatorTool;

/// <summary>
/// Implements IMessageFilter so that PreFilterMessage sees messages for the whole application
/// message loop once the constructor registers it; Dispose unregisters it.
/// </summary>
internal sealed class MainForm : Form, IMessageFilter {
    /// <summary>
    /// Standard Win32 message numbers: WM_KEYUP, then the inclusive keyboard and mouse message
    /// ranges that PreFilterMessage counts as user activity.
    /// </summary>
    private const int WmKeyUp = 0x0101;
    private const int WmKeyFirst = 0x0100;
    private const int WmKeyLast = 0x0109;
    private const int WmMouseFirst = 0x0200;
    private const int WmMouseLast = 0x020E;

    /// <summary>
    /// Not readonly because OpenSettings replaces the whole object when the dialog returns OK.
    /// </summary>
    private Settings settings;
    private readonly HttpClient client;
    private readonly IChatDesktop desktop;
    private readonly Func<string> readClipboard;
    private readonly ILocalOcr ocr;
    /// <summary>
    /// A null bitmap from this delegate is reported the same way as a cancellation.
    /// </summary>
    private readonly Func<CancellationToken, Task<Bitmap?>> capture;
    private readonly TextBox input = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill };
    private readonly TextBox output = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Dock = DockStyle.Fill };
    private readonly Button translate = new IconButton(ActionIcon.Translate, true);
    private readonly Button cancel = new IconButton(ActionIcon.Clear, false);
    private readonly Button copy = new IconButton(ActionIcon.Copy, false);
    private readonly Button send = new IconButton(ActionIcon.Delay, false);
    private readonly Button execute = new IconButton(ActionIcon.Execute, true);
    private readonly Button configure = new IconButton(ActionIcon.Settings, false);
    private readonly Button fold = new IconButton(ActionIcon.Collapse, false);
    private readonly Button pasteTranslate = new IconButton(ActionIcon.PasteTranslate, false);
    private readonly Button phrases = new IconButton(ActionIcon.Phrases, false) { Name = "phrases" };
    private readonly Button screenshot = new IconButton(ActionIcon.Screenshot, false);
    private readonly Button swap = new IconButton(ActionIcon.Swap, false) { Name = "swap" };
    private readonly ToolTip hints = new() { InitialDelay = 350, AutoPopDelay = 10000 };
    private readonly TargetLanguagePicker target = new();
    private readonly Button language = new ModernButton { AutoSize = true };
    private readonly ContextMenuStrip languageMenu = LanguageMenus.Create();
    private readonly ContextMenuStrip phraseMenu = LanguageMenus.Create();
    private readonly Label targetLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 0) };
    /// <summary>
    /// Set when Enter starts an action and cleared on the Enter key-up, so auto-repeat while the
    /// key is held does not start a second translation or send.
    /// </summary>
    private bool enterHeld;
    /// <summary>
    /// True only after TranslateCurrent has filled the output; any edit to the input or target
    /// clears it, which disables copy, send and execute.
    /// </summary>
    private bool translationReady;
    /// <summary>
    /// Set by Clear so that the finally block of a running operation reports the clear instead of
    /// focusing the result.
    /// </summary>
    private bool clearRequested;
    /// <summary>
    /// True only when the constructor loaded settings itself; injected settings are never saved,
    /// and the notice timer and startup service checks are skipped for them.
    /// </summary>
    private readonly bool persistSettings;
    private readonly Label sourceLabel = new() { AutoSize = true };
    private readonly Label resultLabel = new() { AutoSize = true };
    private readonly Label notice = new() { AutoSize = true, ForeColor = Color.FromArgb(205, 55, 70), MaximumSize = new Size(650, 60), AutoEllipsis = true, Margin = new Padding(0, 8, 0, 0) };
    private readonly System.Windows.Forms.Timer noticeTimer = new() { Interval = 60000 };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(600, 0) };
    private readonly System.Windows.Forms.Timer idleTimer = new() { Interval = 1000 };
    private readonly EdgeIconForm edge;
    private CancellationTokenSource? operation;
    private bool settingsOpen;
    private bool closing;
    private bool exitRequested;
    /// <summary>
    /// Milliseconds from Environment.TickCount64, compared against it again in CheckIdle.
    /// </summary>
    private long lastActivity = Environment.TickCount64;

    /// <summary>
    /// T looks up an indexed UI string for the current language; L picks one of three literal
    /// strings the same way.
    /// </summary>
    private string T(int index) => UiText.Get(settings, index);
    private string L(string zh, string en, string th) => UiText.Choose(settings, zh, en, th);

    public MainForm(Settings? initialSettings = null, HttpClient? httpClient = null, IChatDesktop? chatDesktop = null,
        Func<string>? clipboardReader = null, ILocalOcr? localOcr = null, Func<CancellationToken, Task<Bitmap?>>? screenCapture = null) {
        settings = initialSettings ?? Settings.Load();
        persistSettings = initialSettings == null;
        ocr = localOcr ?? new LocalOcr();
        // The default delegate reads the settings field each time it runs, so it uses the object
        // that OpenSettings installs later.
        capture = screenCapture ?? (token => ScreenCapture.Capture(settings, token));
        screenshot.Name = "screenshot";
        readClipboard = clipboardReader ?? (() => Clipboard.GetText(TextDataFormat.UnicodeText));
        pasteTranslate.Name = "pasteTranslate";
        input.Name = "input"; output.Name = "output"; execute.Name = "execute"; copy.Name = "copy"; send.Name = "send";
        translate.Name = "translate"; cancel.Name = "clear"; target.Name = "target";
        // The HttpClient's own timeout is disabled, so a request ends through the operation's
        // cancellation token or an error.
        client = httpClient ?? new() { Timeout = Timeout.InfiniteTimeSpan };
        desktop = chatDesktop ?? new WindowsChatDesktop();
        Theme.Form(this); Size = new(780, 680); MinimumSize = new(600, 480); StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Background; KeyPreview = true;
        // Seven rows: top bar (0), source toolbar (2), input (3), result toolbar (4), output (5)
        // and status (6). No control is placed in row 1, and rows 3 and 5 split the leftover
        // height 50/50.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 7 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (int i = 0; i < 7; i++) { layout.RowStyles.Add(new(i is 3 or 5 ? SizeType.Percent : SizeType.AutoSize, i is 3 or 5 ? 50 : 0)); }
        Controls.Add(layout);
        // Column 0 stretches and holds the target picker toolbar; columns 1 to 3 size to the
        // language, settings and collapse buttons.
        var top = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 4, Margin = new(0, 0, 0, 12) };
        top.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++) { top.ColumnStyles.Add(new(SizeType.AutoSize)); }
        Theme.Button(language, false); language.Padding = new(8, 4, 8, 4); language.Anchor = AnchorStyles.Right; language.Margin = new(0, 0, 8, 0);
        top.Controls.Add(language, 1, 0); top.Controls.Add(configure, 2, 0); top.Controls.Add(fold, 3, 0);
        layout.Controls.Add(top, 0, 0);
        string[] languages = ["中文", "English", "ไทย"];
        string[] badges = ["中", "EN", "TH"];
        // The name is copied into a local so that each click handler captures its own language.
        // The item's Tag holds the same name, which Localize compares to decide which item is
        // checked.
        for (int i = 0; i < languages.Length; i++) { var name = languages[i]; var item = new ToolStripMenuItem(name, LanguageMenus.Badge(badges[i])) { Padding = new(8, 6, 18, 6), Tag = name }; item.Click += (_, _) => {
            settings.UiLanguage = name;
            Localize();
            PersistLanguages();
        }; languageMenu.Items.Add(item); }
        // A second click on the button closes the open menu instead of reopening it.
        language.Click += (_, _) => {
            if (languageMenu.Visible) {
                languageMenu.Close();
                return;
            }
            languageMenu.Show(language, new Point(0, language.Height));
        };
        var toolbar = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new(0, 0, 0, 12) };
        toolbar.ColumnStyles.Add(new(SizeType.AutoSize)); toolbar.ColumnStyles.Add(new(SizeType.Percent, 100));
        target.Anchor = AnchorStyles.Left; target.Margin = new(0); toolbar.Margin = new(0); toolbar.Controls.Add(targetLabel, 0, 0); toolbar.Controls.Add(target, 1, 0);
        top.Controls.Add(toolbar, 0, 0);
        Theme.IconButton(swap, false);
        // The target is set before its TextChanged handler is attached further down, so this first
        // assignment neither invalidates anything nor rewrites settings.Target.
        target.Text = settings.Target;
        layout.Controls.Add(CreateToolbar(sourceLabel, [phrases, screenshot, pasteTranslate, translate, cancel]), 0, 2);
        var inputPanel = new SurfacePanel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new(0, 8, 0, 18) }; inputPanel.Controls.Add(input); layout.Controls.Add(inputPanel, 0, 3);
        // Only execute and translate get the primary style.
        foreach (var button in new[] { phrases, screenshot, pasteTranslate, translate, cancel, configure, fold, copy, send, execute }) { Theme.IconButton(button, button == execute || button == translate); }
        input.BorderStyle = output.BorderStyle = BorderStyle.None; input.Font = output.Font = new("Segoe UI", 12); input.ForeColor = output.ForeColor = Theme.Ink; input.Margin = output.Margin = new(0, 6, 0, 10); output.BackColor = Color.FromArgb(239, 242, 253); status.ForeColor = Theme.Muted;
        var resultToolbar = CreateToolbar(resultLabel, [copy, send, execute]);
        // Every existing control moves one column to the right so that the swap button can take
        // the new first column, ahead of the result label.
        resultToolbar.ColumnCount++; foreach (var control in resultToolbar.Controls.Cast<Control>().ToArray()) { resultToolbar.SetColumn(control, resultToolbar.GetColumn(control) + 1); }
        resultToolbar.ColumnStyles.Insert(0, new(SizeType.AutoSize)); resultToolbar.Controls.Add(swap, 0, 0);
        layout.Controls.Add(resultToolbar, 0, 4);
        var outputPanel = new SurfacePanel { Dock = DockStyle.Fill, BackColor = output.BackColor, Margin = new(0, 8, 0, 16) }; outputPanel.Controls.Add(output); layout.Controls.Add(outputPanel, 0, 5);
        var statusLine = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new(0) };
        statusLine.Controls.Add(status); statusLine.Controls.Add(notice); layout.Controls.Add(statusLine, 0, 6);
        // The status label wraps at the layout's inner width, with a floor of 100 px; a maximum
        // height of 0 leaves its height unlimited.
        layout.SizeChanged += (_, _) => status.MaximumSize = new(Math.Max(100, layout.ClientSize.Width - layout.Padding.Horizontal), 0);
        // The edge icon receives callbacks to restore the window or exit. Localize and
        // UpdateButtons then set the initial texts and enabled states.
        edge = new(RestoreFromEdge, ExitApplication); Localize(); UpdateButtons();
        configure.Click += (_, _) => OpenSettings();
        translate.Click += async (_, _) => await Translate();
        cancel.Click += (_, _) => Clear();
        fold.Click += (_, _) => CollapseToEdge();
        phraseMenu.ShowImageMargin = false; phraseMenu.ShowItemToolTips = true;
        // Showing the phrase menu sets settingsOpen; clearing it here lets idle collapse resume
        // once the menu closes.
        phraseMenu.Closed += (_, _) => { settingsOpen = false; Touch(); };
        phrases.Click += (_, _) => {
            if (operation != null) { return; }
            if (phraseMenu.Visible) {
                phraseMenu.Close();
                return;
            }
            // The menu is rebuilt from settings.Phrases on every open, so phrases edited in
            // Settings appear without restarting.
            phraseMenu.Items.Clear();
            foreach (var item in settings.Phrases) {
                string text = item;
                string display = text.Replace("\r", " ").Replace("\n", " ");
                // Line breaks become spaces, and labels longer than 32 characters are cut. For
                // example, a 40-character phrase shows its first 32 characters plus an ellipsis,
                // while the tooltip keeps the full text.
                var menuItem = new ToolStripMenuItem(display.Length > 32 ? display[..32] + "…" : display) { ToolTipText = text };
                menuItem.Padding = new(12, 7, 12, 7);
                menuItem.Click += async (_, _) => {
                    // Checked again at click time because an operation or version block may have
                    // started while the menu was open.
                    if (operation != null || OfficialService.VersionBlocked) { return; }
                    input.Text = text;
                    await Translate();
                };
                phraseMenu.Items.Add(menuItem);
            }
            if (phraseMenu.Items.Count == 0) { phraseMenu.Items.Add(new ToolStripMenuItem(L("请在设置中添加常用语", "Add phrases in Settings", "เพิ่มข้อความในการตั้งค่า")) { Enabled = false }); }
            settingsOpen = true; phraseMenu.Show(phrases, new Point(0, phrases.Height));
        };
        pasteTranslate.Click += async (_, _) => await PasteAndTranslate();
        screenshot.Click += async (_, _) => await ScreenshotAndTranslate();
        // Outside an operation, each edit updates settings.Target at once, drops the ready
        // translation and refreshes the result heading; saving to disk waits until the box loses
        // focus.
        target.TextChanged += (_, _) => { if (operation == null) { settings.Target = target.Text.Trim(); InvalidateTranslation(); resultLabel.Text = T(8) + " → " + settings.Target; } };
        swap.Click += (_, _) => SwapTranslation();
        target.Leave += (_, _) => PersistLanguages();
        // The screenshot flow writes recognized text into the input while it holds operation, so
        // that write skips invalidation here.
        input.TextChanged += (_, _) => { if (operation == null) { InvalidateTranslation(); } };
        copy.Click += (_, _) => { try { Clipboard.SetText(output.Text); status.Text = T(15); } catch (Exception ex) { Error(ex); } };
        send.Click += async (_, _) => await Send(false);
        execute.Click += async (_, _) => await Send(true);
        output.TextChanged += (_, _) => UpdateButtons();
        // KeyPreview lets the form see Escape before the focused control; Escape cancels whatever
        // operation is running.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { operation?.Cancel(); e.Handled = true; } };
        Activated += (_, _) => Touch();
        // The Enter key-up may reach another window, so deactivation resets enterHeld to keep
        // Enter from staying blocked.
        Deactivate += (_, _) => { enterHeld = false; Touch(); };
        idleTimer.Tick += (_, _) => CheckIdle(); idleTimer.Start();
        Application.AddMessageFilter(this);
        FormClosing += (_, e) => {
            // Only a user close is redirected to a minimized taskbar window; ExitApplication sets
            // exitRequested, and other close reasons go through to a real close.
            if (settings.CloseToTaskbar && !exitRequested && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                edge.Hide();
                ShowInTaskbar = true;
                WindowState = FormWindowState.Minimized;
                Touch();
                return;
            }
            // After this flag is set, every handler skips status updates and focus changes on a
            // form that is closing.
            closing = true;
            operation?.Cancel();
            idleTimer.Stop();
        };
        OfficialService.NoticesChanged += UpdateNotice;
        noticeTimer.Tick += async (_, _) => await OfficialService.RefreshNotices();
        if (persistSettings) { noticeTimer.Start(); }
        Disposed += (_, _) => { noticeTimer.Stop(); noticeTimer.Dispose(); OfficialService.NoticesChanged -= UpdateNotice; };
        // Service notices, the version block and update checks run only when settings were loaded
        // from disk.
        Shown += async (_, _) => {
            input.Focus();
            if (initialSettings == null) {
                await OfficialService.Initialize();
                OfficialService.ShowNewNotices(this, settings);
                if (OfficialService.VersionBlocked) {
                    await SoftwareUpdates.Check(this, true, true);
                }
                if (operation == null && settings.UseOfficialApi) {
                    status.Text = OfficialService.State;
                }
                if (settings.CheckForUpdates && !OfficialService.VersionBlocked) {
                    await SoftwareUpdates.Check(this, false, false);
                }
            }
        };
    }

    /// <summary>
    /// Puts the label in a stretching column 0 and each button in its own auto-sized column after
    /// it. For example, three buttons give four columns, with the buttons in columns 1 to 3.
    /// </summary>
    internal static TableLayoutPanel CreateToolbar(Label label, Button[] buttons) {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = buttons.Length + 1, Margin = new(0) };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        label.AutoSize = false; label.AutoEllipsis = true; label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; label.Height = 42; label.Margin = new(0);
        panel.Controls.Add(label, 0, 0);
        for (int i = 0; i < buttons.Length; i++) {
            panel.ColumnStyles.Add(new(SizeType.AutoSize));
            panel.Controls.Add(buttons[i], i + 1, 0);
        }
        return panel;
    }

    private void UpdateNotice() {
        // Notices may change after disposal or off the UI thread. The method stops once the form
        // is closing and otherwise re-posts itself to the UI thread through BeginInvoke.
        if (IsDisposed || closing) { return; }
        if (InvokeRequired) { BeginInvoke(UpdateNotice); return; }
        notice.Text = OfficialService.Notice(settings); notice.Visible = notice.Text.Length > 0; hints.SetToolTip(notice, notice.Text); UpdateButtons();
    }

    private void Localize() {
        // An unknown UI language name is shown as 中文 on the button.
        language.Text = (UiText.Texts.ContainsKey(settings.UiLanguage) ? settings.UiLanguage : "中文") + "  ⌄"; language.AccessibleName = T(1);
        // The previous badge image is disposed before it is replaced, so each call leaves one live
        // image.
        language.Image?.Dispose(); language.Image = LanguageMenus.Badge(settings.UiLanguage == "English" ? "EN" : settings.UiLanguage == "ไทย" ? "TH" : "中");
        language.TextImageRelation = TextImageRelation.ImageBeforeText;
        foreach (ToolStripMenuItem item in languageMenu.Items) { item.Checked = item.Tag?.ToString() == settings.UiLanguage; }
        Text = T(0);
        sourceLabel.Text = T(7);
        resultLabel.Text = T(8) + " → " + settings.Target; targetLabel.Text = L("翻译为", "Translate to", "แปลเป็น");
        // Buttons are icon-only; the label goes to the accessible name and the tooltip instead of
        // the visible text.
        void Hint(Button button, string text) { button.Text = ""; button.AccessibleName = text; hints.SetToolTip(button, text); }
        Hint(phrases, L("常用语", "Saved phrases", "ข้อความที่ใช้บ่อย"));
        Hint(translate, T(9)); Hint(cancel, L("清除", "Clear", "ล้าง")); Hint(copy, T(11)); Hint(configure, L("设置", "Settings", "การตั้งค่า")); Hint(fold, L("折叠", "Collapse", "ยุบ")); Hint(pasteTranslate, L("粘贴并翻译", "Paste and translate", "วางและแปล")); Hint(screenshot, L("截图并翻译（本地 OCR）", "Screenshot and translate (local OCR)", "จับภาพและแปล (OCR ในเครื่อง)")); Hint(swap, L("切换翻译语种", "Switch translation languages", "สลับภาษาแปล"));
        // The delay is clamped to 1..120 s, the same clamp Send uses, so the tooltip matches the
        // countdown. For example, 0 shows 1 s and 300 shows 120 s.
        Hint(send, L($"{Math.Clamp(settings.SendDelaySeconds, 1, 120)} 秒后发送", $"Send in {Math.Clamp(settings.SendDelaySeconds, 1, 120)}s", $"ส่งใน {Math.Clamp(settings.SendDelaySeconds, 1, 120)} วินาที"));
        Hint(execute, L("执行（切换并发送）", "Execute (switch & send)", "ดำเนินการ (สลับและส่ง)"));
        status.Text = T(13); notice.Text = OfficialService.Notice(settings); notice.Visible = notice.Text.Length > 0;
    }

    private void OpenSettings() {
        // While the dialog is open, settingsOpen blocks idle collapse; finally clears it and
        // resets the idle clock even if the dialog throws.
        settingsOpen = true;
        try {
            PersistLanguages();
            using var dialog = new SettingsForm(settings, null);
            // Only OK replaces the settings object; any other result keeps the current one
            // unchanged.
            if (dialog.ShowDialog(this) == DialogResult.OK) { settings = dialog.SavedSettings; Localize(); status.Text = T(16); }
        } finally {
            settingsOpen = false;
            Touch();
        }
    }

    private void UpdateButtons() {
        // These controls are usable only while no operation runs.
        target.Enabled = language.Enabled = fold.Enabled = configure.Enabled = translate.Enabled = pasteTranslate.Enabled = screenshot.Enabled = operation == null;
        // A version block also disables every way of starting a translation.
        if (OfficialService.VersionBlocked) { screenshot.Enabled = pasteTranslate.Enabled = translate.Enabled = false; }
        phrases.Enabled = operation == null && !OfficialService.VersionBlocked;
        input.ReadOnly = operation != null || OfficialService.VersionBlocked;
        // Copy, send and execute all need a ready, non-empty result and no running operation.
        copy.Enabled = translationReady && output.Text.Length > 0 && operation == null; execute.Enabled = send.Enabled = copy.Enabled;
        // Clear stays enabled at all times because it is the button that cancels a running
        // operation.
        cancel.Enabled = true;
        // Swap needs two remembered languages that differ from each other, and no running
        // operation.
        swap.Enabled = operation == null && !string.IsNullOrWhiteSpace(settings.LastSourceLanguage) && !string.IsNullOrWhiteSpace(settings.LastTargetLanguage) && settings.LastSourceLanguage != settings.LastTargetLanguage;
        hints.SetToolTip(swap, swap.Enabled ? L("切换翻译语种：", "Switch languages: ", "สลับภาษา: ") + settings.LastSourceLanguage + " ↔ " + settings.LastTargetLanguage : L("翻译后记住两种语言，再切换方向", "Translate once to remember a language pair", "แปลครั้งแรกเพื่อจำคู่ภาษา"));
    }

    /// <summary>
    /// HTTP failures are described by ServiceErrors; any other exception shows its message after
    /// the error prefix.
    /// </summary>
    private void Error(Exception ex) => status.Text = T(22) + (ex is HttpRequestException http ? ServiceErrors.Describe(settings, http, settings.UseOfficialApi) : ex.Message);
    private async Task PasteAndTranslate() {
        if (operation != null) { return; }
        try {
            // A failure reading the clipboard reaches the catch below and is shown through Error.
            string text = readClipboard();
            if (string.IsNullOrWhiteSpace(text)) { status.Text = L("剪贴板中没有可翻译的文字。", "No text to translate in the clipboard.", "ไม่มีข้อความในคลิปบอร์ดให้แปล"); return; }
            input.Text = text; input.Focus(); await Translate();
        } catch (Exception ex) { if (!closing) { Error(ex); } }
    }

    private async Task Translate() {
        if (operation != null) { return; }
        // Input, an enabled profile with a model, and a target are checked before operation is
        // taken, so a rejected request never disables the buttons.
        if (string.IsNullOrWhiteSpace(input.Text) || !settings.GetProfiles().Any(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Model))) { status.Text = T(17); return; }
        if (string.IsNullOrWhiteSpace(settings.Target)) { status.Text = T(24); return; }
        // Taking operation and calling UpdateButtons disables the inputs; finally releases it
        // whether the translation succeeds, is cancelled or fails.
        using var cancellation = new CancellationTokenSource(); operation = cancellation; clearRequested = false; translationReady = false; UpdateButtons();
        try { await TranslateCurrent(cancellation.Token); }
        catch (OperationCanceledException) { if (!closing) { status.Text = T(21); } }
        catch (Exception ex) { if (!closing) { Error(ex); } }
        finally {
            operation = null;
            if (!closing) {
                Touch();
                UpdateButtons();
                // After a clear, focus returns to the input. After success, execute gets focus, so
                // a second Enter sends.
                if (clearRequested) { status.Text = L("已清除", "Cleared", "ล้างแล้ว"); input.Focus(); }
                else if (translationReady) { execute.Focus(); }
            }
        }
    }

    private async Task TranslateCurrent(CancellationToken token) {
        // The checks are repeated here because ScreenshotAndTranslate calls this method directly.
        // Failures are thrown as InvalidOperationException and reported through Error.
        if (!settings.GetProfiles().Any(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Model))) { throw new InvalidOperationException(T(17)); }
        if (string.IsNullOrWhiteSpace(settings.Target)) { throw new InvalidOperationException(T(24)); }
        output.Clear(); translationReady = false; status.Text = T(14);
        PersistLanguages();
        // The translator reports the API number and model it is trying through the callback, and
        // the status line shows each attempt.
        var result = await new RotatingTranslator(client).Translate(settings, input.Text, settings.Target, (number, model) => { if (!closing) { status.Text = T(14) + $"  API {number} · {model}"; } }, token);
        // A result that arrives after cancellation is discarded instead of written to the output.
        token.ThrowIfCancellationRequested();
        if (!closing) {
            string? detected = TranslationLanguages.Detect(input.Text);
            string target = TranslationLanguages.Normalize(settings.Target);
            // The pair is remembered only when the detected language differs from the normalized
            // target, and this pair is what enables the swap button.
            if (detected != null && detected != target) { settings.LastSourceLanguage = detected; settings.LastTargetLanguage = target; PersistLanguages(); }
            output.Text = result.Text; translationReady = true;
            status.Text = T(23) + $"  · API {result.ApiNumber} · {result.Model}";
        }
    }

    private void SwapTranslation() {
        if (!swap.Enabled) { return; }
        // Flips the direction: if the current target equals the last target, the last source
        // becomes the target, otherwise the last target does. For example, with pair A→B and
        // target B, the new target is A; pressing again gives B. Setting target.Text runs the
        // TextChanged handler, which updates settings.Target.
        target.Text = TranslationLanguages.Normalize(settings.Target) == settings.LastTargetLanguage ? settings.LastSourceLanguage : settings.LastTargetLanguage;
        PersistLanguages();
        status.Text = L("已切换翻译语种，可继续输入或翻译", "Translation direction changed. Ready for input or translation.", "เปลี่ยนภาษาแล้ว พร้อมรับข้อความหรือแปล");
        UpdateButtons(); input.Focus(); Touch();
    }

    private async Task ScreenshotAndTranslate() {
        if (operation != null) { return; }
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        clearRequested = false;
        UpdateButtons();
        bool recognized = false;
        try {
            // The window hides so that it is not in the capture; the inner finally shows it again
            // even when the capture throws.
            Hide();
            Bitmap? bitmap;
            try { bitmap = await capture(cancellation.Token); }
            finally { if (!closing) { Show(); WindowState = FormWindowState.Normal; Activate(); } }
            // A using block accepts a null bitmap, so the null check below can return from inside
            // it.
            using (bitmap) {
                cancellation.Token.ThrowIfCancellationRequested();
                if (bitmap == null) { status.Text = T(21); return; }
                status.Text = L("正在本地识别文字…", "Recognizing text locally…", "กำลังอ่านข้อความในเครื่อง…");
                string text = await ocr.Recognize(bitmap, settings.OcrLanguages, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(text)) { status.Text = L("未识别到文字，请重新框选清晰文字区域。", "No text detected. Select a clear text area.", "ไม่พบข้อความ กรุณาเลือกบริเวณข้อความที่ชัดเจน"); return; }
                // Validate throws UnsupportedOcrLanguageException for text outside the allowed
                // languages, which leads to the first catch below.
                OcrLanguagePolicy.Validate(text); recognized = true;
                // This write happens while operation is held, so the input's TextChanged handler
                // does not invalidate anything.
                input.Text = text; translationReady = false; output.Clear();
                await TranslateCurrent(cancellation.Token);
            }
        } catch (UnsupportedOcrLanguageException) { if (!closing) { status.Text = L("截图仅支持中文和英文；其他语言或无法确认的文字已停止识别及翻译。", "Screenshots support Chinese and English only. Other or uncertain languages are not translated.", "ภาพรองรับเฉพาะจีนและอังกฤษ ภาษาอื่นหรือไม่แน่ชัดจะไม่แปล"); } }
        catch (OperationCanceledException) { if (!closing) { status.Text = T(21); } }
        catch (Exception ex) { if (!closing) { Error(ex); } }
        finally {
            operation = null;
            if (!closing) {
                Touch();
                UpdateButtons();
                if (clearRequested) { status.Text = L("已清除", "Cleared", "ล้างแล้ว"); input.Focus(); }
                else if (recognized && translationReady) { execute.Focus(); }
                else { input.Focus(); }
            }
        }
    }

    private async Task Send(bool switchWindow) {
        // Sending needs a ready translation and no running operation.
        if (operation != null || !translationReady) { return; }
        using var cancellation = new CancellationTokenSource(); operation = cancellation; clearRequested = false; UpdateButtons();
        // The output text is captured before the countdown.
        string text = output.Text;
        bool returnedToInput = false;
        try {
            if (!switchWindow) {
                // For example, a delay of 3 shows 3, 2 and 1 one second apart. A cancel during any
                // delay throws OperationCanceledException.
                for (int remaining = Math.Clamp(settings.SendDelaySeconds, 1, 120); remaining > 0; remaining--) {
                    status.Text = string.Format(T(18), remaining);
                    await Task.Delay(1000, cancellation.Token);
                }
            }
            // With switchWindow true, the countdown is skipped and the text is sent at once.
            await new ChatSender(desktop).Send(text, switchWindow, cancellation.Token);
            if (!closing) {
                status.Text = T(20);
                if (settings.ClearAfterSend) {
                    // A 200 ms pause comes before the window is shown and restored.
                    await desktop.Wait(200, cancellation.Token);
                    if (!closing) {
                        Show(); WindowState = FormWindowState.Normal;
                        // If the window cannot be restored, this exception has a different message
                        // from the focus-change case, so it reaches the general handler and the
                        // text stays in place.
                        if (!desktop.Restore(Handle)) { throw new InvalidOperationException(L("已执行发送，但无法切回翻译窗口；内容已保留。", "Send keys completed, but returning to the translator failed. Text was kept.", "ส่งแล้ว แต่กลับหน้าต่างแปลไม่ได้ เก็บข้อความไว้")); }
                        translationReady = false; input.Clear(); output.Clear(); returnedToInput = true;
                        status.Text = L("已执行发送并清除，可继续输入", "Send keys completed and text cleared. Ready for input.", "ส่งและล้างแล้ว พร้อมรับข้อความใหม่");
                    }
                }
            }
        } catch (OperationCanceledException) { if (!closing) { status.Text = T(21); } }
        catch (InvalidOperationException ex) when (ex.Message == "SEND_FOCUS_CHANGED") { if (!closing) { status.Text = T(19); } }
        catch (Exception ex) { if (!closing) { Error(ex); } }
        finally {
            operation = null;
            if (!closing) {
                Touch();
                UpdateButtons();
                if (clearRequested) { status.Text = L("已清除", "Cleared", "ล้างแล้ว"); input.Focus(); }
                else if (returnedToInput) { ActiveControl = input; input.Focus(); }
            }
        }
    }

    private void Touch() => lastActivity = Environment.TickCount64;

    private void PersistLanguages() {
        // Saves the whole settings object, not only the languages. Saving is skipped for injected
        // settings, and a failure shows as a status error instead of throwing.
        if (!persistSettings) { return; }
        try { settings.Save(); } catch (Exception ex) { Error(ex); }
    }

    private void InvalidateTranslation() { translationReady = false; UpdateButtons(); }

    private void Clear() {
        // Cancels any running operation and flags the clear for its finally block. Focus is set
        // here only when idle, because a running operation's finally sets focus itself.
        clearRequested = true; operation?.Cancel(); translationReady = false; input.Clear(); output.Clear();
        status.Text = L("已清除", "Cleared", "ล้างแล้ว");
        UpdateButtons();
        if (operation == null) { input.Focus(); }
    }
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        // Only a plain Enter matches, so Shift+Enter falls through and inserts a new line in the
        // multiline input.
        if (keyData == Keys.Enter) {
            if (enterHeld) { return true; }
            // Enter in the input starts a translation, and on the execute button it sends with
            // window switching. Both set enterHeld and consume the key so that repeats are
            // ignored.
            if (input.Focused) { enterHeld = true; if (operation == null && !OfficialService.VersionBlocked) { Translate(); } return true; }
            if (execute.Focused) { enterHeld = true; if (execute.Enabled) { Send(true); } return true; }
        }
        return base.ProcessCmdKey(ref message, keyData);
    }
    public bool PreFilterMessage(ref Message message) {
        // WParam 13 is the Enter virtual key; its key-up releases enterHeld.
        if (message.Msg == WmKeyUp && message.WParam.ToInt32() == 13) { enterHeld = false; }
        // Mouse and key messages count as activity only while the form is visible and only when
        // they target this form or a control inside it.
        if (Visible && (message.Msg is >= WmMouseFirst and <= WmMouseLast || message.Msg is >= WmKeyFirst and <= WmKeyLast) && Control.FromHandle(message.HWnd) is Control moused && (moused == this || moused.FindForm() == this)) { Touch(); }
        // Returning false means no message is ever consumed.
        return false;
    }

    private void CheckIdle() {
        // Idle collapse waits while the window is hidden or minimized, auto-collapse is off, an
        // operation runs, settings or phrases are open, or the form is closing.
        if (!Visible || WindowState == FormWindowState.Minimized || !settings.AutoCollapse || operation != null || settingsOpen || closing) { return; }
        // The idle time is clamped to 5..3600 s and converted to ms. For example, 2 becomes 5000
        // ms and 10000 becomes 3600000 ms.
        if (Environment.TickCount64 - lastActivity >= Math.Clamp(settings.CollapseIdleSeconds, 5, 3600) * 1000L) { CollapseToEdge(); }
    }

    /// <summary>
    /// Setting exitRequested first makes FormClosing perform a real close even when
    /// close-to-taskbar is on.
    /// </summary>
    internal void ExitApplication() { exitRequested = true; Close(); }

    internal void CollapseToEdge() {
        // Collapse is refused while an operation runs or a dialog or menu is open, because hiding
        // the window would hide its progress.
        if (operation != null || settingsOpen || closing) { return; }
        // The edge icon is placed on the working area of the screen that holds the form.
        edge.Place(Screen.FromControl(this).WorkingArea);
        Hide();
        edge.Show();
    }

    internal void RestoreFromEdge() {
        edge.Hide();
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        // Focus returns to execute when a result is ready, otherwise to the input.
        if (translationReady) { execute.Focus(); }
        else { input.Focus(); }
        Touch();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Removes the application-wide message filter, then disposes the timer, edge form,
            // HttpClient (whether created here or supplied), tooltips, menus and badge images.
            Application.RemoveMessageFilter(this);
            idleTimer.Dispose();
            edge.Dispose();
            client.Dispose();
            hints.Dispose();
            language.Image?.Dispose();
            LanguageMenus.DisposeImages(languageMenu);
            languageMenu.Dispose();
            phraseMenu.Dispose();
        }
        base.Dispose(disposing);
    }
}
