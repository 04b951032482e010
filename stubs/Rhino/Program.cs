// Stand-in for the CAD host program: loads the plug-in through RhinoCommon's loader, keeps one
// document open, runs each line typed on standard input as a command and keeps the UI loop
// running between lines, so remote changes arrive while the user types. Exit shuts down.
using System.Collections.Concurrent;
using Rhino;

var pluginPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "RhinoCollab.Plugin.dll");
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

// Waits for the next line while the UI loop runs; null once standard input has ended.
string? NextLine()
{
    RhinoHost.RunUntil(() => lines.Count > 0 || lines.IsAddingCompleted, Timeout.InfiniteTimeSpan);
    return lines.TryTake(out var line) ? line : null;
}

// As the host does, a new empty document opens once the active one has closed.
RhinoDoc.NewDocument();
RhinoApp.Idle += (_, _) =>
{
    if (RhinoDoc.ActiveDoc == null) RhinoDoc.NewDocument();
};
if (RhinoHost.LoadPlugIn(Path.GetFullPath(pluginPath)) == null) return 1;
RhinoHost.PromptReader = prompt =>
{
    Console.WriteLine(prompt + ":");
    return NextLine();
};

while (NextLine() is { } command)
{
    if (command.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
    if (command.Trim().Length > 0) RhinoApp.RunScript(command, true);
    RhinoHost.Run(TimeSpan.FromMilliseconds(50));
}
RhinoHost.Shutdown();
return 0;
