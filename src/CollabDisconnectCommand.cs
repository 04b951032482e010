/*
 * Rhino command that logs a message and then hands off to the plugin singleton's
 * SaveDisconnectAndClose, reporting success once that call returns.
 */
using Rhino;
using Rhino.Commands;

namespace RhinoCollab.Plugin
{
    public class CollabDisconnectCommand : Command
    {
        public override string EnglishName => "CollabDisconnect";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = RhinoCollabPlugin.Instance;
            // With no plugin instance there is nothing to act on, so the command returns Failure
            // without logging.
            if (plugin == null)
            {
                return Result.Failure;
            }

            RhinoApp.WriteLine("[RhinoCollab] Disconnecting & closing...");
            plugin.SaveDisconnectAndClose();
            return Result.Success;
        }
    }
}
