/*
 * Covers the ways a session ends and the offline period in between. Ending by command, by closing
 * the bound document, by a second sign-in elsewhere or by reconnection giving up leaves the
 * session disconnected. The document is closed too, unless the user closed it. Uploads land in the
 * server's files folder under the project id. A local snapshot in the temp folder is removed after
 * a good upload and kept after a failed one. A dropped server puts the connection into
 * reconnecting, where some edits are queued up to a limit and flushed once it rejoins.
 */
using Rhino;
using Rhino.Geometry;
using RhinoCollab.Plugin;

namespace RhinoCollab.Tests;

public class SessionEndTests(HostFixture host) : HostTest(host)
{
    /// <summary>
    /// Local snapshot path for the p-tower project. Tests that end with it still present delete it
    /// themselves.
    /// </summary>
    private static readonly string Snapshot = Path.Combine(Path.GetTempPath(), "RhinoCollab", "autosave_p-tower.3dm");
    private string Uploaded => Path.Combine(Server.DataDir, "files", "p-tower.3dm");

    /// <summary>
    /// Doc stays referenced after it is closed, so closing is judged by its absence from the open
    /// documents.
    /// </summary>
    private bool Closed() => !RhinoDoc.OpenDocuments().Contains(Doc);

    [Fact]
    public void CollabDisconnect_uploads_a_snapshot_disconnects_and_closes_the_document_once()
    {
        Connect();
        Run("Line 0,0,0 1,0,0");
        var id = Doc.Objects.Single().Id.ToString();

        RhinoApp.RunScript("CollabDisconnect", false);
        // The end sequence is started twice, by the command and by a direct call. The snapshot
        // line must still print once, and the document must close once.
        Plugin.SaveDisconnectAndClose();
        Assert.True(Pump(() => Closed() && Printed.Contains("[RhinoCollab] Upload complete.")));

        Assert.False(Plugin.Connection.IsConnected);
        Assert.Contains(id, File.ReadAllText(Uploaded));
        Assert.Single(Printed, l => l.StartsWith("[RhinoCollab] Saved local snapshot"));
        // The snapshot is removed after the upload; the check allows up to 2 seconds.
        Assert.True(Pump(() => !File.Exists(Snapshot), 2));
    }

    [Fact]
    public void Closing_the_bound_document_uploads_then_disconnects_and_closing_another_does_nothing()
    {
        Connect();
        Run("Line 0,0,0 1,0,0");

        // Closing an unrelated new document leaves the session connected.
        RhinoDoc.NewDocument().Close();
        Pump(() => false, 0.3);
        Assert.True(Plugin.Connection.IsConnected);

        Doc.Close();
        Assert.True(Pump(() => !Plugin.Connection.IsConnected && File.Exists(Uploaded)));
        // The closed document's objects are still readable, and the uploaded file holds the line's
        // id.
        Assert.Contains(Doc.Objects.Single().Id.ToString(), File.ReadAllText(Uploaded));
    }

    [Fact]
    public void A_failed_upload_on_closing_the_bound_document_is_printed()
    {
        Connect();
        // The server can't write the project's file where a folder stands.
        Directory.CreateDirectory(Uploaded);

        Doc.Close();
        Assert.True(Pump(() => !Plugin.Connection.IsConnected && Printed.Any(l => l.StartsWith("[RhinoCollab] Upload failed: "))));
        // A failed upload leaves the local snapshot in place; deleting it keeps it from reaching
        // later tests.
        Assert.True(File.Exists(Snapshot));
        File.Delete(Snapshot);
    }

    [Fact]
    public void Signing_in_again_elsewhere_kicks_this_session_which_saves_disconnects_and_closes()
    {
        Connect();

        // The same user joining again on another connection ends this session.
        using var elsewhere = Peer.Join(Server.Url, "alice", "Tower");

        Assert.True(Pump(() => Closed() && !Plugin.Connection.IsConnected && File.Exists(Uploaded)));
    }

    [Fact]
    public void A_dropped_server_is_rejoined_with_the_queued_edits_flushed_in_order()
    {
        Connect();
        Server.Stop();
        // The state turns before the Reconnecting event that prints the line.
        Assert.True(Pump(() => Printed.Contains("[RhinoCollab] Reconnecting")));

        var connection = Plugin.Connection;
        var line = new Curve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0) }).ToJSON(null);
        // Six sends are made while reconnecting. The add, transform, layer and layout are queued,
        // while the lock and camera are not, which leaves four pending.
        Task.Run(async () =>
        {
            await connection.SendObjectAddedAsync(new RhinoObjectData { ObjectId = "queued", ObjectType = "Curve", GeometryJson = line, LayerName = "Default" });
            await connection.SendTransformAsync(new TransformData { ObjectIds = new[] { "queued" }, Matrix = new double[] { 1, 0, 0, 4, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } });
            await connection.SendLayerAddedAsync(new LayerData { LayerName = "Queued", Visible = true });
            await connection.SendLayoutAddedAsync(new LayoutData { Name = "Queued", PageWidth = 10, PageHeight = 10 });
            await connection.SendLockObjectAsync("queued");
            await connection.SendCameraAsync(new CameraData { Username = "alice" });
        }).Wait();
        Assert.Equal(4, connection.PendingOpsCount);
        // Made while offline, so never mapped: the replay after the rejoin drops it.
        Doc.Objects.Add(new Curve(new[] { new Point3d(0, 0, 0), new Point3d(0, 1, 0) }), null);

        Server.Restart();
        // Connected is printed once at the first connect and once after the rejoin; the wait
        // allows 30 seconds for the restarted server.
        Assert.True(Pump(() => Printed.Count(l => l == "[RhinoCollab] Connected") == 2, 30));
        // The rejoin flushed the whole queue.
        Assert.Equal(0, connection.PendingOpsCount);
        Assert.True(Pump(() => Printed.Contains("[RhinoCollab] Reconciliation: removed 1 orphaned object(s)")));

        using var later = JoinPeer();
        var added = later.Of<RhinoObjectData>("ObjectAdded").Single(o => o.ObjectId == "queued");
        // The queued transform was applied after the queued add: the 0 to 1 line moved by 4 ends
        // at 5.
        Assert.Equal(5, ((GeometryBase)Rhino.Runtime.CommonObject.FromJSON(added.GeometryJson)).GetBoundingBox(true).Max.X);
        Assert.Contains(later.Of<LayerData>("LayerAdded"), l => l.LayerName == "Queued");
        Assert.Contains(later.Of<LayoutData>("LayoutAdded"), l => l.Name == "Queued");
        // The lock sent while offline was never replayed.
        Assert.DoesNotContain(later.Events, e => e.Name == "ObjectLocked");
    }

    [Fact]
    public void The_offline_queue_holds_at_most_500_edits()
    {
        Connect();
        Server.Stop();
        Assert.True(Pump(() => Plugin.Connection.IsReconnecting));

        Task.Run(async () =>
        {
            // Sending 501 edits leaves exactly 500 queued.
            for (var i = 0; i < 501; i++)
                await Plugin.Connection.SendAttributeChangedAsync(new AttributeChangeData { ObjectId = i.ToString() });
        }).Wait();

        Assert.Equal(500, Plugin.Connection.PendingOpsCount);
    }

    [Fact]
    public void When_reconnecting_gives_up_the_plugin_saves_disconnects_and_closes()
    {
        Connect();
        Server.Stop();

        // Reconnection gets up to 90 seconds to give up, after which a snapshot is saved, the
        // session is neither connected nor reconnecting, and the document is closed.
        Assert.True(Pump(() => Printed.Any(l => l.StartsWith("[RhinoCollab] Disconnected: ")) && Closed(), 90));
        Assert.Contains(Printed, l => l.StartsWith("[RhinoCollab] Saved local snapshot"));
        Assert.False(Plugin.Connection.IsConnected || Plugin.Connection.IsReconnecting);
        File.Delete(Snapshot);
    }

    [Fact]
    public void Chat_reaches_everyone_and_later_joiners_and_attribute_changes_reach_the_others()
    {
        // Sending chat before connecting throws instead of being queued.
        Assert.Throws<InvalidOperationException>(() => Plugin.Connection.SendChatMessageAsync("hi", "c0").GetAwaiter().GetResult());
        Connect();
        var mine = new List<ChatIncoming>();
        // The sender's own message also reaches its handler, which is why mine ends with one
        // entry.
        Plugin.Connection.ChatMessageReceived += mine.Add;
        using (var peer = JoinPeer())
        {
            Task.Run(() => Plugin.Connection.SendChatMessageAsync("hello", "c1")).Wait();
            Assert.True(Pump(() => peer.Of<ChatIncoming>("ChatMessageReceived").Any() && mine.Count == 1));
            var received = peer.Of<ChatIncoming>("ChatMessageReceived").Single();
            // The message carries the sender's name and color and the client id given when
            // sending.
            Assert.Equal(("alice", "🟢", "hello", "c1"), (received.Username, received.Color, received.Text, received.ClientId));

            Task.Run(() => Plugin.Connection.SendAttributeChangedAsync(new AttributeChangeData { ObjectId = "x", AttributeName = "Name", Value = "Door" })).Wait();
            Assert.True(Pump(() => peer.Of<AttributeChangeData>("AttributeChanged").Any(a => a.Value == "Door")));
        }
        Plugin.Connection.ChatMessageReceived -= mine.Add;

        using var later = JoinPeer();
        // The later joiner gets one ChatHistory event whose list holds the single earlier message.
        Assert.Equal("hello", later.Of<List<ChatHistoryEntry>>("ChatHistory").Single().Single().Text);
    }
}
