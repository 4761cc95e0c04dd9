namespace TranslatorTool.Tests;

public sealed class OfficialServiceTests
{
    [Fact]
    public async Task StartRegistersDownloadsConfigAndTranslatesThroughTheGateway()
    {
        await OfficialService.Initialize();
        Assert.Equal("官网接口已更新 · qwen3.8-flash", OfficialService.State);
        Assert.Contains("qwen-mt-lite", OfficialService.Models);
        Assert.Contains(OfficialService.DeviceId, File.ReadAllText(Path.Combine(StandIn.DataFolder, "devices.json")));

        TranslationResult result = await new RotatingTranslator(new HttpClient()).Translate(BundledApi.CreateSettings(), "Hello", "Thai");

        Assert.Equal(new TranslationResult("[Thai] Hello", 1, "qwen3.8-flash"), result);
    }
}
