/*
 * Runs two copies of the host program as separate dotnet processes against one server process,
 * types commands into their standard input and checks their printed lines. Both users join the
 * Tower project, each sees the other's edit, and Exit ends a host with code 0 after it prints that
 * it disconnected.
 */
using System.Diagnostics;

namespace RhinoCollab.Tests;

/// <summary>The host program as a user starts it from the README, one for each of the server's users.</summary>
public sealed class HostProgramTests : IDisposable
{
    private readonly ServerProcess _server = ServerProcess.Start();

    private sealed class Host : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _output = new();

        public Host()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(ServerProcess.Built("Rhino", "Rhino.dll"));
            _process = Process.Start(info)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Spin-waits up to the given seconds until any line printed so far matches. Lines printed
        /// earlier still match later calls.
        /// </summary>
        public bool Shows(Func<string, bool> line, int seconds = 20) =>
            SpinWait.SpinUntil(() => { lock (_output) return _output.Any(line); }, seconds * 1000);

        /// <summary>
        /// False when the process takes more than 10 s to exit or exits with a nonzero code.
        /// </summary>
        public bool Exits() => _process.WaitForExit(10_000) && _process.ExitCode == 0;

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
        }
    }

    [Fact]
    public void Two_hosts_see_each_others_edits_and_exit_disconnects()
    {
        using var alice = new Host();
        using var bob = new Host();
        Assert.True(alice.Shows(l => l == "[RhinoCollab] Plugin loaded."));
        alice.Type($"CollabConnect {_server.Url} alice@example.com alice-pass Tower");
        bob.Type($"CollabConnect {_server.Url} bob@example.com bob-pass Tower");
        Assert.True(alice.Shows(l => l.StartsWith("[RhinoCollab] Joined")) && bob.Shows(l => l.StartsWith("[RhinoCollab] Joined")));

        alice.Type("Line 0,0,0 4,0,0");
        bob.Type("NewLayer Roof");
        // Types List on both hosts each round, until bob lists alice's line on Default and alice
        // lists bob's Roof layer. Each Shows call waits at most 1 s, and alice is checked only
        // once bob matches.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            alice.Type("List");
            bob.Type("List");
            return bob.Shows(l => l.EndsWith("Curve layer=Default box=0,0,0 .. 4,0,0"), 1) && alice.Shows(l => l.StartsWith("  Roof "), 1);
        }, 20_000));

        alice.Type("Exit");
        Assert.True(alice.Exits());
        Assert.True(alice.Shows(l => l == "[RhinoCollab] Disconnected"));
    }

    public void Dispose() => _server.Dispose();
}
