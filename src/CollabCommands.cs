using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoCollab.Plugin
{
    /// <summary>
    /// Command to open/close the collaboration panel
    /// </summary>
    public class CollabPanelCommand : Command
    {
        public override string EnglishName => "CollabPanel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Toggles on current visibility, so running the command twice returns the panel to its
            // original state.
            if (Panels.IsPanelVisible(CollabPanelControl.PanelId))
            {
                Panels.ClosePanel(CollabPanelControl.PanelId);
            }
            else
            {
                Panels.OpenPanel(CollabPanelControl.PanelId);
            }
            return Result.Success;
        }
    }

    /// <summary>
    /// Command to show current connection status
    /// </summary>
    public class CollabStatusCommand : Command
    {
        public override string EnglishName => "CollabStatus";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = RhinoCollabPlugin.Instance;
            // Without a loaded plugin instance there is no connection to report, so the command
            // fails instead of printing a status.
            if (plugin == null) return Result.Failure;

            var connection = plugin.Connection;

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("═══ RhinoCollab Status ═══");
            RhinoApp.WriteLine("");

            if (!connection.IsConnected)
            {
                RhinoApp.WriteLine("  Status: Disconnected");
                RhinoApp.WriteLine("  Use CollabConnect or the panel to connect.");
            }
            else
            {
                RhinoApp.WriteLine($"  Status: Connected");
                // Project and identity lines are skipped while null, so a fresh connection may
                // show only the status line.
                if (connection.CurrentProjectId != null)
                    RhinoApp.WriteLine($"  Project: {connection.CurrentProjectId}");
                if (connection.MyIdentity != null)
                    RhinoApp.WriteLine($"  You: {connection.MyIdentity.Color} {connection.MyIdentity.Username}");

                RhinoApp.WriteLine("");
                // The count adds one for the local user, so OnlineUsers is taken to exclude
                // yourself; the total includes you even when MyIdentity is null and no "(you)"
                // line prints.
                RhinoApp.WriteLine($"  Online users ({connection.OnlineUsers.Count + 1}):");

                if (connection.MyIdentity != null)
                    RhinoApp.WriteLine($"    {connection.MyIdentity.Color} {connection.MyIdentity.Kaomoji} {connection.MyIdentity.Username} (you)");

                foreach (var user in connection.OnlineUsers)
                {
                    RhinoApp.WriteLine($"    {user.Color} {user.Kaomoji} {user.Username}");
                }
            }

            RhinoApp.WriteLine("");
            return Result.Success;
        }
    }
}
