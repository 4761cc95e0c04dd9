using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TranslatorTool;

/// <summary>Offers, downloads, verifies and starts releases from the official update manifest.</summary>
internal static class SoftwareUpdates
{
    internal sealed record Release(string Version, string Url, string Sha256, string Notes);

    // The installer download shares this client, so the timeout allows for a large file.
    static readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static bool Newer(string version)
    {
        // Missing parts count as 0, so "1.6.10" equals the four-part assembly version 1.6.10.0.
        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return Version.TryParse(version, out Version? parsed) && Full(parsed) > Full(typeof(SoftwareUpdates).Assembly.GetName().Version!);
    }

    // Only the official host over https may supply an installer, and only with a full SHA-256 to check it against.
    public static bool Valid(Release release)
        => Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "app.service-host.example"
           && release.Sha256 is { Length: 64 } digest && digest.All(Uri.IsHexDigit);

    public static async Task Check(Form owner, bool required, bool interactive)
    {
        Settings settings = Settings.Load();
        string title = UiText.Choose(settings, "软件更新", "Software update", "อัปเดตซอฟต์แวร์");
        void Say(string text, MessageBoxIcon icon) => MessageBox.Show(owner, text, title, MessageBoxButtons.OK, icon);
        void Unreadable() { if (interactive) Say(UiText.Choose(settings, "无法读取更新信息，请稍后重试。", "Could not read the update information. Please retry later.", "อ่านข้อมูลอัปเดตไม่ได้ กรุณาลองภายหลัง"), MessageBoxIcon.Warning); }
        Release release;
        try
        {
            using HttpResponseMessage response = await client.GetAsync("https://app.service-host.example/update.php?version=" + Uri.EscapeDataString("1.6.10"));
            response.EnsureSuccessStatusCode();
            release = JsonSerializer.Deserialize<Release>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException();
        }
        catch
        {
            Unreadable();
            return;
        }
        if (!Newer(release.Version))
        {
            if (interactive) Say(UiText.Choose(settings, "已是最新版本。", "You have the latest version.", "คุณใช้เวอร์ชันล่าสุดแล้ว"), MessageBoxIcon.Information);
            return;
        }
        // A Store install is updated by the Store itself; an installer would not replace the package.
        if (DistributionChannel.IsStore)
        {
            Say(UiText.Choose(settings, $"新版本 {release.Version} 已发布，请通过 Microsoft Store 更新。\n\n{release.Notes}", $"Version {release.Version} is available. Update it from the Microsoft Store.\n\n{release.Notes}", $"มีเวอร์ชัน {release.Version} แล้ว กรุณาอัปเดตจาก Microsoft Store\n\n{release.Notes}"), MessageBoxIcon.Information);
            return;
        }
        if (!Valid(release))
        {
            Unreadable();
            return;
        }
        string question = required
            ? UiText.Choose(settings, $"此版本已停用，需要更新后才能继续使用。\n\n新版本 {release.Version}：\n{release.Notes}\n\n现在下载并安装吗？", $"This version no longer works and must be updated.\n\nVersion {release.Version}:\n{release.Notes}\n\nDownload and install it now?", $"เวอร์ชันนี้ใช้งานไม่ได้แล้ว ต้องอัปเดตก่อน\n\nเวอร์ชัน {release.Version}:\n{release.Notes}\n\nดาวน์โหลดและติดตั้งตอนนี้หรือไม่?")
            : UiText.Choose(settings, $"发现新版本 {release.Version}：\n{release.Notes}\n\n现在下载并安装吗？", $"Version {release.Version} is available:\n{release.Notes}\n\nDownload and install it now?", $"มีเวอร์ชันใหม่ {release.Version}:\n{release.Notes}\n\nดาวน์โหลดและติดตั้งตอนนี้หรือไม่?");
        if (MessageBox.Show(owner, question, title, MessageBoxButtons.YesNo, required ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { Process.Start(await Download(release)); }
        catch (InvalidDataException)
        {
            Say(UiText.Choose(settings, "下载的安装程序校验失败，已删除。", "The downloaded installer failed its SHA-256 check and was deleted.", "ตัวติดตั้งที่ดาวน์โหลดไม่ผ่านการตรวจ SHA-256 และถูกลบแล้ว"), MessageBoxIcon.Error);
            return;
        }
        catch (Exception ex)
        {
            Say(UiText.Choose(settings, "更新失败：", "Update failed: ", "อัปเดตไม่สำเร็จ: ") + ex.Message, MessageBoxIcon.Error);
            return;
        }
        // The installer replaces the running files, so the program gets out of its way.
        Application.Exit();
    }

    /// <summary>Downloads the installer to a temporary file and returns its path once its SHA-256 matches.</summary>
    internal static async Task<string> Download(Release release)
    {
        string path = Path.Combine(Path.GetTempPath(), "AITranslator-" + release.Version + Path.GetExtension(new Uri(release.Url).AbsolutePath));
        using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using FileStream file = File.Create(path);
            await response.Content.CopyToAsync(file);
        }
        string digest;
        using (FileStream file = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) digest = Convert.ToHexString(sha.ComputeHash(file));
        // A mismatching file is never left behind where it could be started by hand.
        if (!digest.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(path); throw new InvalidDataException("SHA-256 mismatch"); }
        return path;
    }
}

internal static class DistributionChannel
{
    // Store packages are installed beneath a WindowsApps folder, which no other install uses.
    public static bool IsStore => AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        .Any(part => part.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
}
