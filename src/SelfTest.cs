/*
 * Runs an in-process end-to-end check of the translator tool, throwing an Exception at the first
 * unmet expectation and writing a pass summary only after every check has completed. Most
 * translation requests are answered by in-memory HttpMessageHandler fakes that record the model,
 * prompt, role and input of each call. Desktop actions go to FakeDesktop, which logs copies, key
 * strokes and restores instead of touching real windows. Non-public members of MainForm and
 * OfficialService are reached by reflection to drive Enter handling, menus, idle checks and the
 * official profile. Application.DoEvents is called throughout so queued handlers and awaited
 * continuations on the UI thread run before results are inspected.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

using Message = System.Windows.Forms.Message;

using Keys = System.Windows.Forms.Keys;

using System.Windows.Forms;

namespace TranslatorTool;

/// <summary>
/// Groups the fakes and helpers used by Run; Run is the only public member.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Simulates one Enter press the way MainForm receives it, then also checks the language menu
    /// as a side effect of every call.
    /// </summary>
    private static void PressEnter(MainForm form)
    {
        // A message carrying 13, the value of Keys.Enter, is offered to the public
        // PreFilterMessage first, as the message loop would do before dispatch.
        Message preview = Message.Create(form.Handle, 0x0101, new IntPtr(13), IntPtr.Zero);
        form.PreFilterMessage(ref preview);
        Message keydown = Message.Create(form.Handle, 0x0100, new IntPtr(13), IntPtr.Zero);
        // ProcessCmdKey is non-public, so reflection is needed to deliver the keydown together
        // with Keys.Enter.
        typeof(MainForm).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(form, new object[] { keydown, Keys.Enter });
        // Lets the work queued by Enter, such as focus moves and finished translations, run before
        // the caller checks the form.
        Application.DoEvents();
        // The private language menu must hold exactly three items, each with an image and
        // non-blank text.
        ContextMenuStrip menu = (ContextMenuStrip)typeof(MainForm).GetField("languageMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(form)!;
        if (menu.Items.Count != 3 || menu.Items.Cast<ToolStripItem>().Any(item => item.Image is null || string.IsNullOrWhiteSpace(item.Text)))
            throw new Exception("Language menu icons missing");
        // After the second item is clicked, the window title must equal the expected application
        // name; the first item is clicked afterwards, so each call leaves the form on whatever
        // that item selects.
        menu.Items[1].PerformClick();
        if (form.Text != "AI翻译")
            throw new Exception("Application name incorrect");
        menu.Items[0].PerformClick();
        // Shown at a fixed point and rendered to language-menu.png in the output folder; the file
        // is overwritten on each call.
        menu.Show(form, new Point(350, 80));
        Application.DoEvents();
        using Bitmap icons = new(menu.Width, menu.Height);
        menu.DrawToBitmap(icons, new Rectangle(0, 0, menu.Width, menu.Height));
        icons.Save(Path.Combine(AppContext.BaseDirectory, "language-menu.png"));
        menu.Close();
    }

    /// <summary>
    /// Searches the whole control tree by name; Single throws when the name matches zero or several
    /// controls, and the cast throws when the control is of another type, so each name must be
    /// unique on the form.
    /// </summary>
    private static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control
    {
        return (T)form.Controls.Find(name, true).Single();
    }

    /// <summary>
    /// Fake chat endpoint that records each request and fails selected models, used to check
    /// rotation order, prompts and roles.
    /// </summary>
    private sealed class FailoverHandler : HttpMessageHandler
    {
        /// <summary>
        /// Model names of every request in order, including failed ones; rotation checks compare it
        /// with the expected attempt order.
        /// </summary>
        public readonly List<string> Models = [];
        public string LastInput;
        public string LastPrompt = "";
        public string LastRole = "";
        /// <summary>
        /// When true every model gets 503, so a rotation has no working API.
        /// </summary>
        public bool AllFail;
        /// <summary>
        /// Text returned as the translation of every successful request.
        /// </summary>
        public string Translation = "translated";
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using JsonDocument payload = JsonDocument.Parse(request.Content!.ReadAsStringAsync(token).GetAwaiter().GetResult());
            // Index 0 of messages is the system prompt, so speaker-role and instruction text are
            // checked through it.
            LastPrompt = payload.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
            // The role field is optional; when it is absent the empty string is stored so callers
            // can compare directly with a role code.
            LastRole = payload.RootElement.TryGetProperty("speaker_role", out JsonElement role) ? role.GetString()! : "";
            string model = payload.RootElement.GetProperty("model").GetString()!;
            Models.Add(model);
            // Index 1 holds the user text, which phrase and paste checks compare with what was
            // typed.
            LastInput = payload.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
            // A model named "first" always gets 503; for example profiles first and third produce
            // one 503 then a 200 carrying Translation, and with AllFail set both fail.
            return Task.FromResult(model == "first" || AllFail
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = Translation } } } }))
                });
        }
    }

    /// <summary>
    /// Runs every check in a fixed order; later sections reuse the form and input variables, and
    /// the official-profile section resets static state in a finally block before the rest
    /// continues.
    /// </summary>
    public static async Task Run()
    {
        // An unspecified role adds no prompt text, male and female add their own sentence, unknown
        // codes normalize to unspecified, and the role survives a JSON round trip.
        if (SpeakerRole.Prompt("unspecified") != ""
            || !SpeakerRole.Prompt("male").Contains("speaker is male")
            || !SpeakerRole.Prompt("female").Contains("speaker is female")
            || SpeakerRole.Normalize("invalid") != "unspecified"
            || JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings { SpeakerRole = "female" })).SpeakerRole != "female")
        {
            throw new Exception("Speaker role persistence/prompt failed");
        }
        // Error text is checked in each of the three UI languages so every localized table carries
        // the needed keys.
        foreach (string synthetic in new[] { "中文", "English", "ไทย" })
        {
            Settings surfaced = new() { UiLanguage = synthetic };
            // A 502 with the quota_exhausted code and the third argument true must show the
            // official-service quota text and not the custom-API quota wording.
            string surfacedMessage = ServiceErrors.Describe(surfaced, new ApiFailure(502, "quota_exhausted"), true);
            if (!surfacedMessage.Contains(ServiceErrors.Text(surfaced, "quota_official"))
                || surfacedMessage.Contains("自定义接口额度不足"))
            {
                throw new Exception("Official quota hint incorrect");
            }
            // With the third argument false, an upstream_403 code must map to the custom
            // permission message instead of a quota message.
            if (!ServiceErrors.Describe(surfaced, new ApiFailure(502, "upstream_403"), false)
                .Contains(ServiceErrors.Text(surfaced, "permission_custom")))
            {
                throw new Exception("Legacy 403 incorrectly classified as quota");
            }
        }
        // For the same status the code decides the category: 429 with daily_limit gives daily
        // while 429 with no code gives rate, and three 502 rows map to quota, timeout and invalid
        // by code alone.
        foreach ((int status, string code, string expected) in new[]
                 {
                     (502, "insufficient_user_quota", "quota"), (401, "", "key"), (403, "", "permission"),
                     (429, "daily_limit", "daily"), (429, "", "rate"), (502, "upstream_timeout", "timeout"),
                     (503, "", "service"), (502, "invalid_response", "invalid"), (426, "", "version")
                 })
        {
            if (ServiceErrors.Category(status, code) != expected) throw new Exception("API error category failed");
        }
        // Defaults fill the phrase list only when the property is missing; an explicit empty JSON
        // array must stay empty.
        if (!new Settings().Phrases.Contains("好的") || JsonSerializer.Deserialize<Settings>("{\"Phrases\":[]}")!.Phrases.Count != 0)
            throw new Exception("Phrase defaults or explicit empty settings failed");
        // Every known role is sent through the official-style request so the payload field and the
        // prompt suffix can both be checked.
        FailoverHandler speakerHandler = new();
        using (HttpClient speakerClient = new(speakerHandler))
        {
            foreach (string role in SpeakerRole.Codes)
            {
                await new TranslationService(speakerClient).Translate(new Settings
                {
                    Endpoint = "https://app.service-host.example/gateway.php", Model = "test", SpeakerRole = role
                }, "synthetic", "你好", "ไทย", CancellationToken.None);
                // For the unspecified role Prompt returns an empty string, so EndsWith is
                // satisfied and only the payload field is really compared.
                if (speakerHandler.LastRole != role || !speakerHandler.LastPrompt.EndsWith(SpeakerRole.Prompt(role)))
                    throw new Exception("Official speaker role payload failed");
            }
            // The role must also reach the prompt when the request goes through the rotating
            // translator instead of a direct service call.
            await new RotatingTranslator(speakerClient).Translate(new Settings { Model = "test", SpeakerRole = "female" },
                "你好", "ไทย", null, CancellationToken.None);
            if (!speakerHandler.LastPrompt.Contains("speaker is female")) throw new Exception("Role lost during API rotation");
        }
        // A form with a single saved phrase checks that picking it from the dropdown fills the
        // input and translates it.
        FailoverHandler failover = new();
        MainForm form = new(new Settings
        {
            Model = "working",
            Phrases = ["你在哪儿？"]
        }, new HttpClient(failover), new FakeDesktop());
        form.Show();
        Application.DoEvents();
        // The phrases button must open the private phraseMenu with one item per saved phrase.
        Control<Button>(form, "phrases").PerformClick();
        ContextMenuStrip menu = (ContextMenuStrip)typeof(MainForm).GetField("phraseMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(form)!;
        if (!menu.Visible || menu.Items.Count != 1)
            throw new Exception("Phrase dropdown failed");
        menu.Items[0].PerformClick();
        // The selected phrase invokes the translation path; give that awaited operation time to finish.
        await Task.Delay(100);
        // Runs the UI continuation that writes the translated text after the delay.
        Application.DoEvents();
        // The phrase must appear in the input box, reach the API as the user message and produce
        // the fake translation in the output box.
        if (Control<TextBox>(form, "input").Text != "你在哪儿？" || failover.LastInput != "你在哪儿？" ||
            Control<TextBox>(form, "output").Text != "translated")
            throw new Exception("Phrase dropdown did not translate selection");
        form.Close();

        // A much higher version counts as newer, a lower one does not, and an unparsable string is
        // never newer.
        if (!SoftwareUpdates.Newer("99.0.0") || SoftwareUpdates.Newer("1.6.10") || SoftwareUpdates.Newer("invalid"))
            throw new Exception("Update version comparison failed");
        // The release uses https, the official host, a 64-character hash (the length of a hex
        // SHA-256) and a note.
        SoftwareUpdates.Release release = new("1.5.9", "https://app.service-host.example/downloads/setup.exe", new string('a', 64), "test");
        // Each record copy made with "with" changes one field and must be rejected: plain http,
        // another host, or a malformed hash.
        if (!SoftwareUpdates.Valid(release) || SoftwareUpdates.Valid(release with { Url = "http://app.service-host.example/setup.exe" })
                                            || SoftwareUpdates.Valid(release with { Url = "https://example.com/setup.exe" })
                                            || SoftwareUpdates.Valid(release with { Sha256 = "bad" }))
            throw new Exception("Update manifest validation failed");
        // With version_enabled false the current version is blocked, the service is disabled and
        // the Chinese notice text is returned for default settings.
        OfficialService.ApplyNotices("{\"enabled\":false,\"version_enabled\":false,\"notices\":[{\"zh\":\"测试公告\",\"en\":\"Notice\",\"th\":\"ทดสอบ\"}]}");
        if (!OfficialService.VersionBlocked || !OfficialService.Notice(new Settings()).Contains("测试公告") || OfficialService.Enabled)
            throw new Exception("Official notices policy failed");
        // Restores an enabled service with no notices so later sections are not affected by the
        // blocked state set above.
        OfficialService.ApplyNotices("{\"enabled\":true,\"version_enabled\":true,\"notices\":[]}");
        using PhraseForm phraseForm = new(new Settings { Phrases = ["你好", "Hello"] }, false);
        phraseForm.Show();
        Application.DoEvents();
        // The discard only asserts that exactly one ListBox exists; Single throws otherwise.
        _ = phraseForm.Controls[0].Controls.OfType<ListBox>().Single();
        TextBox phraseText = phraseForm.Controls[0].Controls.OfType<TextBox>().Single();
        Button[] phraseButtons = phraseForm.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();
        phraseText.Text = "新增内容";
        // Add appends the text box contents, so the new phrase lands at index 2.
        phraseButtons.Single(b => b.Text == "新增").PerformClick();
        if (phraseForm.Phrases.Count != 3 || phraseForm.Phrases[2] != "新增内容") throw new Exception("Phrase add failed");
        phraseText.Text = "修改内容";
        // Edit must rewrite index 2, so adding has to leave the new entry as the one edit and
        // delete act on.
        phraseButtons.Single(b => b.Text == "修改").PerformClick();
        if (phraseForm.Phrases[2] != "修改内容") throw new Exception("Phrase edit failed");
        // Delete removes that same entry and returns the list to two phrases.
        phraseButtons.Single(b => b.Text == "删除").PerformClick();
        if (phraseForm.Phrases.Count != 2) throw new Exception("Phrase delete failed");
        phraseForm.Close();

        OcrSelfTest.Run();

        // Normal application startup installs the eligible official API into a
        // fresh/legacy settings file without overwriting an existing user key.
        string defaultSettings = Path.Combine(AppContext.BaseDirectory, $"settings-default-test-{Guid.NewGuid()}.json");
        // A new GUID in the file name means Load starts with no file; the finally block removes
        // whatever Load or the later writes created.
        try
        {
            Settings actualSettings = Settings.Load(defaultSettings);
            List<ApiProfile> officialFirst = actualSettings.GetProfiles();
            // A fresh file must select the official API and list two profiles, the official one
            // first, enabled and without a stored key.
            if (!actualSettings.UseOfficialApi || officialFirst.Count != 2 || !officialFirst[0].Enabled
                || officialFirst[0].Endpoint != "https://app.service-host.example/gateway.php/chat/completions" || officialFirst[0].EncryptedKey.Length != 0)
            {
                throw new Exception("Official default initialization failed");
            }
            // A config naming the official chat path on https must parse and keep its model.
            if (OfficialService.ParseConfig("{\"endpoint\":\"https://app.service-host.example/gateway.php/chat/completions\",\"model\":\"gemini-3.5-flash-lite\"}").Model != "gemini-3.5-flash-lite")
                throw new Exception("Official configuration parse failed");
            // Plain http, another host and another path on the official host must each raise
            // InvalidDataException; the Exception thrown after ParseConfig is not of that type, so
            // it escapes the catch and fails the run.
            foreach (string untrusted in new[] { "http://app.service-host.example/gateway.php/chat/completions", "https://evil.example/gateway.php/chat/completions", "https://app.service-host.example/admin.php" })
            {
                try
                {
                    OfficialService.ParseConfig(JsonSerializer.Serialize(new { endpoint = untrusted, model = "test" }));
                    throw new Exception("Untrusted official config accepted");
                }
                catch (InvalidDataException) { }
            }
            // A file with a user model and encrypted key must load with both values intact.
            File.WriteAllText(defaultSettings, JsonSerializer.Serialize(new Settings { Model = "existing-user-model", EncryptedKey = KeyProtection.Encrypt("existing-test-key") }));
            Settings migrated = Settings.Load(defaultSettings);
            if (migrated.Model != "existing-user-model" || KeyProtection.Decrypt(migrated.EncryptedKey) != "existing-test-key")
                throw new Exception("Bundled API overwrote existing settings");
            // A v1.4 default profile is still untouched and becomes official.
            File.WriteAllText(defaultSettings, "{\"Model\":\"legacy\"}");
            if (!Settings.Load(defaultSettings).UseOfficialApi) throw new Exception("Default service migration failed");
            // Explicit empty configuration is a user choice and must remain empty.
            File.WriteAllText(defaultSettings, "{}");
            // A zero-length model shows that Load kept the empty object as written.
            if (Settings.Load(defaultSettings).Model.Length != 0) throw new Exception("Explicit empty configuration overwritten");
        }
        finally
        {
            if (File.Exists(defaultSettings)) File.Delete(defaultSettings);
        }

        // MockHandler checks path, authorization, prompt wording and input text before it answers,
        // so a wrong request throws inside Translate.
        MockHandler handler = new();
        using HttpClient client = new(handler);
        var service = new TranslationService(client);
        Settings openAiSettings = new() { Model = "test-model" };
        // With only a model set, the default endpoint must resolve to /v1/chat/completions, and
        // the reply must come back with its newline intact.
        if (await service.Translate(openAiSettings, "test-key", "你好\n世界", "English", CancellationToken.None) != "Hello\nworld")
            throw new Exception("Translation parsing failed");
        // On the first host the first two model names expect enable_thinking false, the third
        // expects the field omitted, and the same model name on another host also expects it
        // omitted.
        foreach (var candidate in new (string Endpoint, string Model, bool? Thinking)[]
                 {
                     ("https://dashscope.aliyuncs.com/v1", "qwen3.8-27b", false),
                     ("https://dashscope.aliyuncs.com/v1", "qwen3.8-flash", false),
                     ("https://dashscope.aliyuncs.com/v1", "kimi-k3", null),
                     ("https://example.com/v1", "qwen3.8-27b", null)
                 })
        {
            await service.Translate(new Settings { Endpoint = candidate.Endpoint, Model = candidate.Model },
                "test-key", "你好\n世界", "English", CancellationToken.None);
            // Thinking is overwritten by each request, so each row compares only its own call.
            if (handler.Thinking != candidate.Thinking) throw new Exception("Provider-specific thinking configuration failed");
        }
        // A trailing slash is trimmed from the path.
        if (TranslationService.GetEndpoint("https://example.com/v1/chat/completions/").AbsolutePath != "/v1/chat/completions")
            throw new Exception("Endpoint normalization failed");
        // A file URI, plain http and a URL with a query string must each raise ArgumentException;
        // the thrown Exception is of another type and is not caught.
        foreach (string invalid in new[] { "file:///test", "http://example.com", "https://example.com/?key=secret" })
        {
            try { TranslationService.GetEndpoint(invalid); throw new Exception("Invalid endpoint accepted"); }
            catch (ArgumentException) { }
        }
        // A 401 from the handler must surface as HttpRequestException whose message includes the
        // status number.
        handler.Status = HttpStatusCode.Unauthorized;
        try { await service.Translate(openAiSettings, "test-key", "你好\n世界", "English", CancellationToken.None); throw new Exception("HTTP failure ignored"); }
        catch (HttpRequestException ex) when (ex.Message.Contains("401")) { }
        // Mixed Chinese, Latin and Thai text must survive an encrypt and decrypt round trip.
        string protectedText = "测试-key-ภาษาไทย";
        if (KeyProtection.Decrypt(KeyProtection.Encrypt(protectedText)) != protectedText)
            throw new Exception("Key protection failed");

        FakeDesktop fake = new();
        // The event strings follow the Windows Forms SendKeys notation, where % is Alt and ^ is
        // Ctrl: switch window, copy, paste, then Enter.
        await new ChatSender(fake).Send("hello", true, CancellationToken.None);
        if (!fake.Events.SequenceEqual(["%{TAB}", "copy:hello", "^v", "{ENTER}"]))
            throw new Exception("Send sequence incorrect");

        // Foreground 2 is the window IsExternal accepts, so no switch is needed; ChangeAfterPaste
        // moves focus to 3 during the 200 ms wait after pasting.
        fake = new FakeDesktop
        { Foreground = new IntPtr(2), ChangeAfterPaste = true };
        // The sender must detect the changed foreground and throw with the SEND_FOCUS_CHANGED
        // message instead of pressing Enter.
        try { await new ChatSender(fake).Send("hello", false, CancellationToken.None); throw new Exception("Focus change ignored"); }
        catch (InvalidOperationException ex) when (ex.Message == "SEND_FOCUS_CHANGED") { }
        if (fake.Events.Contains("{ENTER}")) throw new Exception("Enter sent after focus change");

        fake = new FakeDesktop();
        using CancellationTokenSource cancelled = new();
        // A token cancelled before Send starts must stop it before any copy or key stroke.
        cancelled.Cancel();
        try { await new ChatSender(fake).Send("hello", true, cancelled.Token); throw new Exception("Cancellation ignored"); }
        catch (OperationCanceledException) { }
        if (fake.Events.Count != 0) throw new Exception("Keys sent despite cancellation");
        // Fields missing from an older file take their defaults: 5 s send delay, auto-collapse on
        // after 30 s idle, 60 s API timeout, the default OCR languages and no clearing after send.
        Settings old = JsonSerializer.Deserialize<Settings>("{\"Model\":\"old-model\"}")!;
        if (old.SendDelaySeconds != 5 || !old.AutoCollapse || old.CollapseIdleSeconds != 30 || old.ApiTimeoutSeconds != 60 ||
            old.OcrLanguages != "chi_sim+eng" || old.ClearAfterSend)
            throw new Exception("Old settings migration failed");
        // Every non-default value must survive serialization.
        Settings configured = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings
        { SendDelaySeconds = 12, AutoCollapse = false, CollapseIdleSeconds = 75, ApiTimeoutSeconds = 120, OcrLanguages = "eng" }))!;
        if (configured.SendDelaySeconds != 12 || configured.AutoCollapse || configured.CollapseIdleSeconds != 75 ||
            configured.ApiTimeoutSeconds != 120 || configured.OcrLanguages != "eng")
            throw new Exception("New settings persistence failed");

        // Verified rotation: Official API first. A failed official request falls
        // through to the first verified custom API in order.
        System.Reflection.FieldInfo officialProfileField = typeof(OfficialService).GetField("profile", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        // The finally block clears the private static profile so no later section sees a fake
        // official API.
        try
        {
            // The official profile uses the model "first", which FailoverHandler always fails,
            // forcing a fall-through to the custom API.
            officialProfileField.SetValue(null, new ApiProfile { Endpoint = "https://app.service-host.example/gateway.php/chat/completions", Model = "first" });
            FailoverHandler officialFailover = new();
            using HttpClient officialClient = new(officialFailover);
            Settings officialRotation = new()
            {
                UseOfficialApi = true,
                ApiProfiles = new List<ApiProfile> { new() { Model = "custom" } }
            };
            // The result must name the custom model, and the handler must have seen the official
            // request before the custom one.
            if ((await new RotatingTranslator(officialClient).Translate(officialRotation, "hello", "Thai", null, CancellationToken.None)).Model != "custom"
                || !officialFailover.Models.SequenceEqual(["first", "custom"]))
            {
                throw new Exception("Official-to-custom failover failed");
            }

            // Unchecked official API must never be used merely because the server
            // can provide one; only a successfully tested copy is eligible.
            officialFailover.Models.Clear();
            // With the official option off, no profile may point at the official host even though
            // a server profile is loaded.
            var uncheckedProfiles = new Settings
            {
                UseOfficialApi = false,
                ApiProfiles = new List<ApiProfile> { new() { Model = "custom" } }
            }.GetProfiles();
            if (uncheckedProfiles.Any(p => p.Endpoint.Contains("app.service-host.example")))
                throw new Exception("Unchecked official API included");

            // With the official API selected, it serves even when every custom API is disabled.
            officialProfileField.SetValue(null, new ApiProfile { Endpoint = "https://app.service-host.example/gateway.php/chat/completions", Model = "official" });
            // The only custom profile is disabled, so only the official profile can answer.
            Settings officialOnlyProfiles = new()
            {
                UseOfficialApi = true,
                ApiProfiles = new List<ApiProfile> { new() { Model = "unchecked", Enabled = false } }
            };
            // No assertion follows: the call passes only by returning without throwing, which
            // needs the official profile to serve the request.
            await new RotatingTranslator(officialClient).Translate(officialOnlyProfiles, "hello", "Thai", null, CancellationToken.None);

            // The official request hangs until the 10 s timeout cancels it, and the custom profile
            // must then answer.
            TimeoutFallbackHandler timeoutFailover = new();
            using HttpClient officialTimeoutClient = new(timeoutFailover);
            officialProfileField.SetValue(null, new ApiProfile { Endpoint = "https://app.service-host.example/gateway.php/chat/completions", Model = "slow" });
            Settings officialTimeoutRotation = new()
            {
                UseOfficialApi = true,
                ApiTimeoutSeconds = 10,
                ApiProfiles = new List<ApiProfile> { new() { Model = "fast" } }
            };
            // Exactly two calls show that one timed-out official attempt was followed by one
            // custom attempt.
            if ((await new RotatingTranslator(officialTimeoutClient).Translate(officialTimeoutRotation, "hello", "Thai", null, CancellationToken.None)).Model != "fast"
                || timeoutFailover.Calls != 2)
            {
                throw new Exception("Official timeout did not switch to custom API");
            }
        }
        finally
        {
            // Resets the static profile even when an assertion above threw.
            officialProfileField.SetValue(null, null);
        }

        // The disabled middle profile is skipped, but API numbers follow configured positions.
        Settings rotation = new()
        {
            ApiProfiles = [
                new ApiProfile { Model = "first" },
                new ApiProfile { Model = "disabled", Enabled = false },
                new ApiProfile { Model = "third" }
            ]
        };
        FailoverHandler failures = new();
        using (HttpClient failureClient = new(failures))
        {
            // ApiNumber 3 with models first and third shows that numbering counts the disabled
            // profile at position 2 while no request is sent for it.
            TranslationResult used = await new RotatingTranslator(failureClient).Translate(rotation, "hello", "English");
            if (used.ApiNumber != 3 || used.Text != "translated" || !failures.Models.SequenceEqual(new[] { "first", "third" }))
                throw new Exception("API fallback failed");
            // With a 10-second timeout, a hung API must give way to the next one.
            TimeoutFallbackHandler slowFirst = new();
            using HttpClient slowClient = new(slowFirst) { Timeout = Timeout.InfiniteTimeSpan };
            // The client's own Timeout is infinite, so only ApiTimeoutSeconds can end the hung
            // first call.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Settings timeoutRotation = new()
            {
                ApiTimeoutSeconds = 10,
                ApiProfiles = new List<ApiProfile> { new() { Model = "slow" }, new() { Model = "fast" } }
            };
            // With a 10 s timeout the switch must take between 9 and 15 seconds and use the second
            // profile.
            if ((await new RotatingTranslator(slowClient).Translate(timeoutRotation, "hello", "English")).ApiNumber != 2
                || slowFirst.Calls != 2 || stopwatch.Elapsed.TotalSeconds is < 9 or > 15)
            {
                throw new Exception("Configured timeout did not trigger API fallback");
            }
            // With every request failing, the final error must mention both attempted APIs by
            // number.
            failures.AllFail = true;
            failures.Models.Clear();
            try { await new RotatingTranslator(failureClient).Translate(rotation, "hello", "English"); throw new Exception("All failures ignored"); }
            catch (InvalidOperationException ex) when (ex.Message.Contains("API 1") && ex.Message.Contains("API 3")) { }
            using CancellationTokenSource cancellation = new();
            // A token cancelled beforehand must stop the rotation before any profile is tried.
            cancellation.Cancel();
            failures.Models.Clear();
            try
            {
                await new RotatingTranslator(failureClient).Translate(rotation, "hello", "English", null, cancellation.Token);
                throw new Exception("Rotation cancellation ignored");
            }
            catch (OperationCanceledException) { }
            // An empty model list shows that no request reached the handler.
            if (failures.Models.Count != 0) throw new Exception("Cancelled rotation requested API");
        }

        // Edge snap and window behavior.
        Rectangle screen = new(-1000, 0, 1000, 800);
        // The screen spans x from -1000 to 0 and y from 0 to 800, a monitor left of the origin,
        // with a 56 px icon.
        Size iconSize = new(56, 56);
        // Near each edge the icon snaps flush: x -990 goes to -1000, x -70 goes to -56 (0 minus
        // 56), y 4 goes to 0 and y 735 goes to 744 (800 minus 56).
        if (EdgeIconForm.Snap(new Point(-990, 300), iconSize, screen).X != -1000
            || EdgeIconForm.Snap(new Point(-70, 300), iconSize, screen).X != -56
            || EdgeIconForm.Snap(new Point(-500, 4), iconSize, screen).Y != 0
            || EdgeIconForm.Snap(new Point(-500, 735), iconSize, screen).Y != 744)
            throw new Exception("Edge snap failed");

        // Checks the two-Enter workflow: the first press translates, the second sends.
        FakeDesktop workflowDesktop = new();
        FailoverHandler workflowApi = new();
        form = new MainForm(new Settings { ApiProfiles = [new() { Model = "working" }] },
            new HttpClient(workflowApi), workflowDesktop);
        form.Show();
        Application.DoEvents();
        TextBox input = Control<TextBox>(form, "input");
        input.Text = "hello"; input.Focus();
        // After the first press the output holds the translation, focus moves to the execute
        // button and copy becomes available.
        PressEnter(form);
        if (Control<TextBox>(form, "output").Text != "translated" || !Control<Button>(form, "execute").Focused
            || !Control<Button>(form, "copy").Enabled) throw new Exception("First Enter/focus failed");
        // The second press sends through the desktop fake, starting with the window switch because
        // the foreground is the app's own window.
        PressEnter(form);
        if (!workflowDesktop.Events.SequenceEqual(["%{TAB}", "copy:translated", "^v", "{ENTER}"]))
            throw new Exception("Second Enter/send failed");
        input.Text = "changed";
        // Editing the input after translating must disable execute so an outdated translation
        // cannot be sent.
        if (Control<Button>(form, "execute").Enabled) throw new Exception("Stale output can be sent");
        form.Hide();
        form.Dispose();

        // Each row sets clear after send, a focus change after pasting and a failing restore; only
        // the first row may clear the fields.
        foreach ((bool clearEnabled, bool focusChanged, bool restoreFails) in new[]
                 {
                     (true, false, false), (false, false, false), (true, true, false), (true, false, true)
                 })
        {
            FakeDesktop desktop = new()
            {
                ChangeAfterPaste = focusChanged,
                RestoreFails = restoreFails
            };
            // Each case gets its own form, desktop and handler so events and text do not carry
            // over.
            form = new MainForm(new Settings { Model = "working", ClearAfterSend = clearEnabled },
                new HttpClient(new FailoverHandler()), desktop);
            form.Show();
            Application.DoEvents();
            input = Control<TextBox>(form, "input");
            input.Text = "first message"; input.Focus();
            PressEnter(form);
            // Two presses: one to translate and one to send.
            PressEnter(form);
            if (clearEnabled && !focusChanged && !restoreFails)
            {
                // On a clean send with clearing on, both boxes empty, the input regains focus and
                // stays editable, execute turns off and a restore event ends the log.
                if (input.Text.Length != 0 || Control<TextBox>(form, "output").Text.Length != 0
                    || !input.Focused || input.ReadOnly || Control<Button>(form, "execute").Enabled
                    || !desktop.Events.SequenceEqual(["%{TAB}", "copy:translated", "^v", "{ENTER}", "restore"]))
                    throw new Exception("Continuous send did not clear/restore input");
                input.Text = "second message";
                PressEnter(form);
                PressEnter(form);
                // A second translate-and-send cycle must clear again and log a second restore.
                if (input.Text.Length != 0 || !input.Focused || desktop.Events.Count(e => e == "restore") != 2)
                    throw new Exception("Continuous send second cycle failed");
            }
            else if (input.Text != "first message" || Control<TextBox>(form, "output").Text != "translated")
                throw new Exception("Disabled/failed send lost content");
            form.Hide();
            form.Dispose();
        }
        if (!JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings { ClearAfterSend = true }))!.ClearAfterSend)
            throw new Exception("Clear-after-send setting persistence failed");

        // Swap is a language-only action; it preserves both resulting fields.
        Settings languageSettings = new() { Model = "working", Target = "ไทย", ClearAfterSend = true };
        // The fake always returns Thai text, so the target picker can be checked against the swap
        // button.
        form = new MainForm(languageSettings, new HttpClient(new FailoverHandler { Translation = "สวัสดี" }), new FakeDesktop());
        form.Show();
        Application.DoEvents();
        input = Control<TextBox>(form, "input");
        TextBox output = Control<TextBox>(form, "output");
        Button swap = Control<Button>(form, "swap");
        TargetLanguagePicker target = Control<TargetLanguagePicker>(form, "target");
        // The swap button must sit in column 0 of a table layout whose single label contains an
        // arrow.
        if (swap.Parent is not TableLayoutPanel swapLayout || swapLayout.GetColumn(swap) != 0
            || swapLayout.Controls.OfType<Label>().Single().Text.IndexOf("→", StringComparison.Ordinal) < 0)
            throw new Exception("Swap button is not before translation result label");
        // With no finished translation there is no language pair to swap.
        if (swap.Enabled) throw new Exception("Swap enabled before first translation");
        input.Text = "SUV车辆可以进入公寓吗？"; input.Focus();
        PressEnter(form);
        if (!swap.Enabled) throw new Exception("Chinese/Thai pair did not enable swap");
        // Swapping changes only the target; both texts stay and execute turns off so the earlier
        // translation cannot be sent in the new direction.
        swap.PerformClick();
        if (input.Text != "SUV车辆可以进入公寓吗？" || output.Text != "สวัสดี"
            || target.Text != "中文" || !swap.Enabled || Control<Button>(form, "execute").Enabled)
            throw new Exception("Language-only switch altered text or left old translation sendable");
        // A second swap restores the Thai target without touching either text.
        swap.PerformClick();
        if (input.Text != "SUV车辆可以进入公寓吗？" || output.Text != "สวัสดี" || target.Text != "ไทย")
            throw new Exception("Return direction failed");
        input.Text = "新内容";
        if (!swap.Enabled) throw new Exception("Editing input disabled remembered language pair");
        // Clear empties both boxes but keeps the remembered pair, so swap stays enabled.
        Control<Button>(form, "clear").PerformClick();
        if (!swap.Enabled || input.Text.Length != 0 || output.Text.Length != 0)
            throw new Exception("Clear lost remembered language pair");
        // Swapping with empty boxes still flips the target.
        swap.PerformClick();
        if (target.Text != "中文" || input.Text.Length != 0 || output.Text.Length != 0)
            throw new Exception("Empty inputs cannot switch language pair");
        swap.PerformClick();
        input.Text = "你好"; input.Focus();
        PressEnter(form);
        PressEnter(form);
        // Send-and-clear empties the input but must keep the pair for later swaps.
        if (input.Text.Length != 0 || !swap.Enabled) throw new Exception("Send-and-clear lost remembered language pair");
        form.Hide();
        form.Dispose();
        // Persisted source/target languages let switching survive a restart.
        Settings restarted = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(languageSettings))!;
        // The form writes the last pair into the Settings object it was given, so a copy made from
        // it must enable swap at once.
        form = new MainForm(restarted);
        if (!Control<Button>(form, "swap").Enabled || restarted.LastSourceLanguage != "中文" || restarted.LastTargetLanguage != "ไทย")
            throw new Exception("Restart lost remembered language pair");
        form.Dispose();

        // Thai text containing Latin letters is still detected as Thai.
        if (TranslationLanguages.Detect("รถ SUV สามารถเข้าสู่อพาร์ตเมนต์ได้หรือไม่?") != "ไทย")
            throw new Exception("Thai text with SUV not detected");

        // Close-to-taskbar minimizes on Close; an explicit exit still closes.
        form = new MainForm(new Settings
        {
            CloseToTaskbar = true,
            AutoCollapse = true,
            CollapseIdleSeconds = 5
        });
        // The close-to-taskbar form also has auto-collapse on with a 5 s idle limit, to check the
        // two settings together.
        form.Show();
        Application.DoEvents();
        TextBox carriedInput = Control<TextBox>(form, "input");
        carriedInput.Text = "preserve on close";
        form.Close();
        Application.DoEvents();
        // Close must minimize instead of disposing, keep the taskbar button and keep the typed
        // text.
        if (form.IsDisposed || form.WindowState != FormWindowState.Minimized || !form.ShowInTaskbar
            || carriedInput.Text != "preserve on close")
            throw new Exception("Close did not minimize to taskbar and preserve input");
        // Moving lastActivity 10 s back makes the form idle longer than its 5 s limit.
        typeof(MainForm).GetField("lastActivity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(form, Environment.TickCount64 - 10_000);
        typeof(MainForm).GetMethod("CheckIdle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(form, null);
        // A minimized window must stay minimized and visible instead of collapsing to the edge
        // icon.
        if (form.WindowState != FormWindowState.Minimized || !form.Visible)
            throw new Exception("Taskbar-minimized window auto-collapsed");
        form.WindowState = FormWindowState.Normal;
        // ExitApplication must dispose the form even though Close is redirected to minimize.
        form.ExitApplication();
        if (!form.IsDisposed) throw new Exception("Explicit exit was intercepted by minimize setting");
        form = new MainForm(new Settings { CloseToTaskbar = false });
        form.Show();
        Application.DoEvents();
        form.Close();
        // Without the setting, Close disposes the form.
        if (!form.IsDisposed) throw new Exception("Default close did not exit");
        if (!JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings { CloseToTaskbar = true }))!.CloseToTaskbar)
            throw new Exception("Close-to-taskbar setting persistence failed");

        // Countdown send is an ordinary send cycle: paste, then press Enter.
        foreach (bool cancelBeforeEnter in new[] { false, true })
        {
            // Foreground 2 is already external, so no window switch is logged; BlockSwitch makes
            // the 500 ms wait hang until the operation is cancelled.
            FakeDesktop countdownDesktop = new() { Foreground = new IntPtr(2), BlockSwitch = cancelBeforeEnter };
            form = new MainForm(new Settings { Model = "working", ClearAfterSend = true, SendDelaySeconds = 1 },
                new HttpClient(new FailoverHandler()), countdownDesktop);
            form.Show();
            Application.DoEvents();
            TextBox countdownInput = Control<TextBox>(form, "input");
            countdownInput.Text = "keep or clear"; countdownInput.Focus();
            // This press translates; the send is started directly below.
            PressEnter(form);
            // The private Send is invoked by reflection so the returned Task can be watched; the
            // row's bool is passed as its only argument.
            Task send = (Task)typeof(MainForm).GetMethod("Send", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(form, new object[] { cancelBeforeEnter })!;
            // Cancels the form's private operation source while the send is blocked in its wait.
            if (cancelBeforeEnter)
            {
                ((CancellationTokenSource)typeof(MainForm).GetField("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .GetValue(form)!).Cancel();
            }
            Stopwatch countdownWait = Stopwatch.StartNew();
            // The send continues on the UI thread, so the loop pumps messages for up to 5 s
            // instead of blocking on the Task.
            while (!send.IsCompleted && countdownWait.Elapsed.TotalSeconds < 5) { Application.DoEvents(); Thread.Sleep(10); }
            if (!send.IsCompleted) throw new Exception("Send test did not finish");
            // Rethrows any exception the send ended with.
            send.GetAwaiter().GetResult();
            if (cancelBeforeEnter)
            {
                // A cancelled send must keep the input, press no Enter and not restore focus.
                if (countdownInput.Text != "keep or clear" || countdownDesktop.Events.Contains("restore")
                    || countdownDesktop.Events.Contains("{ENTER}"))
                    throw new Exception("Cancelled send cleared content or returned focus");
            }
            else if (countdownInput.Text.Length != 0 || form.ActiveControl != countdownInput
                     || !countdownDesktop.Events.SequenceEqual(["copy:translated", "^v", "{ENTER}", "restore"]))
                throw new Exception($"Countdown send failed: input={countdownInput.Text}, focused={countdownInput.Focused}, readonly={countdownInput.ReadOnly}, events={string.Join(",", countdownDesktop.Events)}");
            // Each countdown case disposes its form before the next one.
            form.Hide();
            form.Dispose();
        }

        // Paste and translate uses the full clipboard value; empty clipboard is ignored.
        PendingHandler pending = new();
        // The clipboard reader is a lambda over this local, so changing the variable changes what
        // the form reads.
        string clipboardValue = "你好\nภาษาไทย";
        FailoverHandler pasteApi = new();
        FakeDesktop pasteDesktop = new();
        form = new MainForm(new Settings { Model = "working" }, new HttpClient(pasteApi), pasteDesktop,
            () => clipboardValue);
        form.Show();
        Application.DoEvents();
        input = Control<TextBox>(form, "input");
        input.Text = "replace me";
        // Paste-and-translate must replace the input with the whole clipboard value, newline
        // included.
        Control<Button>(form, "pasteTranslate").PerformClick();
        Application.DoEvents();
        // Reading the clipboard goes through the supplied function, so the desktop fake must log
        // nothing.
        if (input.Text != clipboardValue || pasteApi.LastInput != clipboardValue
            || Control<TextBox>(form, "output").Text != "translated" || !Control<Button>(form, "execute").Focused
            || pasteDesktop.Events.Count != 0)
            throw new Exception("Paste and translate failed");
        // A whitespace-only clipboard must leave the input alone and send no request.
        clipboardValue = "  ";
        int modelCalls = pasteApi.Models.Count;
        string unchanged = input.Text;
        Control<Button>(form, "pasteTranslate").PerformClick();
        if (input.Text != unchanged || pasteApi.Models.Count != modelCalls)
            throw new Exception("Empty clipboard replaced text or called API");
        form.Hide();
        form.Dispose();

        // PendingHandler never answers on its own, so the translation stays in flight.
        form = new MainForm(new Settings { ApiProfiles = [new() { Model = "pending" }] }, new HttpClient(pending), new FakeDesktop());
        form.Show();
        Application.DoEvents();
        input = Control<TextBox>(form, "input");
        input.Text = "hello"; input.Focus(); PressEnter(form);
        // While a translation is pending every other action is disabled and the input is
        // read-only.
        if (Control<Button>(form, "swap").Enabled || Control<Button>(form, "pasteTranslate").Enabled
            || Control<Button>(form, "copy").Enabled || Control<Button>(form, "send").Enabled
            || Control<Button>(form, "execute").Enabled || !input.ReadOnly)
            throw new Exception("Pending translation actions enabled");
        // Clear waits until cancellation has actually completed.
        Control<Button>(form, "clear").PerformClick();
        // Translate is re-enabled only after cancellation finishes, so the loop waits up to 2 s
        // for it.
        Stopwatch cancelWait = Stopwatch.StartNew();
        while (!Control<Button>(form, "translate").Enabled && cancelWait.Elapsed.TotalSeconds < 2) Application.DoEvents();
        // After cancelling, both boxes are empty, execute is off and translate is available again.
        if (input.Text.Length != 0 || Control<TextBox>(form, "output").Text.Length != 0
            || Control<Button>(form, "execute").Enabled || !Control<Button>(form, "translate").Enabled)
            throw new Exception("Clear did not cancel/reset");
        form.Hide();
        form.Dispose();
        // Icon-only action buttons are square and have accessible names.
        using MainForm layout = new(new Settings());
        // The layout form stays open to the end for icon, preview and collapse checks.
        layout.Show();
        Application.DoEvents();
        // Each action button must show no text, carry an accessible name and be square.
        foreach (string name in new[] { "pasteTranslate", "translate", "clear", "copy", "send", "execute" })
        {
            Button button = Control<Button>(layout, name);
            if (button.Text.Length > 0 || string.IsNullOrWhiteSpace(button.AccessibleName)
                || button.Width != button.Height)
                throw new Exception("Icon button labels or alignment incorrect");
        }
        // Exact edge-menu labels for Chinese, English and Thai systems.
        foreach ((string culture, string open, string exit) in new[]
                 { ("zh-CN", "打开", "退出"), ("en-US", "Open", "Exit"), ("th-TH", "เปิด", "ออก") })
        {
            // The edge-icon menu labels come from the given culture, not from the app's UI
            // language.
            var labels = EdgeIconForm.MenuLabels(System.Globalization.CultureInfo.GetCultureInfo(culture));
            if (labels.Open != open || labels.Exit != exit) throw new Exception("Edge menu system language failed");
        }
        // The two callbacks do nothing because only rendering is checked here.
        using (EdgeIconForm icon = new(() => { }, () => { }))
        {
            icon.Show();
            Application.DoEvents();
            using Bitmap surface = icon.RenderSurface();
            // The client window itself is the 56 px circle. Its rectangular
            // corners must be transparent rather than black or white.
            if (icon.Width != icon.Height || surface.GetPixel(0, 0).A != 0)
                throw new Exception($"Collapsed icon background is not transparent: {icon.Width}x{icon.Height}, corner alpha {surface.GetPixel(0, 0).A}");
            // Row 28 is the middle of the 56 px surface; at least one of its pixels must be
            // visible.
            if (!Enumerable.Range(0, 56).Any(x => surface.GetPixel(x, 28).A > 0))
                throw new Exception("Icon has no visible pixels");
            // Saves the rendered circle next to the executable for inspection.
            surface.Save(Path.Combine(AppContext.BaseDirectory, "edge-circle.png"));
            icon.Hide();
        }
        using Bitmap preview = new(layout.Width, layout.Height);
        // The saved preview shows the default main window before collapsing.
        layout.DrawToBitmap(preview, new Rectangle(0, 0, layout.Width, layout.Height));
        preview.Save(Path.Combine(AppContext.BaseDirectory, "preview.png"));
        // Collapsing hides the main window and restoring shows it again.
        layout.CollapseToEdge();
        if (layout.Visible) throw new Exception("Collapse failed");
        layout.RestoreFromEdge();
        if (!layout.Visible) throw new Exception("Restore failed");
        layout.Hide();

        // Repeats the speaker-role checks from the start of Run after all form sections have run.
        if (SpeakerRole.Prompt("unspecified") != ""
            || !SpeakerRole.Prompt("male").Contains("speaker is male")
            || !SpeakerRole.Prompt("female").Contains("speaker is female")
            || SpeakerRole.Normalize("invalid") != "unspecified"
            || JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(new Settings { SpeakerRole = "female" })).SpeakerRole != "female")
        {
            throw new Exception("Speaker role persistence/prompt failed");
        }

        // Settings in three UI languages with verified API checkboxes.
        foreach (string uiLanguage in new[] { "中文", "English", "ไทย" })
        {
            // Each language gets its own handler so request counts start at zero.
            FailoverHandler settingsApi = new();
            using HttpClient settingsClient = new(settingsApi);
            using SettingsForm settings = new(new Settings { UiLanguage = uiLanguage, UseOfficialApi = true }, settingsClient);
            // The form is shown, rendered and hidden before its controls are checked, and shown
            // again for the checkbox steps.
            settings.Show();
            Application.DoEvents();
            using Bitmap rendered = new(settings.Width, settings.Height);
            settings.DrawToBitmap(rendered, new Rectangle(0, 0, settings.Width, settings.Height));
            // One PNG per UI language is written to the output folder.
            rendered.Save(Path.Combine(AppContext.BaseDirectory, $"settings-{uiLanguage}.png"));
            settings.Hide();
            TabControl settingsTabs = Control<TabControl>(settings, "settingsTabs");
            // The About tab links must carry the expected web and mailto targets as their
            // LinkData.
            if (Control<LinkLabel>(settings, "blogLink").Links[0].LinkData as string != "https://www.author-site.example"
                || Control<LinkLabel>(settings, "emailLink").Links[0].LinkData as string != "mailto:contact@author-site.example")
                throw new Exception("About links incorrect");
            // The settings form must offer both API checkboxes, four tabs and a help text of at
            // least 80 characters.
            if (Control<CheckBox>(settings, "officialApi") == null
                || Control<CheckBox>(settings, "customApi") == null
                || settingsTabs.TabCount != 4
                || Control<RichTextBox>(settings, "helpText").Text.Length < 80)
                throw new Exception("Settings navigation or help missing");
            settings.Show();
            CheckBox officialCheckbox = Control<CheckBox>(settings, "officialApi");
            CheckBox customCheckbox = Control<CheckBox>(settings, "customApi");
            // The official checkbox is set first; the custom endpoint, model and key are then
            // filled in for detection.
            officialCheckbox.Checked = true;
            Control<TextBox>(settings, "apiEndpoint").Text = "https://example.com/v1";
            Control<TextBox>(settings, "apiModel").Text = "custom";
            Control<TextBox>(settings, "apiKey").Text = "synthetic";
            // The bundled and custom API are independent service cards.
            customCheckbox.Checked = true;
            // The custom checkbox stays disabled while its detection request runs, so the loop
            // pumps messages until it is enabled again.
            while (!customCheckbox.Enabled) { Application.DoEvents(); Thread.Sleep(10); }
            // Detection must make exactly one request and leave both checkboxes on independently.
            if (!officialCheckbox.Checked || !customCheckbox.Checked || settingsApi.Models.Count != 1)
                throw new Exception("Independent verified API checkboxes failed");
            Control<TextBox>(settings, "apiModel").Text = "edited";
            // Editing the model invalidates the earlier detection and unticks the custom checkbox.
            if (customCheckbox.Checked) throw new Exception("Edited API remained verified");
            // A failed detection leaves the custom checkbox clear.
            settingsApi.AllFail = true;
            // With every request failing, ticking the box starts a detection that must leave it
            // unticked and the official box untouched.
            customCheckbox.Checked = true;
            while (!customCheckbox.Enabled) { Application.DoEvents(); Thread.Sleep(10); }
            if (customCheckbox.Checked || !officialCheckbox.Checked) throw new Exception("Failed detection enabled API");
            if (Control<Button>(settings, "feedback") == null) throw new Exception("Feedback entry missing");
            // Each tab is selected and rendered so every page is saved for every language.
            for (int tabIndex = 0; tabIndex < settingsTabs.TabCount; tabIndex++)
            {
                settingsTabs.SelectedIndex = tabIndex;
                Application.DoEvents();
                using Bitmap tabRender = new(settings.Width, settings.Height);
                settings.DrawToBitmap(tabRender, new Rectangle(0, 0, settings.Width, settings.Height));
                tabRender.Save(Path.Combine(AppContext.BaseDirectory, $"settings-{uiLanguage}-tab-{tabIndex}.png"));
            }
            settings.Hide();
            // Main workspace in the same three languages.
            using MainForm languageWorkspace = new(new Settings { UiLanguage = uiLanguage });
            // The main workspace is rendered in the same language for comparison.
            languageWorkspace.Show();
            Application.DoEvents();
            using Bitmap mainRender = new(languageWorkspace.Width, languageWorkspace.Height);
            languageWorkspace.DrawToBitmap(mainRender, new Rectangle(0, 0, languageWorkspace.Width, languageWorkspace.Height));
            mainRender.Save(Path.Combine(AppContext.BaseDirectory, $"main-{uiLanguage}.png"));
            languageWorkspace.Hide();
        }
        // Reached only when nothing above threw; the summary lists the areas covered.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test-result.txt"),
            "PASS: saved phrase add/edit/delete, API/failover/cancellation, encryption, settings migration, two Enter workflow, continuous send with clear/return/focus and two cycles, disabled/failure/cancel preservation, countdown send, action lock, clear, stale result guard, send/focus guard, edge snap, transparent alpha surface and 56x56 window, collapse/restore, icon accessibility, language popup switching, four settings tabs with help, three-language rendering. No real messages sent.");
    }

    /// <summary>
    /// Fake whose requests stay pending until their token is cancelled.
    /// </summary>
    private sealed class PendingHandler : HttpMessageHandler
    {
        /// <summary>
        /// One completion source is shared by all requests, so once it is cancelled any later
        /// request gets the cancelled task immediately.
        /// </summary>
        public readonly TaskCompletionSource<HttpResponseMessage> Completion = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Cancelling the request token cancels the shared task, which is how the form's clear
            // action ends the pending translation.
            token.Register(() => Completion.TrySetCanceled(token));
            return Completion.Task;
        }
    }

    /// <summary>
    /// Fake that hangs on the first request and answers every later one, used to test timeout
    /// fallback.
    /// </summary>
    private sealed class TimeoutFallbackHandler : HttpMessageHandler
    {
        public int Calls;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The first call waits until its token is cancelled, which throws and ends it without
            // a response.
            if (++Calls == 1)
                await Task.Delay(Timeout.Infinite, token);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"choices\":[{\"message\":{\"content\":\"translated\"}}]}")
            };
        }
    }

    /// <summary>
    /// Desktop fake that logs each action as a string and models the foreground window as a number.
    /// </summary>
    private sealed class FakeDesktop : IChatDesktop
    {
        public readonly List<string> Events = [];
        /// <summary>
        /// Window 1 starts in front; only window 2 counts as external.
        /// </summary>
        public nint Foreground { get; set; } = new IntPtr(1);
        public bool ChangeAfterPaste;
        public bool RestoreFails;
        public bool BlockSwitch;

        /// <summary>
        /// Every restore is logged, even a failing one; on success the window becomes the
        /// foreground and a matching form is activated.
        /// </summary>
        public bool Restore(nint window)
        {
            Events.Add("restore");
            if (RestoreFails) return false;
            Foreground = window;
            (System.Windows.Forms.Control.FromHandle(window) as Form)?.Activate();
            return true;
        }

        /// <summary>
        /// Only handle 2 counts as the external chat window.
        /// </summary>
        public bool IsExternal(nint window) => window == new IntPtr(2);

        public void Copy(string text) => Events.Add("copy:" + text);

        /// <summary>
        /// Every key string is logged; Alt+Tab also brings the external window 2 to the front.
        /// </summary>
        public void Keys(string keys)
        {
            Events.Add(keys);
            if (keys == "%{TAB}") Foreground = new IntPtr(2);
        }

        /// <summary>
        /// Waits complete at once unless cancelled, so tests do not wait in real time.
        /// </summary>
        public Task Wait(int milliseconds, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // With BlockSwitch the 500 ms wait lasts until cancellation, keeping the send blocked.
            if (milliseconds == 500 && BlockSwitch) return Task.Delay(Timeout.Infinite, token);
            // With ChangeAfterPaste the 200 ms wait moves focus to window 3, which is not
            // external.
            if (milliseconds == 200 && ChangeAfterPaste) Foreground = new IntPtr(3);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Strict fake for the direct service call: any deviation throws inside the request instead of
    /// returning a response.
    /// </summary>
    private sealed class MockHandler : HttpMessageHandler
    {
        public bool? Thinking;
        public HttpStatusCode Status = HttpStatusCode.OK;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The request must target the chat-completions path.
            if (request.RequestUri!.AbsolutePath != "/v1/chat/completions") throw new Exception("Wrong API path");
            // The bearer parameter must be the key passed to Translate.
            if (request.Headers.Authorization?.Parameter != "test-key") throw new Exception("Missing authentication");
            using JsonDocument payload = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            // Stores the thinking flag, or null when the field is absent, for the provider table
            // in Run.
            Thinking = payload.RootElement.TryGetProperty("enable_thinking", out JsonElement thinking) ? thinking.GetBoolean() : null;
            string prompt = payload.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
            // The system prompt must contain the translation-only instructions.
            if (!prompt.Contains("translation-only engine") || !prompt.Contains("without answering questions, solving problems")
                || !prompt.Contains("Return only the translation"))
                throw new Exception("Translation-only instructions missing");
            if (payload.RootElement.GetProperty("messages")[1].GetProperty("content").GetString() != "你好\n世界")
                throw new Exception("Input changed");
            // Status can be set to an error code; the body is the same either way.
            return new HttpResponseMessage(Status)
            {
                Content = new StringContent("{\"choices\":[{\"message\":{\"content\":\"Hello\\nworld\"}}]}", Encoding.UTF8, "application/json")
            };
        }
    }
}
