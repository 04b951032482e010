/*
 * Drives object edits both ways between the plugin's bound document and a second joined user.
 * Commands run locally, and the peer's received events are read back by name and payload type. In
 * the other direction the peer sends adds, edits, deletes and transforms, and the host is pumped
 * until the document reflects them. Pumping with a never-true predicate waits out a fixed time, so
 * any stray echo can arrive before its absence is asserted. Geometry is compared by the largest X
 * of its bounding box, so a line from 0 to L reads as L.
 */
using Rhino.Geometry;
using RhinoCollab.Plugin;

namespace RhinoCollab.Tests;

public class ObjectSyncTests(HostFixture host) : HostTest(host)
{
    /// <summary>
    /// Builds the payload for a line along X from the origin to the given length, as curve JSON
    /// with an optional layer name. The id is used as given, so a test can find the object in the
    /// document by it.
    /// </summary>
    private static RhinoObjectData Line(string id, double length, string? layer = null) => new()
    {
        ObjectId = id,
        ObjectType = "Curve",
        GeometryJson = new Curve(new[] { new Point3d(0, 0, 0), new Point3d(length, 0, 0) }).ToJSON(null),
        LayerName = layer,
    };

    private static double MaxX(GeometryBase geometry) => geometry.GetBoundingBox(true).Max.X;
    /// <summary>
    /// Parses the payload's geometry JSON back into geometry before measuring it, so Line(id, 6)
    /// gives 6.
    /// </summary>
    private static double MaxX(RhinoObjectData data) => MaxX((GeometryBase)Rhino.Runtime.CommonObject.FromJSON(data.GeometryJson));

    [Fact]
    public void Local_adds_edits_layer_changes_deletes_and_undeletes_reach_the_other_user()
    {
        Connect();
        using var peer = JoinPeer();

        Run("Line 0,0,0 3,0,0");
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectAdded").Any()));
        var added = peer.Of<RhinoObjectData>("ObjectAdded").Single();
        var id = Doc.Objects.Single().Id.ToString();
        // The new line sits on the Default layer and runs from 0 to 3, so its largest X is 3.
        Assert.Equal((id, "Curve", "Default", 3.0), (added.ObjectId, added.ObjectType, added.LayerName, MaxX(added)));

        Run($"SelId {id}");
        // Moving the start to 8,0,0 makes the line run from 8 back to 3, so the modified payload's
        // largest X is 8.
        Run("SetStart 8,0,0");
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectModified").Any(m => MaxX(m) == 8)));
        Run("NewLayer Walls");
        // Creates Glass under Walls, so the object's full layer path becomes Walls::Glass once it
        // is moved there.
        Run("NewLayer Glass Walls");
        Run("ChangeLayer Walls::Glass");
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectModified").Any(m => m.LayerName == "Walls::Glass" && m.ObjectId == id)));

        Run("Delete");
        Assert.True(Pump(() => peer.Of<string>("ObjectDeleted").Contains(id)));
        // Undoing the delete restores the object under the same id, which the peer sees as a
        // second ObjectAdded for it.
        Run("Undo");
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectAdded").Count(a => a.ObjectId == id) == 2));
    }

    [Fact]
    public void Deleting_an_object_someone_else_locked_is_not_sent()
    {
        Connect();
        using var peer = JoinPeer();
        Run("Line 0,0,0 1,0,0");
        var obj = Doc.Objects.Single();
        // The send runs on a pool thread and is waited on, so it has completed before the test
        // looks for the lock being drawn.
        Task.Run(() => peer.Connection.SendLockObjectAsync(obj.Id.ToString())).Wait();
        Assert.True(Pump(() => Doc.Views.LastDrawn.Any(d => d.StartsWith("dot \"bob\""))));

        // The delete still happens locally, as the empty document shows, but nothing goes out for
        // an object the peer has locked.
        Doc.Objects.Delete(obj);
        Pump(() => false, 0.5);

        Assert.Empty(Doc.Objects);
        Assert.Empty(peer.Of<string>("ObjectDeleted"));
    }

    [Fact]
    public void The_other_users_adds_modifies_and_deletes_are_applied_and_not_sent_back()
    {
        Connect();
        using var peer = JoinPeer();
        var id = Guid.NewGuid();
        // Another document is active: the changes still go to the bound one.
        Rhino.RhinoDoc.NewDocument();

        // The object lands on the layer named in its payload, Roof, which was never made locally.
        Task.Run(() => peer.Connection.SendObjectAddedAsync(Line(id.ToString(), 2, "Roof"))).Wait();
        Assert.True(Pump(() => Doc.Objects.FindId(id) != null));
        Assert.Equal("Roof", Doc.Layers[Doc.Objects.FindId(id).Attributes.LayerIndex].Name);

        Task.Run(() => peer.Connection.SendObjectModifiedAsync(Line(id.ToString(), 6, "Roof"))).Wait();
        // The modified payload replaces the geometry, so the line now ends at 6.
        Assert.True(Pump(() => MaxX(Doc.Objects.FindId(id).Geometry) == 6));

        Task.Run(() => peer.Connection.SendObjectDeletedAsync(id.ToString())).Wait();
        Assert.True(Pump(() => Doc.Objects.FindId(id) == null));
        Pump(() => false, 0.3);
        // None of the three applied changes was sent back to the peer as an event of its own.
        Assert.DoesNotContain(peer.Events, e => e.Name is "ObjectAdded" or "ObjectModified" or "ObjectDeleted");
    }

    [Fact]
    public void A_move_is_sent_as_one_transform_and_a_later_joiner_gets_the_moved_object()
    {
        Connect();
        // No using here: the peer is disposed by hand midway, so that a later joiner can be
        // checked against the server's stored state.
        var peer = JoinPeer();
        Run("Line 0,0,0 1,0,0");
        var id = Doc.Objects.Single().Id;
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectAdded").Any()));

        Run($"SelId {id}");
        Run("Move 10,0,0");
        Assert.True(Pump(() => peer.Of<TransformData>("ObjectsTransformed").Any()));
        var move = peer.Of<TransformData>("ObjectsTransformed").Single();
        Assert.Equal(new[] { id.ToString() }, move.ObjectIds);
        // The matrix is listed row by row, with the 10 at the end of the first row: a translation
        // by 10 along X. No ObjectModified is sent alongside it.
        Assert.Equal(new double[] { 1, 0, 0, 10, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, move.Matrix);
        Assert.Empty(peer.Of<RhinoObjectData>("ObjectModified"));

        peer.Dispose();
        using var later = JoinPeer();
        // The later joiner's replay carries the moved geometry: the 0 to 1 line shifted by 10 ends
        // at 11.
        Assert.Equal(11, MaxX(later.Of<RhinoObjectData>("ObjectAdded").Single()));

        var up = Transform.Translation(0, 0, 7);
        // The sixteen entries are listed row by row, the same order the outgoing matrix used.
        Task.Run(() => later.Connection.SendTransformAsync(new TransformData { ObjectIds = new[] { id.ToString() }, Matrix = new[] { up.M00, up.M01, up.M02, up.M03, up.M10, up.M11, up.M12, up.M13, up.M20, up.M21, up.M22, up.M23, up.M30, up.M31, up.M32, up.M33 } })).Wait();
        // Applied on this side, the lift of 7 along Z puts the line's lowest Z at 7.
        Assert.True(Pump(() => Doc.Objects.FindId(id).Geometry.GetBoundingBox(true).Min.Z == 7));
    }

    [Fact]
    public void A_copy_goes_out_as_adds_and_a_command_that_adds_and_moves_sends_no_transform()
    {
        Connect();
        using var peer = JoinPeer();
        Run("Line 0,0,0 1,0,0");
        var original = Doc.Objects.Single();
        Run($"SelId {original.Id}");

        Run("Copy 0,5,0");
        // The original line and its copy make two adds in all.
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectAdded").Count() == 2));

        // One command whose events are a move and an add, ended by the next command's end.
        Doc.Objects.TransformObjects(new[] { original }, Transform.Translation(1, 0, 0), false);
        Doc.Objects.Add(new Curve(new[] { new Point3d(0, 9, 0), new Point3d(1, 9, 0) }), null);
        // Running List ends the preceding API-made edits as one command. The count of 3 is the two
        // earlier adds plus the new curve, and the move of the original yields no
        // ObjectsTransformed.
        Run("List");
        Assert.True(Pump(() => peer.Of<RhinoObjectData>("ObjectAdded").Count() == 3));
        Pump(() => false, 0.3);
        Assert.Empty(peer.Of<TransformData>("ObjectsTransformed"));
    }

    [Fact]
    public void Joining_replays_the_server_objects_and_a_rejoin_adds_no_duplicates()
    {
        // The peer seeds the server with two lines before this session connects, then leaves.
        using (var peer = JoinPeer())
        {
            Task.Run(() => peer.Connection.SendObjectAddedAsync(Line(Guid.NewGuid().ToString(), 1))).Wait();
            Task.Run(() => peer.Connection.SendObjectAddedAsync(Line(Guid.NewGuid().ToString(), 2))).Wait();
            Pump(() => false, 0.3);
        }

        Connect();
        Assert.True(Pump(() => Doc.Objects.Count() == 2));
        // Disconnecting and connecting again causes a second replay of the same two stored
        // objects.
        Task.Run(() => Plugin.Connection.DisconnectAsync()).Wait();
        Connect();
        Pump(() => false, 0.5);

        // Two replays have run, one per connect, yet the document still holds only the two server
        // objects.
        Assert.Equal(2, Doc.Objects.Count());
        Assert.Equal(2, Replays);
    }
}
