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

    /// <summary>Gives a test that drives forms the Windows Forms context that Application.Run gives the program's forms, so their awaits
    /// continue on the UI thread (xunit runs each test under its own context).</summary>
    public static void UseFormsContext() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    /// <summary>Pumps messages until the condition holds, as the running program would between events.</summary>
    public static bool PumpUntil(Func<bool> condition, int seconds)
    {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        return condition();
    }
}
