/*
 * Drives SettingsForm and its feedback dialog through controls found by name. The first test fills
 * in a custom API profile and the other options, then waits for the custom API box to settle and
 * saves. It then reads the settings back from disk and checks that a reopened dialog shows them
 * again. The second test sends feedback through the modal feedback dialog and then reads it from
 * the service's log.
 */
namespace TranslatorTool.Tests;

public sealed class SettingsFormTests
{
    /// <summary>
    /// Controls.Find searches nested containers by Name. Single throws if no control or more than
    /// one has that name.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void SavedSettingsAreWrittenAndShownAgainOnReopen()
    {
        StandIn.UseFormsContext();
        Settings saved;
        using (SettingsForm dialog = new(new Settings { UiLanguage = "English" }, null))
        {
            dialog.Show();
            Find<TextBox>(dialog, "apiEndpoint").Text = StandIn.CustomEndpoint;
            Find<TextBox>(dialog, "apiModel").Text = "standin-model";
            Find<TextBox>(dialog, "apiKey").Text = StandIn.CustomKey;
            CheckBox custom = Find<CheckBox>(dialog, "customApi");
            // Checking the box disables it while the API is checked. The test waits up to 30
            // seconds for it to come back, then requires it still checked. On failure it reports
            // the status label's text.
            custom.Checked = true;
            Assert.True(StandIn.PumpUntil(() => custom.Enabled, 30));
            Assert.True(custom.Checked, Find<Label>(dialog, "apiStatus").Text);
            Find<NumericUpDown>(dialog, "sendDelay").Value = 9;
            Find<CheckBox>(dialog, "clearAfterSend").Checked = true;
            Find<CheckBox>(dialog, "closeToTaskbar").Checked = false;
            Find<NumericUpDown>(dialog, "idleSeconds").Value = 75;
            Find<NumericUpDown>(dialog, "apiTimeout").Value = 25;
            // The second OCR radio button is expected to save as "eng", and the last speaker
            // button as "female", as the assert below requires.
            Find<FlowLayoutPanel>(dialog, "ocrLanguages").Controls.OfType<RadioButton>().ElementAt(1).Checked = true;
            Find<FlowLayoutPanel>(dialog, "speakerRole").Controls.OfType<RadioButton>().Last().Checked = true;
            Find<Button>(dialog, "save").PerformClick();
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            saved = dialog.SavedSettings;
        }

        Settings loaded = Settings.Load();
        // All seven loaded values are compared as one tuple, so a mismatch shows every field
        // together.
        Assert.Equal((9, true, false, 75, 25, "eng", "female"), (loaded.SendDelaySeconds, loaded.ClearAfterSend, loaded.CloseToTaskbar,
            loaded.CollapseIdleSeconds, loaded.ApiTimeoutSeconds, loaded.OcrLanguages, loaded.SpeakerRole));
        Assert.True(loaded.ApiProfiles[0].Enabled);
        // The saved file must not hold the key in plain text.
        Assert.DoesNotContain(StandIn.CustomKey, File.ReadAllText(Settings.FilePath));
        // The verification hash must round-trip through the file unchanged.
        Assert.Equal(saved.CustomApiVerifiedHash, loaded.CustomApiVerifiedHash);

        using SettingsForm reopened = new(loaded, null);
        Assert.True(Find<CheckBox>(reopened, "customApi").Checked);
        // The reopened dialog must show the key in its original form again.
        Assert.Equal(StandIn.CustomKey, Find<TextBox>(reopened, "apiKey").Text);
        Assert.Equal(9, Find<NumericUpDown>(reopened, "sendDelay").Value);
    }

    [Fact]
    public void FeedbackReachesTheServiceAndAnEmptyMessageIsNotSent()
    {
        StandIn.UseFormsContext();
        string log = Path.Combine(StandIn.DataFolder, "feedback.jsonl");
        // The Guid makes the message unique, so the log's last line can be tied to this run.
        string message = "feedback test " + Guid.NewGuid();
        using SettingsForm dialog = new(new Settings { UiLanguage = "English" }, null);
        dialog.Show();
        string emptyResult = "", sentResult = "";
        // The feedback dialog is modal, so it is driven from the message loop it runs.
        dialog.BeginInvoke(async () =>
        {
            Form? feedback = null;
            while ((feedback = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Controls.Find("feedbackResult", true).Length > 0)) is null) await Task.Delay(50);
            Label result = Find<Label>(feedback, "feedbackResult");
            // Sending with an empty message first records the validation text. The later wait uses
            // that text as the "not changed yet" value.
            Find<Button>(feedback, "feedbackSend").PerformClick();
            emptyResult = result.Text;
            Find<TextBox>(feedback, "feedbackMessage").Text = message;
            Find<TextBox>(feedback, "feedbackContact").Text = "tester@example.com";
            Find<Button>(feedback, "feedbackSend").PerformClick();
            while (result.Text == emptyResult) await Task.Delay(50);
            sentResult = result.Text;
            feedback.Close();
        });
        // A button on a hidden tab ignores PerformClick, as it would a click.
        Find<TabControl>(dialog, "settingsTabs").SelectedIndex = 3;
        // This click opens the modal dialog and returns only after the callback closes it, so the
        // asserts below see both results.
        Find<Button>(dialog, "feedback").PerformClick();

        Assert.Equal("Please write a message first.", emptyResult);
        Assert.Equal("Feedback sent. Thank you!", sentResult);
        string line = File.ReadLines(log).Last();
        Assert.Contains(message, line);
        Assert.Contains("tester@example.com", line);
    }
}
