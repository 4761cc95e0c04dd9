/*
 * Builds the modal settings dialog. It edits a deep copy of the caller's settings, which is
 * exposed as SavedSettings. The constructor builds four tabs (services, preferences, help, about)
 * with small local helpers that add rows to two-column grids. The custom API card is tested by
 * Verify whenever its checkbox is checked, and any edit to its fields unchecks it. Save writes
 * every control back into the copy, saves it and only then closes with OK. SettingsLayoutCheck
 * opens the dialog in each UI language and walks its controls, throwing on the first clipped or
 * overlapping one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TranslatorTool;

/// <summary>Settings dialog: translation services, preferences, help and about.</summary>
internal sealed class SettingsForm : Form
{
    // Shared like OfficialService's client; timeouts come from the API timeout setting instead.
    static readonly HttpClient shared = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Either the injected client or the shared static one; the form does not dispose it.
    /// </summary>
    readonly HttpClient client;
    readonly CheckBox officialApi = Check("officialApi"), customApi = Check("customApi");
    readonly TextBox apiEndpoint = new() { Name = "apiEndpoint" }, apiModel = new() { Name = "apiModel" }, apiKey = new() { Name = "apiKey", UseSystemPasswordChar = true };
    /// <summary>
    /// Turning AutoSize off and setting a fixed height keeps room for a status message of several
    /// lines without reflowing the card as the text changes.
    /// </summary>
    readonly Label apiStatus = new() { Name = "apiStatus", AutoSize = false, Dock = DockStyle.Fill, Height = 66, ForeColor = Theme.Muted, Margin = new(0, 4, 0, 0) };

    /// <summary>A copy of the caller's settings, so Cancel leaves theirs untouched.</summary>
    public Settings SavedSettings { get; }

    string L(string zh, string en, string th) => UiText.Choose(SavedSettings, zh, en, th);

    public SettingsForm(Settings settings, HttpClient? httpClient)
    {
        // The JSON round trip gives an independent copy, including the profile and phrase lists.
        // Only properties the serializer writes are carried over.
        SavedSettings = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings))!;
        // The shared client is used when the caller passes null, as the layout check does.
        client = httpClient ?? shared;
        Settings s = SavedSettings;
        Text = L("设置", "Settings", "การตั้งค่า");
        Theme.Form(this);
        ClientSize = new(640, 620);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        TabControl tabs = new() { Name = "settingsTabs", Dock = DockStyle.Fill };
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 1, RowCount = 2 };
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(tabs, 0, 0);
        Controls.Add(root);
        T Page<T>(string title, T content) where T : Control
        {
            TabPage page = new(title) { BackColor = Theme.Background, Padding = new(12) };
            // Grids take their natural height, so no row stretches to fill the page.
            content.Dock = content is TableLayoutPanel ? DockStyle.Top : DockStyle.Fill;
            // Tabs appear in the order Page is called: services, preferences, help, about.
            page.Controls.Add(content); tabs.TabPages.Add(page);
            return content;
        }

        // Services: the official service and one custom API card, each with its own checkbox.
        TableLayoutPanel services = Page(L("翻译服务", "Services", "บริการแปล"), Grid());
        TableLayoutPanel official = Card(services);
        officialApi.Text = L("使用官方翻译服务", "Use the official service", "ใช้บริการแปลทางการ"); officialApi.Checked = s.UseOfficialApi;
        ComboBox officialModel = new() { Name = "officialModel", DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        // With no models listed, the combo is disabled and has no selection, so Save keeps the
        // stored OfficialModel.
        officialModel.Items.AddRange(OfficialService.Models.ToArray());
        // An unlisted or empty choice shows the service's default model, which SelectedProfile also falls back to.
        officialModel.SelectedItem = OfficialService.Models.Contains(s.OfficialModel) ? s.OfficialModel : OfficialService.Profile.Model;
        // Setting SelectedItem to a value not in Items leaves the index at -1; in that case the
        // first model is shown.
        if (officialModel.SelectedIndex < 0 && officialModel.Items.Count > 0) officialModel.SelectedIndex = 0;
        officialModel.Enabled = officialModel.Items.Count > 0;
        Row(official, officialApi);
        Row(official, Caption(L("模型", "Model", "โมเดล")), officialModel);
        // The state is read once, while the dialog is built.
        Row(official, new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new(0, 4, 0, 0), Text = OfficialService.State });
        TableLayoutPanel custom = Card(services);
        customApi.Text = L("使用自定义 API（勾选时测试一次）", "Use my own API (tested when checked)", "ใช้ API ของฉัน (ทดสอบเมื่อเลือก)");
        // Settings without profiles translate through the legacy top-level fields, so the card starts from them.
        ApiProfile card = s.ApiProfiles.FirstOrDefault() ?? new() { Endpoint = s.Endpoint, Model = s.Model, EncryptedKey = s.EncryptedKey };
        apiEndpoint.Text = card.Endpoint; apiModel.Text = card.Model;
        // A stored key that cannot be decrypted leaves the box empty; only these two exception
        // types are absorbed.
        try { apiKey.Text = KeyProtection.Decrypt(card.EncryptedKey); }
        catch (Exception ex) when (ex is FormatException or Win32Exception) { }
        // The card reopens checked only when the profile is enabled, a hash was stored and it
        // equals the hash of the fields just loaded. This is set before the CheckedChanged handler
        // is attached, so opening the dialog runs no test.
        customApi.Checked = card.Enabled && s.CustomApiVerifiedHash.Length > 0 && s.CustomApiVerifiedHash == CardHash();
        Row(custom, customApi);
        Row(custom, Caption(L("接口地址", "Endpoint", "ที่อยู่ API")), apiEndpoint);
        Row(custom, Caption(L("模型", "Model", "โมเดล")), apiModel);
        Row(custom, Caption("API Key"), apiKey);
        Row(custom, apiStatus);
        foreach (TextBox box in new[] { apiEndpoint, apiModel, apiKey })
        {
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Attached after the fields are filled, so loading does not clear the checkbox.
            // Unchecking here starts no test, because the handler acts only on checking.
            box.TextChanged += (_, _) => { customApi.Checked = false; apiStatus.Text = ""; };
        }

        // Preferences.
        TableLayoutPanel preferences = Page(L("偏好", "Preferences", "ค่ากำหนด"), Grid());
        NumericUpDown Number(string name, string caption, int value, int min, int max)
        {
            // NumericUpDown throws on a value outside its range, so the stored value is clamped
            // first; a stored send delay of 0 shows as 1.
            NumericUpDown number = new() { Name = name, Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 100, Anchor = AnchorStyles.Left };
            Row(preferences, Caption(caption), number);
            return number;
        }
        CheckBox Option(string name, string text, bool value)
        {
            CheckBox box = Check(name); box.Text = text; box.Checked = value;
            Row(preferences, box);
            return box;
        }
        // Radio buttons rather than a list: three choices each, all visible at once.
        Func<int> Choice(string name, string caption, string[] labels, int index)
        {
            // A stored value missing from the list gives index -1, which Math.Max turns into the
            // first choice. Radios that share one panel act as a group, so only one stays checked.
            RadioButton[] radios = labels.Select((label, i) => new RadioButton { Text = label, AutoSize = true, Checked = i == Math.Max(index, 0) }).ToArray();
            FlowLayoutPanel group = new() { Name = name, AutoSize = true, WrapContents = false, Margin = new(0) };
            group.Controls.AddRange(radios);
            Row(preferences, Caption(caption), group);
            // The selection is read when Save runs, not when the dialog is built.
            return () => Array.FindIndex(radios, radio => radio.Checked);
        }
        NumericUpDown sendDelay = Number("sendDelay", L("发送倒计时（秒）", "Send delay (s)", "หน่วงเวลาส่ง (วินาที)"), s.SendDelaySeconds, 1, 120);
        CheckBox clearAfterSend = Option("clearAfterSend", L("发送后清空原文和译文", "Clear both boxes after sending", "ล้างข้อความหลังส่ง"), s.ClearAfterSend);
        CheckBox closeToTaskbar = Option("closeToTaskbar", L("关闭窗口时最小化到任务栏", "Close to the taskbar", "ปิดหน้าต่างแล้วย่อไว้ที่แถบงาน"), s.CloseToTaskbar);
        CheckBox autoCollapse = Option("autoCollapse", L("空闲时自动折叠到屏幕边缘", "Collapse to the screen edge when idle", "ยุบไปที่ขอบจอเมื่อไม่ได้ใช้"), s.AutoCollapse);
        NumericUpDown idleSeconds = Number("idleSeconds", L("空闲多久后折叠（秒）", "Idle time before collapsing (s)", "เวลาว่างก่อนยุบ (วินาที)"), s.CollapseIdleSeconds, 5, 3600);
        // Same 10–180 s range that translation and the diagnostics use for the timeout.
        NumericUpDown apiTimeout = Number("apiTimeout", L("接口超时（秒）", "API timeout (s)", "หมดเวลา API (วินาที)"), s.ApiTimeoutSeconds, 10, 180);
        string[] ocrCodes = [.. LocalOcr.SupportedLanguages];
        // Labels come from replacing parts of the codes; in English, "chi_sim+eng" becomes
        // "Chinese + English".
        Func<int> ocrLanguages = Choice("ocrLanguages", L("截图识别语言", "Screenshot text languages", "ภาษาข้อความในภาพ"),
            ocrCodes.Select(code => code.Replace("chi_sim", L("简体中文", "Chinese", "จีน")).Replace("eng", L("英文", "English", "อังกฤษ")).Replace("+", " + ")).ToArray(), Array.IndexOf(ocrCodes, s.OcrLanguages));
        // Any code other than male or female is labelled as not specified. The stored role is
        // normalized before lookup, so equivalent spellings select the right radio.
        Func<int> speakerRole = Choice("speakerRole", L("说话人", "Speaker", "ผู้พูด"),
            SpeakerRole.Codes.Select(code => code == "male" ? L("男性", "Male", "ชาย") : code == "female" ? L("女性", "Female", "หญิง") : L("不指定", "Not specified", "ไม่ระบุ")).ToArray(),
            Array.IndexOf(SpeakerRole.Codes, SpeakerRole.Normalize(s.SpeakerRole)));
        CheckBox checkForUpdates = Option("checkForUpdates", L("启动时检查更新", "Check for updates at start", "ตรวจหาอัปเดตเมื่อเปิดโปรแกรม"), s.CheckForUpdates);
        ModernButton phrases = Button("phrases", L("管理常用语…", "Manage saved phrases…", "จัดการข้อความที่ใช้บ่อย…"), false);
        phrases.Click += (_, _) =>
        {
            using PhraseForm dialog = new(SavedSettings, false);
            // OK replaces the phrase list on the copy only; it reaches disk on Save and is dropped
            // on Cancel.
            if (dialog.ShowDialog(this) == DialogResult.OK) SavedSettings.Phrases = dialog.Phrases;
        };
        Row(preferences, phrases);

        // Help.
        RichTextBox helpText = new() { Name = "helpText", ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Text = L(
            "1. 在原文框输入或粘贴文字，按 Enter 或点击翻译；也可以截图，框选屏幕上的中文或英文文字后自动翻译。\n2. 在“翻译为”中选择目标语言，翻译后可用切换按钮交换方向。\n3. 点击“执行”会切换到聊天窗口并粘贴发送；点击延时发送后，请在倒计时内切换到聊天窗口。\n4. 常用语按钮可快速翻译保存的句子，在“偏好”中管理。\n5. 官方服务无需配置；也可以在“翻译服务”中填写自己的 OpenAI 兼容接口，勾选后会测试一次。\n6. 空闲时窗口会折叠到屏幕边缘，点击圆形图标即可恢复。",
            "1. Type or paste text into the source box and press Enter or click Translate; or take a screenshot and drag over Chinese or English text on the screen to translate it.\n2. Choose the target language under \"Translate to\"; after a translation the swap button flips the direction.\n3. Execute switches to the chat window, pastes and sends; with delayed send, switch to the chat window during the countdown.\n4. The saved phrases button translates a saved sentence in one click; manage them under Preferences.\n5. The official service needs no setup; you can also enter your own OpenAI-compatible API under Services, which is tested once when checked.\n6. When idle the window collapses to the screen edge; click the round icon to bring it back.",
            "1. พิมพ์หรือวางข้อความในช่องต้นฉบับ แล้วกด Enter หรือคลิกแปล หรือจับภาพหน้าจอแล้วลากครอบข้อความภาษาจีนหรืออังกฤษเพื่อแปล\n2. เลือกภาษาปลายทางที่ \"แปลเป็น\" หลังแปลแล้วใช้ปุ่มสลับเพื่อกลับทิศทาง\n3. ปุ่มดำเนินการจะสลับไปหน้าต่างแชท วางและส่ง ส่วนการส่งแบบหน่วงเวลา ให้สลับไปหน้าต่างแชทระหว่างนับถอยหลัง\n4. ปุ่มข้อความที่ใช้บ่อยแปลประโยคที่บันทึกไว้ได้ในคลิกเดียว จัดการได้ในค่ากำหนด\n5. บริการทางการไม่ต้องตั้งค่า หรือใส่ API ที่เข้ากันได้กับ OpenAI ของคุณเองในบริการแปล ซึ่งจะทดสอบหนึ่งครั้งเมื่อเลือก\n6. เมื่อไม่ได้ใช้ หน้าต่างจะยุบไปที่ขอบจอ คลิกไอคอนวงกลมเพื่อเปิดกลับ") };
        // A RichTextBox is not a grid, so Page docks it to fill the whole tab.
        Page(L("帮助", "Help", "วิธีใช้"), helpText);

        // About.
        TableLayoutPanel about = Page(L("关于", "About", "เกี่ยวกับ"), Grid());
        Row(about, new Label { AutoSize = true, Text = UiText.Get(s, 0), Font = new(Font.FontFamily, 16, FontStyle.Bold), Margin = new(0, 0, 0, 8) });
        Row(about, Caption(L("版本", "Version", "เวอร์ชัน")), Caption("1.6.10"));
        Row(about, Caption(L("设备 ID", "Device ID", "รหัสอุปกรณ์")), Caption(OfficialService.DeviceId));
        Row(about, Caption(L("作者博客", "Author's blog", "บล็อกผู้พัฒนา")), Link("blogLink", "www.author-site.example", "https://www.author-site.example"));
        Row(about, Caption(L("联系邮箱", "Email", "อีเมล")), Link("emailLink", "contact@author-site.example", "mailto:contact@author-site.example"));
        ModernButton feedback = Button("feedback", L("意见反馈…", "Send feedback…", "ส่งความคิดเห็น…"), false);
        feedback.Click += (_, _) => ShowFeedback();
        Row(about, feedback);

        // Right-to-left flow puts the first control added, Save, at the far right.
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new(0, 12, 0, 0) };
        ModernButton save = Button("save", L("保存", "Save", "บันทึก"), true), cancel = Button("cancel", L("取消", "Cancel", "ยกเลิก"), false);
        // Cancel closes without writing anything. Save has no DialogResult, so the dialog stays
        // open until its handler succeeds.
        cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        actions.Controls.AddRange([save, cancel]);
        root.Controls.Add(actions, 0, 1);

        // The test uses the timeout currently in the preferences tab, even if it is not yet saved.
        customApi.CheckedChanged += async (_, _) => { if (customApi.Checked) await Verify((int)apiTimeout.Value); };
        save.Click += (_, _) =>
        {
            // While a test is still running the card counts as unverified.
            bool verified = customApi.Checked && customApi.Enabled;
            // s is SavedSettings, so every assignment below changes the copy the caller reads
            // after OK.
            try
            {
                s.UseOfficialApi = officialApi.Checked;
                if (officialModel.SelectedItem is string model) s.OfficialModel = model;
                // The card is stored even when unverified, just disabled, so its fields come back
                // when the dialog reopens.
                ApiProfile saved = new() { Enabled = verified, Endpoint = apiEndpoint.Text.Trim(), Model = apiModel.Text.Trim(), EncryptedKey = KeyProtection.Encrypt(apiKey.Text.Trim()) };
                // Only the first profile is replaced; any later profiles are kept as they are.
                if (s.ApiProfiles.Count == 0) s.ApiProfiles.Add(saved); else s.ApiProfiles[0] = saved;
                // An empty hash makes the card reopen unchecked; see the check in the constructor.
                s.CustomApiVerifiedHash = verified ? CardHash() : "";
                s.SendDelaySeconds = (int)sendDelay.Value; s.ClearAfterSend = clearAfterSend.Checked; s.CloseToTaskbar = closeToTaskbar.Checked;
                s.AutoCollapse = autoCollapse.Checked; s.CollapseIdleSeconds = (int)idleSeconds.Value; s.ApiTimeoutSeconds = (int)apiTimeout.Value;
                // The selected radio's index maps back to the code list it was built from.
                s.OcrLanguages = ocrCodes[ocrLanguages()];
                s.SpeakerRole = SpeakerRole.Codes[speakerRole()]; s.CheckForUpdates = checkForUpdates.Checked;
                s.Save();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); return; }
            // Reached only when writing and saving succeeded; an exception shows its message and
            // keeps the dialog open.
            DialogResult = DialogResult.OK;
        };
    }

    /// <summary>The card as it would be saved; the hash lets a verified, unchanged card reopen checked.</summary>
    string CardHash() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiEndpoint.Text.Trim() + "\n" + apiModel.Text.Trim() + "\n" + apiKey.Text.Trim())));

    /// <summary>
    /// The checkbox is disabled while the test runs, so it cannot be toggled, and Save treats the
    /// card as unverified until the test ends.
    /// </summary>
    async Task Verify(int timeoutSeconds)
    {
        customApi.Enabled = false;
        apiStatus.Text = L("正在测试接口…", "Testing the API…", "กำลังทดสอบ API…");
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(timeoutSeconds));
            // A one-word test into Simplified Chinese; the reply is ignored, and any exception
            // counts as a failure.
            await new TranslationService(client).Translate(new Settings { Endpoint = apiEndpoint.Text, Model = apiModel.Text }, apiKey.Text, "Hello", "Simplified Chinese", timeout.Token);
            // An edit during the test has already cleared the checkbox, and it stays clear.
            if (customApi.Checked) apiStatus.Text = L("测试通过，接口可用。", "Test passed. The API works.", "ทดสอบผ่าน ใช้ API ได้");
        }
        catch (Exception ex)
        {
            // Unchecking raises CheckedChanged, but the handler ignores unchecking, so no new test
            // starts.
            customApi.Checked = false;
            apiStatus.Text = ServiceErrors.Describe(SavedSettings, ex, false);
        }
        finally { customApi.Enabled = true; }
    }

    /// <summary>
    /// A nested modal dialog that sends through OfficialService whatever translation service is
    /// chosen.
    /// </summary>
    void ShowFeedback()
    {
        using Form dialog = new() { Text = L("意见反馈", "Feedback", "ความคิดเห็น"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        Theme.Form(dialog);
        dialog.ClientSize = new(460, 380);
        TableLayoutPanel grid = Grid(); grid.Dock = DockStyle.Fill; grid.Padding = new(16);
        TextBox message = new() { Name = "feedbackMessage", Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 150 };
        TextBox contact = new() { Name = "feedbackContact", Anchor = AnchorStyles.Left | AnchorStyles.Right };
        Label result = new() { Name = "feedbackResult", AutoSize = false, Dock = DockStyle.Fill, Height = 44, ForeColor = Theme.Muted, Margin = new(0, 4, 0, 0) };
        ModernButton send = Button("feedbackSend", L("发送", "Send", "ส่ง"), true), close = Button("feedbackClose", L("关闭", "Close", "ปิด"), false);
        close.DialogResult = DialogResult.Cancel; dialog.CancelButton = close;
        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new(0) };
        buttons.Controls.AddRange([send, close]);
        Row(grid, Caption(L("反馈内容", "Message", "ข้อความ")));
        Row(grid, message);
        Row(grid, Caption(L("联系方式（可选）", "Contact (optional)", "ช่องทางติดต่อ (ไม่บังคับ)")));
        Row(grid, contact);
        Row(grid, result);
        Row(grid, buttons);
        send.Click += async (_, _) =>
        {
            // A blank or whitespace-only message is refused before any request is sent.
            if (message.Text.Trim().Length == 0) { result.Text = L("请先填写反馈内容。", "Please write a message first.", "กรุณาเขียนข้อความก่อน"); return; }
            // Disabled during the await so the same message cannot be sent twice.
            send.Enabled = false;
            try
            {
                await OfficialService.SendFeedback(message.Text.Trim(), contact.Text.Trim());
                // Only the message is cleared after a successful send; the contact text stays for
                // the next one.
                message.Clear();
                result.Text = L("反馈已发送，谢谢！", "Feedback sent. Thank you!", "ส่งความคิดเห็นแล้ว ขอบคุณ");
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // Only network and cancellation failures get this message.
                result.Text = L("发送失败，请检查网络后重试。", "Not sent. Check your connection and retry.", "ส่งไม่สำเร็จ ตรวจสอบเครือข่ายแล้วลองใหม่");
            }
            finally { send.Enabled = true; }
        };
        dialog.Controls.Add(grid);
        // Modal; the using statement disposes the dialog after it closes.
        dialog.ShowDialog(this);
    }

    static TableLayoutPanel Grid()
    {
        // The first column fits its captions and the second takes the rest of the width.
        TableLayoutPanel grid = new() { AutoSize = true, ColumnCount = 2 };
        grid.ColumnStyles.Add(new(SizeType.AutoSize)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        return grid;
    }

    /// <summary>A white rounded card stacked in the page grid; its own grid holds the rows.</summary>
    static TableLayoutPanel Card(TableLayoutPanel page)
    {
        // The card fills its row of the page grid, and its inner grid is docked to the top so the
        // rows keep their natural height.
        SurfacePanel card = new() { BackColor = Color.White, Dock = DockStyle.Fill, AutoSize = true, Margin = new(0, 0, 0, 12) };
        TableLayoutPanel grid = Grid(); grid.Dock = DockStyle.Top;
        card.Controls.Add(grid);
        Row(page, card);
        return grid;
    }

    /// <summary>Adds a row: a caption and its field, or one control across both columns.</summary>
    static void Row(TableLayoutPanel grid, Control first, Control? second = null)
    {
        // The post-increment returns the old count, so each call appends a row: the first call on
        // a new grid uses row 0 and leaves RowCount at 1.
        int row = grid.RowCount++;
        grid.RowStyles.Add(new(SizeType.AutoSize));
        grid.Controls.Add(first, 0, row);
        // With no second control, the first spans both columns.
        if (second is null) grid.SetColumnSpan(first, 2); else grid.Controls.Add(second, 1, row);
    }

    static CheckBox Check(string name) => new() { Name = name, AutoSize = true, Margin = new(0, 6, 0, 6) };
    static Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 16, 6) };

    static ModernButton Button(string name, string text, bool primary)
    {
        ModernButton button = new() { Name = name, Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 8, 8, 0) };
        Theme.Button(button, primary);
        return button;
    }

    /// <summary>
    /// An instance method so that a failure message can use this dialog as its owner.
    /// </summary>
    LinkLabel Link(string name, string text, string target)
    {
        LinkLabel link = new() { Name = name, Text = text, AutoSize = true, Anchor = AnchorStyles.Left, LinkColor = Theme.Accent, Margin = new(0, 6, 0, 6) };
        link.Links[0].LinkData = target;
        link.LinkClicked += (_, e) =>
        {
            // Shell execution opens the target with its default handler, the browser for a web
            // address and the mail program for a mailto link.
            try { Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { MessageBox.Show(this, ex.Message, Text); }
        };
        return link;
    }
}

/// <summary>--settings-layout-test: every tab in every UI language must fit without clipping or overlap.</summary>
internal static class SettingsLayoutCheck
{
    /// <summary>
    /// For each of three UI languages, shows the dialog, selects each tab in turn and inspects it.
    /// The first problem throws and ends the run.
    /// </summary>
    public static void Run()
    {
        foreach (string language in new[] { "中文", "English", "ไทย" })
        {
            using SettingsForm form = new(new Settings { UiLanguage = language }, null);
            form.Show();
            TabControl tabs = (TabControl)form.Controls.Find("settingsTabs", true).Single();
            foreach (TabPage page in tabs.TabPages)
            {
                tabs.SelectedTab = page;
                // Lets the tab switch lay out its controls before their bounds are read.
                Application.DoEvents();
                Inspect(form, language + " · " + page.Text);
            }
            form.Close();
        }
        // Printed only when no inspection threw.
        Console.WriteLine("PASS: settings dialog in 中文, English and ไทย, four tabs each, no control cut off or overlapping");
    }

    static void Inspect(Control parent, string where)
    {
        // Hidden controls are skipped, which leaves out the pages of tabs that are not selected.
        Control[] visible = parent.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        for (int i = 0; i < visible.Length; i++)
        {
            // A child counts as cut off when it sticks out of its parent's client area, or when it
            // sizes itself to its text but is narrower than its preferred width, such as a caption
            // that needs 120 px but got 100.
            Control child = visible[i];
            // A layout may also squeeze a sized-to-text control into its cell, clipping the text.
            if (!parent.ClientRectangle.Contains(child.Bounds) || child.AutoSize && child is not Panel && child.Width < child.PreferredSize.Width)
                throw new Exception($"{where}: {Describe(child)} {child.Bounds} is cut off by {Describe(parent)} {parent.ClientRectangle}");
            // Starting at i + 1 compares each pair of siblings once.
            for (int j = i + 1; j < visible.Length; j++)
                if (child.Bounds.IntersectsWith(visible[j].Bounds))
                    throw new Exception($"{where}: {Describe(child)} {child.Bounds} overlaps {Describe(visible[j])} {visible[j].Bounds}");
            // Only the dialog's own containers are walked; text boxes and lists have private parts.
            if (child is Panel or TabControl) Inspect(child, where);
        }
    }

    /// <summary>
    /// Unnamed controls are identified by type and text, so a failure still points at a caption.
    /// </summary>
    static string Describe(Control control) => control.Name.Length > 0 ? control.Name : control.GetType().Name + " \"" + control.Text + "\"";
}
