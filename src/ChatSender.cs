namespace TranslatorTool;

/// <summary>Pastes a translation into the chat window in front and presses Enter.</summary>
internal sealed class ChatSender(IChatDesktop desktop)
{
    public async Task Send(string text, bool switchWindow, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (switchWindow)
        {
            desktop.Keys("%{TAB}");
            // Alt+Tab takes a moment before the previous window is really in front.
            await desktop.Wait(500, token);
        }
        nint chat = desktop.Foreground;
        // ChatSender has no settings, so the system language (the default UI language) picks the reason.
        if (!desktop.IsExternal(chat)) throw new InvalidOperationException(UiText.Choose(new Settings(), "前台没有其他程序的聊天窗口，未发送", "No other program's chat window is in front, so nothing was sent", "ไม่มีหน้าต่างแชทของโปรแกรมอื่นอยู่ด้านหน้า จึงไม่ได้ส่ง"));
        desktop.Copy(text);
        desktop.Keys("^v");
        await desktop.Wait(200, token);
        // Enter goes only to the window that got the paste; anywhere else it could send something else.
        if (desktop.Foreground != chat) throw new InvalidOperationException("SEND_FOCUS_CHANGED");
        desktop.Keys("{ENTER}");
    }
}
