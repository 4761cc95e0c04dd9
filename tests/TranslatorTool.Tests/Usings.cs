// Forms are not thread-safe, and several tests share OfficialService's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TranslatorTool.Tests;

/// <summary>The stand-ins that test.sh starts (stubs/start.sh), and the message loop's context and pump for form tests.</summary>
internal static class StandIn
{
    public const string CustomEndpoint = "http://127.0.0.1:5055/v1";
    public const string CustomKey = "sk-standin-test-key";

    public static string DataFolder
    {
        get
        {
            for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
                if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "service", "data"))) return Path.Combine(folder.FullName, "stubs", "service", "data");
            throw new DirectoryNotFoundException("stubs/service/data");
        }
    }

    /// <summary>Gives a test that drives forms what Application.Run gives the program's forms: their awaits continue on the thread
    /// that owns them. xunit runs each test on a pool thread under its own context, and Mono's WindowsFormsSynchronizationContext
    /// posts to the first thread that made a control, so a context bound to this test's thread takes the place of both.</summary>
    public static void UseFormsContext()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Control owner = new();
        _ = owner.Handle;
        SynchronizationContext.SetSynchronizationContext(new ThreadContext(owner));
    }

    private sealed class ThreadContext(Control owner) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => owner.BeginInvoke(callback, [state]);
    }

    /// <summary>Pumps messages until the condition holds, as the running program would between events.</summary>
    public static bool PumpUntil(Func<bool> condition, int seconds)
    {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        return condition();
    }
}
