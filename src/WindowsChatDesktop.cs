using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TranslatorTool;

/// <summary>The Windows desktop: user32 for windows, the clipboard, and SendKeys for keys.</summary>
internal sealed class WindowsChatDesktop : IChatDesktop
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetForegroundWindow(nint window);

    public nint Foreground => GetForegroundWindow();

    /// <summary>Only another process's window can be the chat; the translator's own windows never are.</summary>
    public bool IsExternal(nint window)
    {
        if (window == 0 || GetWindowThreadProcessId(window, out uint process) == 0) return false;
        using Process self = Process.GetCurrentProcess();
        return process != (uint)self.Id;
    }

    public void Copy(string text) => Clipboard.SetText(text, TextDataFormat.UnicodeText);

    public void Keys(string keys) => SendKeys.SendWait(keys);

    public Task Wait(int milliseconds, CancellationToken token) => Task.Delay(milliseconds, token);

    /// <summary>SetForegroundWindow can be refused, so the foreground is read back to tell.</summary>
    public bool Restore(nint window) => SetForegroundWindow(window) && GetForegroundWindow() == window;
}
