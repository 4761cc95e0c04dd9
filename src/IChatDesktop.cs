namespace TranslatorTool;

/// <summary>The desktop a translation is sent into: windows, clipboard and keys.</summary>
internal interface IChatDesktop
{
    nint Foreground { get; }
    bool IsExternal(nint window);
    void Copy(string text);
    /// <summary>Keys in SendKeys syntax, e.g. "^v".</summary>
    void Keys(string keys);
    Task Wait(int milliseconds, CancellationToken token);
    bool Restore(nint window);
}
