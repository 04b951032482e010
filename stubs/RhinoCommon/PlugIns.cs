// Stand-in for the CAD host's plug-in and panel API (RhinoCommon's Rhino.PlugIns and Rhino.UI).
// Panels records what is registered and open and opens no window: the host would supply one.

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.UI
{
    using Rhino.PlugIns;

    public enum PanelType { PerDoc, System }

    public static class PanelIds
    {
        public static Guid Layers { get; } = new("3610bf83-047d-4f7f-93fd-163ea305b493");
    }

    public static class Panels
    {
        /// <summary>
        /// Of the host's built-in panels only Layers is known here, so other built-in panel ids
        /// throw.
        /// </summary>
        private static readonly Dictionary<Guid, Type> Registered = new() { [PanelIds.Layers] = null };
        private static readonly HashSet<Guid> Open = new();

        /// <summary>
        /// Caption and icon are ignored here, whereas the host shows them on the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon) =>
            Registered[panelType.GUID] = panelType;

        public static void OpenPanel(Guid panelId) => Open.Add(Known(panelId));

        public static void OpenPanelAsSibling(Guid panelId, Guid siblingPanelId)
        {
            Known(siblingPanelId);
            Open.Add(Known(panelId));
        }

        public static void ClosePanel(Guid panelId) => Open.Remove(Known(panelId));

        public static bool IsPanelVisible(Guid panelId) => Open.Contains(Known(panelId));

        private static Guid Known(Guid panelId) => Registered.ContainsKey(panelId)
            ? panelId
            : throw new ArgumentException($"No panel is registered with id {panelId}.");
    }
}
