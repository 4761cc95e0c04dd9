/*
 * Tests OfficialService's static state and its effect on translation and the main form. One test
 * initializes the service and translates through the gateway. Another reaches the private
 * LoadIdentity by reflection. The last blocks the version through notices and presses Enter in the
 * main form. Since that state is shared, the notices are reset afterwards.
 */
using System.Reflection;

namespace TranslatorTool.Tests;

public sealed class OfficialServiceTests
{
    [Fact]
    public async Task StartRegistersDownloadsConfigAndTranslatesThroughTheGateway()
    {
        // Initialize must run before State, Models and DeviceId are read. The device id showing up
        // in the service's devices.json is what shows the registration happened.
        await OfficialService.Initialize();
        Assert.Equal("官网接口已更新 · qwen3.8-flash", OfficialService.State);
        Assert.Contains("qwen-mt-lite", OfficialService.Models);
        Assert.Contains(OfficialService.DeviceId, File.ReadAllText(Path.Combine(StandIn.DataFolder, "devices.json")));

        TranslationResult result = await new RotatingTranslator(new HttpClient()).Translate(BundledApi.CreateSettings(), "Hello", "Thai");

        // The whole result is compared at once: the translated text, the count of 1 and the model
        // name.
        Assert.Equal(new TranslationResult("[Thai] Hello", 1, "qwen3.8-flash"), result);
    }

    [Fact]
    public void AnEmptyOrUndecryptableStoredIdentityIsReplacedByOneThatIsKept()
    {
        // identity.json sits in the settings folder. The folder is created first so WriteAllText
        // does not fail when it is missing.
        string path = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(Settings.FilePath)!).FullName, "identity.json");
        MethodInfo load = typeof(OfficialService).GetMethod("LoadIdentity", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Two bad stored identities are tried: an empty file, and well-formed JSON whose encrypted
        // token is not usable.
        foreach (string stored in new[] { "", "{\"Id\":\"" + Guid.NewGuid() + "\",\"EncryptedToken\":\"AAAA\"}" })
        {
            File.WriteAllText(path, stored);
            object fresh = load.Invoke(null, null)!;
            // A second load must equal the first. This holds only if the replacement identity was
            // written back rather than made anew on each call.
            Assert.Equal(fresh, load.Invoke(null, null));
        }
    }

    [Fact]
    public void EnterInTheInputDoesNotTranslateWhileTheVersionIsBlocked()
    {
        StandIn.UseFormsContext();
        // Notices with version_enabled false put the service into its blocked state. The finally
        // block applies empty notices to undo this for other tests.
        OfficialService.ApplyNotices("{\"version_enabled\":false}");
        try
        {
            using MainForm form = new(new Settings { UseOfficialApi = true });
            form.Show();
            TextBox input = (TextBox)form.Controls.Find("input", true).Single(), output = (TextBox)form.Controls.Find("output", true).Single();
            input.Text = "Hello"; output.Text = "earlier result"; input.Focus();
            Assert.True(StandIn.PumpUntil(() => input.Focused, 10));
            // ProcessCmdKey is protected, so it is called by reflection. It receives a WM_KEYDOWN
            // message (0x0100) for key code 13 together with Keys.Enter.
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(form, [Message.Create(form.Handle, 0x0100, new IntPtr(13), IntPtr.Zero), Keys.Enter]);
            // Pumping once lets any posted translation work run before the output is checked for
            // change.
            Application.DoEvents();

            Assert.Equal("earlier result", output.Text);
        }
        finally { OfficialService.ApplyNotices("{}"); }
    }
}
