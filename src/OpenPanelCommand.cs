/*
 * Provides two commands that both open the collaboration panel. Each first tries to dock it beside
 * the Layers panel, then to open it as a plain panel, and falls back to a floating CollabForm
 * window if the panel calls throw. The floating window reuses the existing instance when there is
 * one.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoCollab.Plugin;

public class OpenPanelCommand : Command
{
    public override string EnglishName => "RhinoCollab";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        OpenDockedPanel();
        return Result.Success;
    }

    internal static void OpenDockedPanel()
    {
        try
        {
            var id = CollabPanelControl.PanelId;
            try
            {
                Panels.OpenPanelAsSibling(id, PanelIds.Layers);
            }
            catch
            {
                Panels.OpenPanel(id);
            }
            // Opens the panel again if the earlier call returned without making it visible.
            if (!Panels.IsPanelVisible(id))
                Panels.OpenPanel(id);
        }
        catch
        {

            // Errors from the fallback window are swallowed, so the command still reports success.
            try
            {
                var existing = CollabForm.Instance;
                if (existing != null)
                {
                    existing.Visible = true;
                    existing.BringToFront();
                }
                else
                {
                    new CollabForm().Show();
                }
            }
            catch
            {

            }
        }
    }
}

public class OpenPanelAliasCommand : Command
{
    public override string EnglishName => "OpenPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

        OpenPanelCommand.OpenDockedPanel();
        return Result.Success;
    }
}
