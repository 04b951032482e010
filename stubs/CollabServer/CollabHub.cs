// Stand-in for the collaboration server's live hub: presence, the project's replay on join, and
// every edit stored and passed on to the others in the project.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Rhino.Geometry;
using Rhino.Runtime;

namespace CollabServer;

public class CollabHub(Store store) : Hub
{
    private static readonly string[] Colors = { "🟢", "🔵", "🟡", "🟣", "🟠", "🔴", "⚪", "🟤" };
    private static readonly string[] Kaomoji = { "(•‿•)", "(^_^)", "(o_o)", "(>_<)", "(¬‿¬)", "(=^.^=)", "(*_*)", "(~_~)" };

    private SeedUser User => (SeedUser)Context.GetHttpContext()!.Items["user"]!;

    private Session? Me
    {
        get { lock (store.Sync) return store.Sessions.GetValueOrDefault(Context.ConnectionId); }
    }

    private IClientProxy Others(Session me) => Clients.OthersInGroup(me.ProjectId);

    public async Task JoinProject(string projectId, string username)
    {
        await Leave();
        Session me;
        List<Session> kicked, present;
        var replay = new List<(string Method, object?[] Args)>();
        lock (store.Sync)
        {
            var inProject = store.Sessions.Values.Where(s => s.ProjectId == projectId).ToList();
            kicked = inProject.Where(s => s.User.Id == User.Id).ToList();
            present = inProject.Except(kicked).ToList();
            var index = Enumerable.Range(0, Colors.Length).FirstOrDefault(i => present.All(s => (string?)s.Info["color"] != Colors[i]));
            var info = new JsonObject { ["username"] = User.Name, ["color"] = Colors[index], ["kaomoji"] = Kaomoji[index] };
            me = new Session(Context.ConnectionId, User, projectId, info);
            store.Sessions[Context.ConnectionId] = me;

            var project = store.Project(projectId);
            replay.AddRange(project.Layers.Select(l => ("LayerAdded", new object?[] { l.DeepClone() })));
            replay.AddRange(project.Objects.Values.Select(o => ("ObjectAdded", new object?[] { o.DeepClone() })));
            replay.AddRange(project.Layouts.Select(l => ("LayoutAdded", new object?[] { l.DeepClone() })));
            replay.AddRange(store.ProjectLocks(projectId).Values
                .Where(l => kicked.All(k => k.ConnectionId != l.ConnectionId))
                .Select(l => ("ObjectLocked", new object?[] { l.Info.DeepClone() })));
            replay.Add(("ChatHistory", new object?[] { new JsonArray(project.Chat.Select(c => (JsonNode)c.DeepClone()).ToArray()) }));
            replay.AddRange(present.Select(s => ("UserJoined", new object?[] { s.Info.DeepClone() })));
        }

        foreach (var old in kicked)
        {
            await Clients.Client(old.ConnectionId).SendAsync("SessionKicked", "Signed in from another session.");
            await Groups.RemoveFromGroupAsync(old.ConnectionId, projectId);
            await Release(old);
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, projectId);
        await Clients.Caller.SendAsync("UserIdentity", me.Info.DeepClone());
        foreach (var (method, args) in replay)
            await Clients.Caller.SendCoreAsync(method, args);
        await Clients.Caller.SendAsync("JoinedProject", projectId);
        await Others(me).SendAsync("UserJoined", me.Info.DeepClone());
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await Leave();
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Takes this connection out of its project: its locks are released and the others get UserLeft.</summary>
    private async Task Leave()
    {
        var me = Me;
        if (me == null) return;
        await Release(me);
        await Groups.RemoveFromGroupAsync(me.ConnectionId, me.ProjectId);
        await Others(me).SendAsync("UserLeft", me.Info.DeepClone());
    }

    private async Task Release(Session session)
    {
        List<string> released;
        lock (store.Sync)
        {
            store.Sessions.Remove(session.ConnectionId);
            var locks = store.ProjectLocks(session.ProjectId);
            released = locks.Where(l => l.Value.ConnectionId == session.ConnectionId).Select(l => l.Key).ToList();
            foreach (var id in released) locks.Remove(id);
        }
        foreach (var id in released)
            await Clients.Group(session.ProjectId).SendAsync("ObjectUnlocked", id);
    }

    /// <summary>Runs the change on the caller's project under the store's lock and saves it.</summary>
    private Session? Change(Action<ProjectState, Session> change)
    {
        var me = Me;
        if (me == null) return null;
        lock (store.Sync)
        {
            change(store.Project(me.ProjectId), me);
            store.Save();
        }
        return me;
    }

    private async Task Keep(string method, JsonObject data, Action<ProjectState, Session> change)
    {
        var me = Change(change);
        if (me != null) await Others(me).SendAsync(method, data);
    }

    public Task ObjectAdded(JsonObject data) => Keep("ObjectAdded", data, (p, _) => p.Objects[(string)data["objectId"]!] = (JsonObject)data.DeepClone());

    public Task ObjectModified(JsonObject data) => Keep("ObjectModified", data, (p, _) => p.Objects[(string)data["objectId"]!] = (JsonObject)data.DeepClone());

    public async Task ObjectDeleted(string objectId)
    {
        var me = Change((p, s) =>
        {
            p.Objects.Remove(objectId);
            store.ProjectLocks(s.ProjectId).Remove(objectId);
        });
        if (me != null) await Others(me).SendAsync("ObjectDeleted", objectId, me.Info.DeepClone());
    }

    /// <summary>Goes to the others and moves the stored geometry, so a later joiner gets the moved object.</summary>
    public Task ObjectsTransformed(JsonObject data) => Keep("ObjectsTransformed", data, (p, _) =>
    {
        var m = data["matrix"]!.AsArray().Select(v => (double)v!).ToArray();
        var xform = new Transform
        {
            M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
            M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15],
        };
        foreach (var id in data["objectIds"]!.AsArray().Select(v => (string)v!))
        {
            if (!p.Objects.TryGetValue(id, out var obj)) continue;
            var geometry = (GeometryBase)CommonObject.FromJSON((string)obj["geometryJson"]!);
            geometry.Transform(xform);
            obj["geometryJson"] = geometry.ToJSON(null);
        }
    });

    public async Task LockObject(string objectId)
    {
        var me = Me;
        if (me == null) return;
        var info = new JsonObject { ["objectId"] = objectId, ["username"] = me.Info["username"]!.DeepClone(), ["userColor"] = me.Info["color"]!.DeepClone() };
        lock (store.Sync) store.ProjectLocks(me.ProjectId)[objectId] = (me.ConnectionId, info);
        await Others(me).SendAsync("ObjectLocked", info.DeepClone());
    }

    /// <summary>Only the connection that holds the lock releases it.</summary>
    public async Task UnlockObject(string objectId)
    {
        var me = Me;
        if (me == null) return;
        lock (store.Sync)
        {
            var locks = store.ProjectLocks(me.ProjectId);
            if (!locks.TryGetValue(objectId, out var held) || held.ConnectionId != me.ConnectionId) return;
            locks.Remove(objectId);
        }
        await Others(me).SendAsync("ObjectUnlocked", objectId);
    }

    /// <summary>
    /// Layers and layouts are found by name, or by the old name on a rename: an add keeps one that
    /// is already there. What goes on carries the sender.
    /// </summary>
    private Task Named(string method, JsonObject data, string nameKey, string oldNameKey, Func<ProjectState, List<JsonObject>> list) =>
        Keep(method, data, (p, me) =>
        {
            data["username"] = me.Info["username"]!.DeepClone();
            data["userColor"] = me.Info["color"]!.DeepClone();
            var items = list(p);
            var name = (string?)data[oldNameKey] ?? (string?)data[nameKey];
            var index = items.FindIndex(i => (string?)i[nameKey] == name);
            if (method.EndsWith("Deleted")) { if (index >= 0) items.RemoveAt(index); }
            else if (index < 0) items.Add((JsonObject)data.DeepClone());
            else if (method.EndsWith("Modified")) items[index] = (JsonObject)data.DeepClone();
        });

    public Task LayerAdded(JsonObject data) => Named("LayerAdded", data, "layerName", "layerName", p => p.Layers);
    public Task LayerModified(JsonObject data) => Named("LayerModified", data, "layerName", "oldLayerName", p => p.Layers);
    public Task LayerDeleted(JsonObject data) => Named("LayerDeleted", data, "layerName", "layerName", p => p.Layers);
    public Task LayoutAdded(JsonObject data) => Named("LayoutAdded", data, "name", "name", p => p.Layouts);
    public Task LayoutModified(JsonObject data) => Named("LayoutModified", data, "name", "oldName", p => p.Layouts);
    public Task LayoutDeleted(JsonObject data) => Named("LayoutDeleted", data, "name", "name", p => p.Layouts);

    public async Task CameraUpdated(JsonObject data)
    {
        if (Me is { } me) await Others(me).SendAsync("CameraUpdated", data);
    }

    public async Task AttributeChanged(JsonObject data)
    {
        if (Me is { } me) await Others(me).SendAsync("AttributeChanged", data);
    }

    /// <summary>Kept for the history and sent to everyone in the project, the sender too.</summary>
    public async Task ChatMessage(string text, string clientMessageId)
    {
        JsonObject message = null!;
        var me = Change((p, s) =>
        {
            message = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["clientId"] = clientMessageId,
                ["username"] = s.Info["username"]!.DeepClone(),
                ["color"] = s.Info["color"]!.DeepClone(),
                ["text"] = text,
                ["sentAt"] = DateTime.UtcNow.ToString("O"),
            };
            p.Chat.Add((JsonObject)message.DeepClone());
        });
        if (me != null) await Clients.Group(me.ProjectId).SendAsync("ChatMessageReceived", message);
    }
}
