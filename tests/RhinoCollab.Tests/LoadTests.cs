/*
 * Checks through the shared host collection that the plugin's instance is the one loaded, that it
 * printed its load line and opened its panel, and that its five commands are all known.
 */
using Rhino;
using Rhino.UI;
using RhinoCollab.Plugin;

namespace RhinoCollab.Tests;

[Collection("host")]
public class LoadTests(HostFixture host)
{
    [Fact]
    public void The_host_loads_the_plugin_registers_its_commands_and_opens_the_panel()
    {
        Assert.Same(RhinoCollabPlugin.Instance, host.Plugin);
        Assert.Contains("[RhinoCollab] Plugin loaded.", HostFixture.Output.Since(0));
        Assert.True(Panels.IsPanelVisible(CollabPanelControl.PanelId));

        // Only lines printed after the mark are checked. The 200 ms run gives the scripted
        // commands time to print.
        var mark = HostFixture.Output.Mark;
        foreach (var name in new[] { "CollabStatus", "CollabPanel", "RhinoCollab", "OpenPanel", "CollabDisconnect" })
            RhinoApp.RunScript(name, false);
        RhinoHost.Run(TimeSpan.FromMilliseconds(200));
        Assert.DoesNotContain(HostFixture.Output.Since(mark), line => line.StartsWith("Unknown command"));
        Assert.Contains("  Status: Disconnected", HostFixture.Output.Since(mark));
    }
}
