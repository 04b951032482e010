/*
 * Checks the shared session state other than objects: selection locks, layers, layouts, shared
 * cameras and presence. Local changes are read from what the joined peer receives. The peer's
 * sends are checked against the bound document, the overlays recorded in Doc.Views.LastDrawn, or
 * the printed lines. Changes applied from the peer must not be sent back. The panel command test
 * at the end shares the host collection without signing in.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using RhinoCollab.Plugin;

namespace RhinoCollab.Tests;

public class SessionSyncTests(HostFixture host) : HostTest(host)
{
    /// <summary>
    /// Adds two lines, 0 to 2 at y 0 and 0 to 1 at y 5. The ids come back in the document's
    /// enumeration order, and the lock-drawing test relies on the first id being the longer line.
    /// </summary>
    private string[] AddTwoLines()
    {
        Run("Line 0,0,0 2,0,0");
        Run("Line 0,5,0 1,5,0");
        return Doc.Objects.Select(o => o.Id.ToString()).ToArray();
    }

    [Fact]
    public void Selecting_locks_each_object_and_deselecting_or_a_command_end_unlocks_it()
    {
        Connect();
        using var peer = JoinPeer();
        var ids = AddTwoLines();

        Run("SelAll");
        // Selecting both locks each one under this user's name and color.
        Assert.True(Pump(() => peer.Of<LockInfo>("ObjectLocked").Count() == 2));
        Assert.Equal(ids.OrderBy(i => i), peer.Of<LockInfo>("ObjectLocked").Select(l => l.ObjectId).OrderBy(i => i));
        Assert.All(peer.Of<LockInfo>("ObjectLocked"), l => Assert.Equal(("alice", "🟢"), (l.Username, l.UserColor)));

        // Deselecting through the object itself unlocks just that object.
        Doc.Objects.FindId(Guid.Parse(ids[0])).Select(false);
        Assert.True(Pump(() => peer.Of<string>("ObjectUnlocked").SequenceEqual(new[] { ids[0] })));
        Run("SelNone");
        // SelNone releases the other, for two unlocks in all.
        Assert.True(Pump(() => peer.Of<string>("ObjectUnlocked").Count() == 2));

        // Hiding the layer deselects without a reported event: the command's end unlocks.
        Run($"SelId {ids[0]}");
        Assert.True(Pump(() => peer.Of<LockInfo>("ObjectLocked").Count() == 3));
        Run("HideLayer Default");
        Assert.True(Pump(() => peer.Of<string>("ObjectUnlocked").Count() == 3));
    }

    [Fact]
    public void Another_users_lock_is_drawn_refuses_selection_and_takes_over_a_held_one()
    {
        Connect();
        using var peer = JoinPeer();
        var ids = AddTwoLines();

        // A lock from the peer draws the locked line's box, 0,0,0 to 2,0,0, and a dot with the
        // peer's name at its middle, 1,0,0, both in the peer's color.
        Task.Run(() => peer.Connection.SendLockObjectAsync(ids[0])).Wait();
        Assert.True(Pump(() => Doc.Views.LastDrawn.Contains("dot \"bob\" at 1,0,0 #3C8CFF")));
        Assert.Contains("box 0,0,0 .. 2,0,0 #3C8CFF", Doc.Views.LastDrawn);
        Run($"SelId {ids[0]}");
        // Selecting the peer-locked object is refused, and it stays unselected.
        Assert.True(Pump(() => Doc.Objects.FindId(Guid.Parse(ids[0])).IsSelected(false) == 0));

        Run($"SelId {ids[1]}");
        Assert.True(Pump(() => peer.Of<LockInfo>("ObjectLocked").Any(l => l.ObjectId == ids[1])));
        // The peer locks an object this session already holds. The local selection is dropped and
        // a notice is printed.
        Task.Run(() => peer.Connection.SendLockObjectAsync(ids[1])).Wait();
        Assert.True(Pump(() => Doc.Objects.FindId(Guid.Parse(ids[1])).IsSelected(false) == 0));
        Assert.Contains("[RhinoCollab] 🔵 bob selected this object — releasing your selection", Printed);
    }

    [Fact]
    public void Local_layer_changes_go_out()
    {
        Connect();
        using var peer = JoinPeer();

        // Each layer change yields one event. NewLayer gives three adds and undoing the delete a
        // fourth. Color, hide, lock, rename and reparent give five modifies.
        Run("NewLayer Walls");
        Run("LayerColor Walls 255,0,0");
        Run("HideLayer Walls");
        Run("LockLayer Walls");
        Run("RenameLayer Walls Facade");
        Run("NewLayer Roof");
        // Glass is made under Facade, the renamed Walls.
        Run("NewLayer Glass Facade");
        var glass = Doc.Layers.FindByFullPath("Facade::Glass", -1);
        var layer = Doc.Layers[glass];
        // Reparenting goes through the layer table and moves Facade::Glass under Roof.
        layer.ParentLayerId = Doc.Layers[Doc.Layers.FindByFullPath("Roof", -1)].Id;
        Doc.Layers.Modify(layer, glass, true);
        Run("DeleteLayer Roof::Glass");
        Run("Undo");

        // Each change is sent from a task of its own, so they may arrive in any order.
        Assert.True(Pump(() => peer.Of<LayerData>("LayerAdded").Count() == 4 && peer.Of<LayerData>("LayerModified").Count() == 5));
        // Adds are compared sorted because their arrival order is not fixed.
        Assert.Equal(new[] { "Facade::Glass", "Roof", "Roof::Glass", "Walls" }, peer.Of<LayerData>("LayerAdded").Select(l => l.LayerName).Order());
        var modified = peer.Of<LayerData>("LayerModified").ToList();
        Assert.Contains(modified, m => m.LayerName == "Walls" && m.ColorR == 255 && m.Visible);
        // The hide goes out before the lock, so its payload is hidden but not yet locked.
        Assert.Contains(modified, m => m.LayerName == "Walls" && !m.Visible && !m.Locked);
        Assert.Contains(modified, m => m.LayerName == "Walls" && m.Locked);
        // A rename carries the old full path alongside the new one.
        Assert.Contains(modified, m => m.LayerName == "Facade" && m.OldLayerName == "Walls");
        // The reparent is sent as a modify with the new path, the new parent and the old path.
        Assert.Contains(modified, m => m.LayerName == "Roof::Glass" && m.ParentLayerName == "Roof" && m.OldLayerName == "Facade::Glass");
        Assert.Equal("Roof::Glass", peer.Of<LayerData>("LayerDeleted").Single().LayerName);
    }

    [Fact]
    public void The_other_users_layer_changes_are_applied_and_not_sent_back()
    {
        Connect();
        using var peer = JoinPeer();

        // Only the green channel is set, and the applied layer keeps that value.
        Task.Run(() => peer.Connection.SendLayerAddedAsync(new LayerData { LayerName = "Site", ColorG = 128, Visible = true })).Wait();
        Assert.True(Pump(() => Doc.Layers.FindByFullPath("Site", -1) >= 0));
        Assert.Equal(128, Doc.Layers[Doc.Layers.FindByFullPath("Site", -1)].Color.G);
        // A sub-layer comes by its full path and is named by its last part.
        Task.Run(() => peer.Connection.SendLayerAddedAsync(new LayerData { LayerName = "Site::Trees", ParentLayerName = "Site", Visible = true })).Wait();
        Assert.True(Pump(() => Doc.Layers.FindByFullPath("Site::Trees", -1) >= 0));
        Assert.Equal("Trees", Doc.Layers[Doc.Layers.FindByFullPath("Site::Trees", -1)].Name);
        // A rename inside the same parent comes as the old and new full paths.
        Task.Run(() => peer.Connection.SendLayerModifiedAsync(new LayerData { LayerName = "Site::Shrubs", OldLayerName = "Site::Trees", ParentLayerName = "Site", Visible = true })).Wait();
        Assert.True(Pump(() => Doc.Layers.FindByFullPath("Site::Shrubs", -1) >= 0));
        // Renaming the top-level layer also applies the hidden state carried in the payload.
        Task.Run(() => peer.Connection.SendLayerModifiedAsync(new LayerData { LayerName = "Plot", OldLayerName = "Site", Visible = false })).Wait();
        Assert.True(Pump(() => Doc.Layers.FindByFullPath("Plot", -1) >= 0));
        Assert.False(Doc.Layers[Doc.Layers.FindByFullPath("Plot", -1)].IsVisible);
        Task.Run(() => peer.Connection.SendLayerDeletedAsync(new LayerData { LayerName = "Plot" })).Wait();
        Assert.True(Pump(() => Doc.Layers.FindByFullPath("Plot", -1) < 0));

        Pump(() => false, 0.3);
        // No Layer event of any kind was echoed to the peer.
        Assert.DoesNotContain(peer.Events, e => e.Name.StartsWith("Layer"));
    }

    [Fact]
    public void Page_views_are_polled_out_and_the_other_users_layouts_are_applied_without_echo()
    {
        Connect();
        using var peer = JoinPeer();

        // A new layout of 420 by 297 reaches the peer through polling of the page views.
        Run("NewLayout Sheet 420,297");
        Assert.True(Pump(() => peer.Of<LayoutData>("LayoutAdded").Any(l => l.Name == "Sheet" && l.PageWidth == 420)));
        Run("ResizeLayout Sheet 297,210");
        Assert.True(Pump(() => peer.Of<LayoutData>("LayoutModified").Any(l => l.PageHeight == 210)));
        Run("CloseLayout Sheet");
        Assert.True(Pump(() => peer.Of<LayoutData>("LayoutDeleted").Any(l => l.Name == "Sheet")));

        Task.Run(() => peer.Connection.SendLayoutAddedAsync(new LayoutData { Name = "Plan", PageWidth = 100, PageHeight = 50 })).Wait();
        // Layouts from the peer become page views in the bound document, are renamed and resized
        // by their old name, and are closed on delete.
        Assert.True(Pump(() => Doc.Views.GetPageViews().Any(p => p.PageName == "Plan")));
        Task.Run(() => peer.Connection.SendLayoutModifiedAsync(new LayoutData { Name = "Plan B", OldName = "Plan", PageWidth = 200, PageHeight = 50 })).Wait();
        Assert.True(Pump(() => Doc.Views.GetPageViews().Any(p => p.PageName == "Plan B" && p.PageWidth == 200)));
        Task.Run(() => peer.Connection.SendLayoutDeletedAsync(new LayoutData { Name = "Plan B" })).Wait();
        Assert.True(Pump(() => Doc.Views.GetPageViews().Length == 0));

        // Waiting 1.2 seconds gives the polling a chance to pick up the peer's layouts. Each event
        // type must still arrive once, from the local layout only.
        Pump(() => false, 1.2);
        Assert.Single(peer.Of<LayoutData>("LayoutAdded"));
        Assert.Single(peer.Of<LayoutData>("LayoutModified"));
        Assert.Single(peer.Of<LayoutData>("LayoutDeleted"));
    }

    [Fact]
    public void Shared_cameras_go_out_and_the_others_are_drawn_until_off_or_gone()
    {
        Connect();
        var peer = JoinPeer();
        // The target is 1,2,3 and the camera 10,20,30, so the sent camera reads PosX 10 and
        // TargetZ 3.
        Doc.Views.ActiveView.ActiveViewport.SetCameraLocations(new Point3d(1, 2, 3), new Point3d(10, 20, 30));
        var bobCamera = new CameraData { Username = "bob", UserColor = "🔵", PosX = 5, PosY = 5, PosZ = 5 };
        Func<bool> bobDrawn = () => Doc.Views.LastDrawn.Contains("dot \"bob\" at 5,5,5 #3C8CFF");

        // Toggling returns the new state, here on.
        Assert.True(Plugin.ToggleCameras());
        // At least two updates arrive within 3 seconds; the first is this session's own camera.
        Assert.True(Pump(() => peer.Of<CameraData>("CameraUpdated").Count() >= 2, 3));
        var mine = peer.Of<CameraData>("CameraUpdated").First();
        Assert.Equal(("alice", 10.0, 3.0), (mine.Username, mine.PosX, mine.TargetZ));

        Task.Run(() => peer.Connection.SendCameraAsync(bobCamera)).Wait();
        Assert.True(Pump(bobDrawn));
        // The peer's camera is drawn as a dot at its position and a line to its target, the origin
        // because no target was given.
        Assert.Contains("line 5,5,5 .. 0,0,0 #3C8CFF", Doc.Views.LastDrawn);
        // With sharing off, other cameras are no longer drawn after the next redraw.
        Assert.False(Plugin.ToggleCameras());
        Doc.Views.Redraw();
        Assert.False(bobDrawn());

        Assert.True(Plugin.ToggleCameras());
        Task.Run(() => peer.Connection.SendCameraAsync(bobCamera)).Wait();
        Assert.True(Pump(bobDrawn));
        // Once the peer leaves, its camera is no longer drawn. The next toggle turns sharing off,
        // since it was on.
        peer.Dispose();
        Assert.True(Pump(() => !bobDrawn()));
        Assert.False(Plugin.ToggleCameras());
    }

    [Fact]
    public void Presence_follows_joins_and_leaves_and_CollabStatus_prints_it()
    {
        // Before connecting, CollabStatus still prints a status line.
        Run("CollabStatus");
        Assert.Contains("  Status: Disconnected", Printed);

        Connect();
        var peer = JoinPeer();
        Assert.True(Pump(() => Plugin.Connection.OnlineUsers.Any(u => u.Username == "bob")));
        // This session's identity is read from the connection after joining.
        Assert.Equal(("alice", "🟢"), (Plugin.Connection.MyIdentity!.Username, Plugin.Connection.MyIdentity.Color));
        var mark = HostFixture.Output.Mark;
        Run("CollabStatus");
        var status = HostFixture.Output.Since(mark);
        // Seven lines from the status line on: status, project id, own identity, a blank, the user
        // count, and one line per user with own entry marked.
        Assert.Equal(new[] { "  Status: Connected", "  Project: p-tower", "  You: 🟢 alice", "", "  Online users (2):", "    🟢 (•‿•) alice (you)", "    🔵 (^_^) bob" },
            status.SkipWhile(l => !l.StartsWith("  Status")).Take(7));

        peer.Dispose();
        Assert.True(Pump(() => Plugin.Connection.OnlineUsers.Count == 0));
    }
}

/// <summary>
/// Opens and closes the panel directly, with no session.
/// </summary>
[Collection("host")]
public class PanelCommandTests
{
    [Fact]
    public void CollabPanel_toggles_the_panel_and_RhinoCollab_and_OpenPanel_open_it()
    {
        var id = CollabPanelControl.PanelId;
        // The panel is opened first, so the first CollabPanel closes it and the second reopens it.
        Panels.OpenPanel(id);

        RhinoApp.RunScript("CollabPanel", false);
        Assert.False(Panels.IsPanelVisible(id));
        RhinoApp.RunScript("CollabPanel", false);
        Assert.True(Panels.IsPanelVisible(id));

        foreach (var name in new[] { "RhinoCollab", "OpenPanel" })
        {
            // Each command starts from a closed panel, because both commands only open it.
            Panels.ClosePanel(id);
            RhinoApp.RunScript(name, false);
            Assert.True(Panels.IsPanelVisible(id));
        }
    }
}
