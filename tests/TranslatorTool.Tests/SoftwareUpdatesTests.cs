/*
 * Checks that SoftwareUpdates.Download enforces the SHA-256 digest from the release manifest. A
 * valid release must download with a matching digest. Changing the version and digest with a
 * record copy must make Download throw InvalidDataException and leave no temp file for that
 * version.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TranslatorTool.Tests;

public sealed class SoftwareUpdatesTests
{
    private static async Task<SoftwareUpdates.Release> Manifest()
    {
        using HttpClient client = new();
        // Case-insensitive matching lets JSON keys that differ only in letter case fill the
        // record's properties.
        return JsonSerializer.Deserialize<SoftwareUpdates.Release>(await client.GetStringAsync("https://app.service-host.example/update.php?version=1.6.10"),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    [Fact]
    public async Task TheOfferedInstallerIsDownloadedAndMatchesItsDigest()
    {
        SoftwareUpdates.Release release = await Manifest();
        Assert.True(SoftwareUpdates.Valid(release));

        string path = await SoftwareUpdates.Download(release);

        using (FileStream file = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            Assert.Equal(release.Sha256.ToLowerInvariant(), string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2"))));
        File.Delete(path);
    }

    [Fact]
    public async Task AnInstallerWithTheWrongDigestIsRefusedAndDeleted()
    {
        // The record copy changes the version, so any temp file gets a distinct name, and replaces
        // the digest with a wrong one.
        SoftwareUpdates.Release release = (await Manifest()) with { Version = "9.9.9", Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidDataException>(() => SoftwareUpdates.Download(release));

        // No temp file for that version may remain after the refusal.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "AITranslator-9.9.9*"));
    }
}
