/*
 * Checks that a shown main window with auto-collapse on hides itself after its idle time, leaving
 * a visible edge icon. RestoreFromEdge must show it again.
 */
namespace TranslatorTool.Tests;

public sealed class IdleCollapseTests
{
    [Fact]
    public void AVisibleIdleWindowCollapsesToTheEdgeIcon()
    {
        StandIn.UseFormsContext();
        using MainForm form = new(new Settings { AutoCollapse = true, CollapseIdleSeconds = 5 });
        form.Show();

        // A 10-second pump limit leaves room for the 5-second idle setting.
        Assert.True(StandIn.PumpUntil(() => !form.Visible, 10));
        Assert.Contains(Application.OpenForms.Cast<Form>(), open => open is EdgeIconForm && open.Visible);
        form.RestoreFromEdge();
        Assert.True(form.Visible);
    }
}
