/*
 * Three Rhino commands for the collaboration plugin: one toggles the panel, one connects to a
 * server project through a series of prompts, and one prints the connection state to the command
 * line. Each reads the shared plugin instance and its Connection. Connecting runs in a fixed
 * order: sign in for a token, fetch the project list with that token, match the typed name, then
 * hand the server, token and project to the plugin to join. The status command only reads the
 * state that this sequence leaves on the connection.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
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
            // The command is a toggle, so running it twice returns the panel to its first state.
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
    /// Command to sign in and join a project by its name
    /// </summary>
    public class CollabConnectCommand : Command
    {
        public override string EnglishName => "CollabConnect";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = RhinoCollabPlugin.Instance;
            // A null instance means the plugin is not loaded, so there is no connection to use.
            if (plugin == null) return Result.Failure;

            string serverUrl = "", email = "", password = "", projectName = "";
            // The conditions short-circuit, so a cancelled or failed prompt skips the prompts
            // after it and ends the command before any network call.
            if (RhinoGet.GetString("Server URL", false, ref serverUrl) != Result.Success
                || RhinoGet.GetString("Email", false, ref email) != Result.Success
                || RhinoGet.GetString("Password", false, ref password) != Result.Success
                || RhinoGet.GetString("Project name", false, ref projectName) != Result.Success)
                return Result.Cancel;
            // All trailing slashes are removed, so a URL typed with "/" or "//" at the end reaches
            // login, fetch and join without them.
            serverUrl = serverUrl.TrimEnd('/');

            try
            {
                // The async work runs off the UI thread, so waiting for it here cannot deadlock a
                // UI thread that has a synchronization context.
                var connection = plugin.Connection;
                // The login result supplies the token for the two calls that follow and the
                // display name in the success message.
                var login = Task.Run(() => connection.LoginAsync(serverUrl, email, password)).GetAwaiter().GetResult();
                var projects = Task.Run(() => connection.FetchProjectsAsync(serverUrl, login.Token)).GetAwaiter().GetResult();
                // The match is exact and case-sensitive, and if two projects share a name, the
                // first one returned is used.
                var project = projects.FirstOrDefault(p => p.Name == projectName);
                if (project == null)
                {
                    // Printing every available name lets the user retry with the exact spelling.
                    RhinoApp.WriteLine($"[RhinoCollab] No project named \"{projectName}\". Projects: " + string.Join(", ", projects.Select(p => p.Name)));
                    return Result.Failure;
                }
                Task.Run(() => plugin.JoinProjectAsync(serverUrl, login.Token, project)).GetAwaiter().GetResult();
                RhinoApp.WriteLine($"[RhinoCollab] Joined \"{project.Name}\" as {login.Name}.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                // An exception from login, fetch or join ends up here, and only its message is
                // printed.
                RhinoApp.WriteLine("[RhinoCollab] " + ex.Message);
                return Result.Failure;
            }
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
                if (connection.CurrentProjectId != null)
                    RhinoApp.WriteLine($"  Project: {connection.CurrentProjectId}");
                if (connection.MyIdentity != null)
                    RhinoApp.WriteLine($"  You: {connection.MyIdentity.Color} {connection.MyIdentity.Username}");

                RhinoApp.WriteLine("");
                // The count adds one for the local user, so two entries in OnlineUsers are shown
                // as 3.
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
