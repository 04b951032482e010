/*
 * Covers sign-in. It tests joining a project by name and receiving its stored objects, and
 * replacing a live connection by signing in again. It also covers the printed errors for a wrong
 * password or an unknown project, and token checks on a fresh connection outside the plugin. On an
 * error, the server's message is printed and the connection stays down.
 */
using Rhino.Geometry;
using RhinoCollab.Plugin;

namespace RhinoCollab.Tests;

public class SignInTests(HostFixture host) : HostTest(host)
{
    [Fact]
    public void CollabConnect_joins_the_project_and_the_server_objects_arrive()
    {
        // The peer stores a line from 0 to 5 on Walls before this session connects.
        using (var peer = JoinPeer())
        {
            var line = new Curve(new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0) });
            var id = Guid.NewGuid().ToString();
            Task.Run(() => peer.Connection.SendObjectAddedAsync(new RhinoObjectData { ObjectId = id, ObjectType = "Curve", GeometryJson = line.ToJSON(null), LayerName = "Walls" })).Wait();
            Pump(() => false, 0.3);
        }

        Connect();

        Assert.True(Plugin.Connection.IsConnected);
        Assert.Equal("Tower", Plugin.Connection.CurrentProjectName);
        Assert.True(Pump(() => Doc.Objects.Count() == 1));
        var obj = Doc.Objects.Single();
        Assert.Equal(5, obj.Geometry.GetBoundingBox(true).Max.X);
        // The object arrives on a layer named Walls.
        Assert.Equal("Walls", Doc.Layers[obj.Attributes.LayerIndex].Name);

        // Signing in again replaces the connection: the old one is not left to be kicked.
        Connect();
        // One second lets the old connection's teardown take effect: the session must still be
        // connected, the document open, and no object duplicated.
        Pump(() => false, 1);
        Assert.True(Plugin.Connection.IsConnected);
        Assert.Contains(Doc, Rhino.RhinoDoc.OpenDocuments());
        Assert.Single(Doc.Objects);
    }

    [Fact]
    public void A_wrong_password_prints_the_server_error_and_stays_disconnected()
    {
        Run($"CollabConnect {Server.Url} alice@example.com wrong Tower");

        Assert.Contains("[RhinoCollab] Unknown email or wrong password.", Printed);
        Assert.False(Plugin.Connection.IsConnected);
    }

    [Fact]
    public void An_unknown_project_name_prints_the_names_there_are()
    {
        Run($"CollabConnect {Server.Url} alice@example.com alice-pass Castle");

        // The message lists the server's project names.
        Assert.Contains("[RhinoCollab] No project named \"Castle\". Projects: Tower, Bridge", Printed);
        Assert.False(Plugin.Connection.IsConnected);
    }

    [Fact]
    public void VerifyTokenAsync_accepts_a_signed_in_token_and_refuses_another()
    {
        // A fresh connection object outside the plugin; its login returns the token checked next.
        var connection = new CollabConnection();
        var login = connection.LoginAsync(Server.Url, "bob@example.com", "bob-pass").GetAwaiter().GetResult();

        Assert.Equal("bob", connection.VerifyTokenAsync(Server.Url, login.Token).GetAwaiter().GetResult().Name);
        // A token that was never issued is refused with an Exception carrying the sign-in message.
        var refused = Assert.Throws<Exception>(() => connection.VerifyTokenAsync(Server.Url, "made-up").GetAwaiter().GetResult());
        Assert.Equal("Session expired. Please sign in again.", refused.Message);
    }
}
