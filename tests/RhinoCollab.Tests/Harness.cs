using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rhino;
using RhinoCollab.Plugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoCollab.Tests;

/// <summary>Records each line written to standard output, where RhinoApp.WriteLine writes.</summary>
public sealed class OutputLog(TextWriter inner) : TextWriter
{
    /// <summary>
    /// Holds completed lines, without their line endings. It is also the lock for every member, so
    /// a write on one thread can't interleave with a Mark or Since read on another.
    /// </summary>
    private readonly List<string> _lines = new();
    private readonly StringBuilder _line = new();

    public override Encoding Encoding => inner.Encoding;

    /// <summary>
    /// This is the only override. TextWriter's base Write(string) and Write(char[]) end in
    /// Write(char), so every character passes through here. Each character is echoed to the wrapped
    /// writer and held until '\n' completes its line: "ab\r\n" gives the line "ab". Text not yet
    /// ended by '\n' is not visible to Mark or Since.
    /// </summary>
    public override void Write(char value)
    {
        lock (_lines)
        {
            inner.Write(value);
            if (value != '\n') { _line.Append(value); return; }
            _lines.Add(_line.ToString().TrimEnd('\r'));
            _line.Clear();
        }
    }

    /// <summary>
    /// A mark is the count of lines completed so far. Since(mark) returns a copied list of the
    /// lines completed after that mark.
    /// </summary>
    public int Mark { get { lock (_lines) return _lines.Count; } }
    public List<string> Since(int mark) { lock (_lines) return _lines.Skip(mark).ToList(); }
}

/// <summary>The host with the plug-in loaded once, as the host loads it; shared by every test.</summary>
public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// Static, so HostTest reads and marks the same log without holding the fixture.
    /// </summary>
    public static readonly OutputLog Output = new(Console.Out);

    public HostFixture()
    {
        // Installed before the plug-in loads, so the lines it prints while loading are recorded
        // too.
        Console.SetOut(Output);
        // Opens a document so that one is already open and active when the plug-in's OnLoad runs.
        RhinoDoc.NewDocument();
        Plugin = (RhinoCollabPlugin)RhinoHost.LoadPlugIn(typeof(RhinoCollabPlugin).Assembly.Location)!;
        // Pumps the UI loop for 100 ms, so work queued during loading runs before the first test.
        RhinoHost.Run(TimeSpan.FromMilliseconds(100));
    }

    public RhinoCollabPlugin Plugin { get; }

    public void Dispose() => RhinoHost.Shutdown();
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>Base of the tests that use the host: a fresh document and a server of their own.</summary>
[Collection("host")]
public abstract class HostTest : IDisposable
{
    protected HostTest(HostFixture host)
    {
        Plugin = host.Plugin;
        Doc = RhinoDoc.NewDocument();
        // Taking the mark here limits Printed and Replays to lines printed by this test. The
        // NewDocument call above makes this test's document the active one.
        Mark = HostFixture.Output.Mark;
    }

    protected RhinoCollabPlugin Plugin { get; }
    protected RhinoDoc Doc { get; }
    protected int Mark { get; }
    /// <summary>
    /// Each test instance starts its own server, with its own port and data folder, before the
    /// constructor body runs.
    /// </summary>
    protected ServerProcess Server { get; } = ServerProcess.Start();
    protected List<string> Printed => HostFixture.Output.Since(Mark);

    /// <summary>
    /// Runs the UI loop on the test thread until the condition holds or the seconds pass. Work
    /// queued with RhinoApp.InvokeOnUiThread runs only inside such a pump.
    /// </summary>
    protected static bool Pump(Func<bool> condition, double seconds = 10) => RhinoHost.RunUntil(condition, TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Runs a command line as if typed, then pumps for 100 ms so UI work the command queued gets
    /// done.
    /// </summary>
    protected static void Run(string script)
    {
        RhinoApp.RunScript(script, true);
        RhinoHost.Run(TimeSpan.FromMilliseconds(100));
    }

    /// <summary>CollabConnect as a user types it, then the replay: also when a join came before.</summary>
    protected void Connect(string user = "alice", string project = "Tower")
    {
        // Counts replays before typing, so a replay already printed in this test does not satisfy
        // the wait. On failure, the assertion message holds every line printed in the test.
        var replays = Replays;
        Run($"CollabConnect {Server.Url} {user}@example.com {user}-pass {project}");
        Assert.True(Pump(() => Replays > replays), string.Join("\n", Printed));
    }

    /// <summary>
    /// Counts exact matches of the plug-in's replay message among this test's lines.
    /// </summary>
    protected int Replays => Printed.Count(l => l == "[RhinoCollab] Sync reconciliation complete.");

    protected Peer JoinPeer(string user = "bob", string project = "Tower") => Peer.Join(Server.Url, user, project);

    public void Dispose()
    {
        // Unbound first: a stop while reconnecting may close with an error, which would start the
        // plugin's save-and-close on the next test's document.
        Plugin.SetConnectedDocument(null!);
        // DisconnectAsync runs on a pool thread and is waited for here. The 0.2 s pump that
        // follows runs any UI work it queued.
        Task.Run(() => Plugin.Connection.DisconnectAsync()).Wait();
        Pump(() => false, 0.2);
        // Closing raises CloseDocument for every open document, the fixture's first one included,
        // so the next test starts with only the document it opens.
        foreach (var doc in RhinoDoc.OpenDocuments()) doc.Close();
        Server.Dispose();
    }
}

/// <summary>The other user: a bare CollabConnection from src, recording what reaches it.</summary>
public sealed class Peer : IDisposable
{
    public CollabConnection Connection { get; } = new();
    public ConcurrentQueue<(string Name, object Data)> Events { get; } = new();

    public static Peer Join(string url, string user, string project)
    {
        var peer = new Peer();
        var c = peer.Connection;
        // Handlers are attached before logging in, so no event sent while joining is missed. Each
        // handler records a name and payload; ObjectDeleted records only the id, and
        // ChatHistoryReceived is recorded under "ChatHistory".
        c.ObjectAdded += d => peer.Events.Enqueue(("ObjectAdded", d));
        c.ObjectDeleted += (id, _) => peer.Events.Enqueue(("ObjectDeleted", id));
        c.ObjectModified += d => peer.Events.Enqueue(("ObjectModified", d));
        c.ObjectsTransformed += d => peer.Events.Enqueue(("ObjectsTransformed", d));
        c.ObjectLocked += d => peer.Events.Enqueue(("ObjectLocked", d));
        c.ObjectUnlocked += d => peer.Events.Enqueue(("ObjectUnlocked", d));
        c.LayerAdded += d => peer.Events.Enqueue(("LayerAdded", d));
        c.LayerModified += d => peer.Events.Enqueue(("LayerModified", d));
        c.LayerDeleted += d => peer.Events.Enqueue(("LayerDeleted", d));
        c.LayoutAdded += d => peer.Events.Enqueue(("LayoutAdded", d));
        c.LayoutModified += d => peer.Events.Enqueue(("LayoutModified", d));
        c.LayoutDeleted += d => peer.Events.Enqueue(("LayoutDeleted", d));
        c.CameraUpdated += d => peer.Events.Enqueue(("CameraUpdated", d));
        c.AttributeChanged += d => peer.Events.Enqueue(("AttributeChanged", d));
        c.ChatMessageReceived += d => peer.Events.Enqueue(("ChatMessageReceived", d));
        c.ChatHistoryReceived += d => peer.Events.Enqueue(("ChatHistory", d));
        c.SessionKicked += d => peer.Events.Enqueue(("SessionKicked", d));
        c.JoinedProject += d => peer.Events.Enqueue(("JoinedProject", d));
        // Login, project lookup, connect and join run on a pool thread while the test blocks on
        // them. First throws when the user sees no project of that name.
        Task.Run(async () =>
        {
            var login = await c.LoginAsync(url, user + "@example.com", user + "-pass");
            var projects = await c.FetchProjectsAsync(url, login.Token);
            await c.ConnectAsync(url, login.Token);
            await c.JoinProjectAsync(projects.First(p => p.Name == project).Id);
        }).Wait();
        // Waits up to 5 s for the join to arrive as a JoinedProject event.
        Assert.True(SpinWait.SpinUntil(() => peer.Of<string>("JoinedProject").Any(), 5000));
        return peer;
    }

    /// <summary>
    /// Casts each payload to T, so asking with the wrong type throws when the sequence is read.
    /// </summary>
    public IEnumerable<T> Of<T>(string name) => Events.Where(e => e.Name == name).Select(e => (T)e.Data);

    public void Dispose() => Task.Run(() => Connection.DisconnectAsync()).Wait();
}

/// <summary>The stand-in server as a process on a free loopback port, with its own data folder.</summary>
public sealed class ServerProcess : IDisposable
{
    private Process? _process;

    private ServerProcess(string dataDir, int port)
    {
        DataDir = dataDir;
        Port = port;
    }

    public string DataDir { get; }
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Walks up from the test binaries to the folder that holds RhinoCollab.sln. With no such
    /// folder above, Parent reaches null and the loop throws.
    /// </summary>
    public static string RepoPath(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RhinoCollab.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }

    /// <summary>The build output of another project of the solution, in this build's configuration.</summary>
    public static string Built(string project, string dll) =>
        RepoPath($"stubs/{project}/bin/{new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name}/net10.0/{dll}");

    /// <summary>
    /// Port 0 lets the operating system pick a free loopback port. The listener is stopped at once
    /// so the server can bind that port itself, and each server gets a new temporary data folder.
    /// </summary>
    public static ServerProcess Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new ServerProcess(Directory.CreateTempSubdirectory("collab-data").FullName, port);
        server.Restart();
        return server;
    }

    /// <summary>Starts the server (again) on the same port and data folder.</summary>
    public void Restart()
    {
        // Standard output is redirected so the start-up line can be watched. The server runs from
        // the built CollabServer.dll, with its URL and data folder as arguments.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Built("CollabServer", "CollabServer.dll"), "--urls", Url, "--data", DataDir })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        var started = new TaskCompletionSource();
        // The handler is attached before BeginOutputReadLine. The first line starting with
        // "CollabServer listening" ends the wait; a start that prints no such line within 30 s
        // fails the test.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("CollabServer listening") == true) started.TrySetResult(); };
        _process.BeginOutputReadLine();
        Assert.True(started.Task.Wait(TimeSpan.FromSeconds(30)), "the server did not start");
    }

    public void Stop()
    {
        // Kill(true) ends the whole process tree. Clearing _process makes a second Stop do
        // nothing, so Dispose after Stop is harmless.
        _process?.Kill(true);
        _process?.WaitForExit();
        _process = null;
    }

    public void Dispose()
    {
        Stop();
        // Removes the data folder; a failure to delete it is ignored.
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
