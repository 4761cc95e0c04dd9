/*
 * Acts as the program's entry point. Command-line flags are tested in a fixed order, and the first
 * match runs one check and returns. With no matching flag, the main window starts. Checks that
 * show forms go through `Pump`, so the calling thread keeps processing messages until the check's
 * task completes.
 */
namespace TranslatorTool;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Contains("--qwen-mt-test")) { QwenMtCheck.Run().GetAwaiter().GetResult(); return; }
        if (args.Contains("--official-model-test") || args.Contains("--qwen-mt-live"))
        {
            // The model selection below needs at least two models from the service.
            OfficialService.Initialize().GetAwaiter().GetResult(); if (OfficialService.Models.Count < 2) throw new Exception("Model list unavailable");
            // `--qwen-mt-live` forces "qwen-mt-lite"; otherwise "qwen3.8-flash" is used when
            // listed, else the first model.
            string picked = args.Contains("--qwen-mt-live") ? "qwen-mt-lite" : OfficialService.Models.Contains("qwen3.8-flash") ? "qwen3.8-flash" : OfficialService.Models[0];
            // The only custom profile is disabled, so the first profile must be the official one
            // carrying the picked model.
            Settings settings = new() { UseOfficialApi = true, OfficialModel = picked, ApiProfiles = [new() { Enabled = false }] };
            if (settings.GetProfiles()[0].Model != picked) throw new Exception("Model choice ignored");
            TranslationResult actual = new RotatingTranslator(new HttpClient()).Translate(settings, "你好，谢谢。", "Thai", null, CancellationToken.None).GetAwaiter().GetResult();
            // A pass needs the result to report the picked model and to contain non-blank text.
            if (actual.Model != picked || string.IsNullOrWhiteSpace(actual.Text)) throw new Exception("Selected model translation failed");
            settings.UseOfficialApi = false;
            // Once official use is turned off, no remaining profile may point at the official
            // host.
            if (settings.GetProfiles().Any(p => p.Endpoint.Contains("app.service-host.example"))) throw new Exception("Unchecked official included");
            Console.WriteLine("PASS: official model list, selected model translation and custom-only routing");
            return;
        }
        if (args.Contains("--store-build-test"))
        {
            if (!DistributionChannel.IsStore) throw new InvalidOperationException("Not a Microsoft Store build.");
            using Form form = new();
            // The throwaway form serves as the owner window for anything the update check shows.
            Pump(() => SoftwareUpdates.Check(form, false, false));
            return;
        }
        if (args.Contains("--settings-layout-test")) { SettingsLayoutCheck.Run(); return; }
        if (args.Contains("--official-test"))
        {
            OfficialService.Initialize().GetAwaiter().GetResult();
            TranslationResult actual = new RotatingTranslator(new HttpClient()).Translate(new Settings { UseOfficialApi = true }, "Hello", "Thai", null, CancellationToken.None).GetAwaiter().GetResult();
            // The result is written to a file beside the executable and only after the translation
            // call returned.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "official-test-result.txt"), "PASS: device registration, official config download and live translation via website. Model: " + actual.Model);
            return;
        }
        if (args.Contains("--diagnose-api")) { ApiDiagnostics.Run().GetAwaiter().GetResult(); return; }
        if (args.Contains("--self-test")) { Pump(SelfTest.Run); return; }
        Application.Run(new MainForm());
    }

    /// <summary>Runs a check that makes forms: their awaits resume on this thread, so it pumps messages while it waits.</summary>
    static void Pump(Func<Task> check)
    {
        // Installed before `check()` starts, so its first await captures this context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Task task = check();
        // Polls every 10 ms; `DoEvents` runs the queued continuations and window messages.
        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        // Rethrows any exception the check ended with.
        task.GetAwaiter().GetResult();
    }
}
