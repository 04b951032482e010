/*
 * Synchronizes a Rhino document with a collaboration server through CollabConnection: local
 * document, layer, selection and command events become outgoing messages, and incoming messages
 * are applied to the one bound document on the UI thread. Objects are matched across clients by
 * two maps between remote id strings and local Guids, and an object with no entry uses its own
 * Guid string as its remote id. Every remote apply sets _receiving first so the local handlers
 * skip the changes it makes, and EndRemoteApply then clears the document's modified flag.
 * Selections become object locks that are queued and sent in batches, transforms are held until
 * the command ends and sent as one matrix, and layouts are detected by polling page views on idle.
 * A dropped connection or a kick writes the document to a temp file, uploads it, disconnects and
 * closes the document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoCollab.Plugin
{
    /// <summary>
    /// The Guid given here is repeated in PluginGuid, which the panel registration passes as its
    /// first argument, so the two strings have to stay equal.
    /// </summary>
    [System.Runtime.InteropServices.Guid("B7F3C8A1-4D2E-4F5A-9B1C-6E8D7F2A3B4C")]
    public class RhinoCollabPlugin : PlugIn
    {
        /// <summary>
        /// Set while a remote change is being applied on the UI thread; the local object, layer,
        /// transform and selection handlers return early while it is true, so applied changes are
        /// not sent back to the server.
        /// </summary>
        private bool _receiving;
        /// <summary>
        /// Fires BroadcastCamera on a pool thread every LayoutPollMs while cameras are shared; null
        /// when sharing is off.
        /// </summary>
        private System.Threading.Timer _cameraTimer;
        /// <summary>
        /// Whether camera sharing is on; ToggleCameras flips it, and remote camera updates are
        /// dropped while it is false.
        /// </summary>
        private bool _camerasEnabled;
        /// <summary>
        /// True while a layer visibility or lock change settles; the three selection handlers skip
        /// all lock bookkeeping while it is set.
        /// </summary>
        private volatile bool _suppressLocks;
        /// <summary>
        /// Transform captured before a command moves objects and sent when the command ends; null
        /// when no move is pending.
        /// </summary>
        private Transform? _pendingTransform;
        /// <summary>
        /// Local ids of the objects the pending transform applies to; OnReplaceRhinoObject swaps in
        /// the new id each time one of them is replaced.
        /// </summary>
        private HashSet<Guid> _pendingTransformIds;
        /// <summary>
        /// Set when a local object is added to the bound document; while set, FlushPendingTransform
        /// sends nothing, and OnCommandEnded clears it.
        /// </summary>
        private volatile bool _newObjectAdded;
        /// <summary>
        /// Set by remote applies and consumed by OnIdleLayoutPoll, which redraws once for any
        /// number of applies made between idle passes.
        /// </summary>
        private volatile bool _needsRedraw;
        /// <summary>
        /// Makes the save, upload and close paths run once at a time, and also stops transform,
        /// lock and layout traffic while a disconnect is under way.
        /// </summary>
        private volatile bool _disconnecting;
        /// <summary>
        /// Runtime serial number of the bound document; 0 means no document is bound, and every
        /// remote change is then dropped.
        /// </summary>
        private uint _connectedDocSerialNumber;
        /// <summary>
        /// Counts idle attempts to open the panel; OnRhinoIdleOpenPanel gives up after 20.
        /// </summary>
        private int _panelOpenRetries;
        /// <summary>
        /// Coalesces selection changes: while true, a flush is already queued on the UI thread and
        /// no second one is posted.
        /// </summary>
        private volatile bool _lockFlushScheduled;
        /// <summary>
        /// Minimum gap between layout polls, and also the camera broadcast period, in milliseconds.
        /// </summary>
        private const int LayoutPollMs = 500;
        /// <summary>
        /// True while a remote layout change is being applied, so the idle poll does not read the
        /// half-applied page views and send them back.
        /// </summary>
        private bool _applyingRemoteLayout;

        private static readonly Guid PluginGuid = new Guid("B7F3C8A1-4D2E-4F5A-9B1C-6E8D7F2A3B4C");

        /// <summary>
        /// Set by the constructor, so code outside this class reaches the shared Connection through
        /// it.
        /// </summary>
        public static RhinoCollabPlugin Instance { get; private set; }

        public CollabConnection Connection { get; } = new CollabConnection();

        /// <summary>
        /// Remote id to local Guid; written together with _localToRemote when an object is added,
        /// replaced or deleted.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> _remoteToLocal = new ConcurrentDictionary<string, Guid>();
        /// <summary>
        /// Local Guid to remote id; an object missing here is treated as having its own Guid string
        /// as its remote id, as GetRemoteId does.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _localToRemote = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Locks held by other users, keyed by remote id; deleting, replacing or re-layering such
        /// an object locally is not sent, and selecting it is undone.
        /// </summary>
        private readonly ConcurrentDictionary<string, LockInfo> _remoteLocks = new ConcurrentDictionary<string, LockInfo>();
        /// <summary>
        /// Remote ids this client has locked by selecting them; the byte value is unused, and the
        /// dictionary serves as a concurrent set.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _myLocks = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Draws remote locks; its LockedObjects is written alongside _remoteLocks, and OnLoad
        /// points it at _remoteToLocal for resolving ids.
        /// </summary>
        private readonly LockConduit _lockConduit = new LockConduit();
        /// <summary>
        /// Draws other users' cameras from its UserCameras map, which OnRemoteCameraUpdated fills.
        /// </summary>
        private readonly CameraConduit _cameraConduit = new CameraConduit();
        /// <summary>
        /// Local ids whose next add or delete event is swallowed once; OnReplaceRhinoObject puts
        /// the old and the new id here, so the add and delete that surround a replace are not sent
        /// as separate messages.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _skipEvents = new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// Remote ids waiting to go out in one lock batch; the selection handlers keep each id in
        /// at most one of this queue and _pendingUnlockIds.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _pendingLockIds = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _pendingUnlockIds = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Last layout state seen or applied, keyed by page name; the poll compares the current
        /// page views against it, and the remote layout handlers update it so their own changes are
        /// not sent back.
        /// </summary>
        private readonly Dictionary<string, LayoutData> _lastLayoutSnapshot = new Dictionary<string, LayoutData>();
        /// <summary>
        /// MinValue makes the first poll after loading run without waiting.
        /// </summary>
        private DateTime _lastLayoutPoll = DateTime.MinValue;

        public RhinoCollabPlugin()
        {
            Instance = this;
        }

        public void SetDisconnecting(bool value)
        {
            // While true, a "Disconnected: " status does not start SaveDisconnectAndClose, and
            // both save paths return early.
            _disconnecting = value;
        }

        /// <summary>
        /// Ends a remote apply by clearing _receiving and marking the document unmodified, so
        /// remote changes alone do not leave it looking as though it has unsaved edits. The flag is
        /// cleared even when doc is null.
        /// </summary>
        private void EndRemoteApply(RhinoDoc doc)
        {
            _receiving = false;
            if (doc == null) return;
            try { doc.Modified = false; } catch { }
        }

        public void SetConnectedDocument(RhinoDoc doc)
        {
            // A null document stores 0, which unbinds: GetConnectedDoc then returns null and
            // remote changes are dropped.
            _connectedDocSerialNumber = doc?.RuntimeSerialNumber ?? 0u;
        }

        /// <summary>
        /// Forgets object mappings, locks, skipped events, the pending transform and the layout
        /// snapshot; JoinProjectAsync calls it before binding, so nothing from an earlier project
        /// carries over.
        /// </summary>
        public void ResetSyncState()
        {
            _remoteToLocal.Clear();
            _localToRemote.Clear();
            _remoteLocks.Clear();
            _myLocks.Clear();
            _skipEvents.Clear();
            _pendingTransform = null;
            _pendingTransformIds = null;
            _lastLayoutSnapshot.Clear();
        }

        public void SeedMappingsFromDoc()
        {
            // Prefers the bound document and falls back to the active one when nothing is bound.
            var doc = _connectedDocSerialNumber != 0u
                ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                : RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                foreach (var obj in doc.Objects)
                {
                    if (obj == null) continue;
                    var id = obj.Id;
                    // An object that is already mapped keeps its entry, so seeding again does not
                    // overwrite remote ids set by replay or replace.
                    if (id == Guid.Empty || _localToRemote.ContainsKey(id)) continue;
                    // Each local object is mapped to its own Guid string, so a replayed object
                    // with that id is recognised as present by OnRemoteObjectAdded and is not
                    // added a second time.
                    var remoteId = id.ToString();
                    _localToRemote[id] = remoteId;
                    _remoteToLocal[remoteId] = id;
                }
            }
            catch (Exception ex)
            {
                try { RhinoApp.WriteLine("[RhinoCollab] SeedMappings error: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Binds the active document and joins the project: the one join CollabConnect and
        /// CollabForm share. The server's replay and OnReplayCompleted do the rest.
        /// </summary>
        public async Task JoinProjectAsync(string serverUrl, string token, ProjectInfo project)
        {
            // State is cleared and the active document is bound and seeded before connecting, so
            // replay messages that arrive right after the join find the mappings in place.
            ResetSyncState();
            SetConnectedDocument(RhinoDoc.ActiveDoc);
            SeedMappingsFromDoc();
            // A disconnect unhooks the layout poll, so each join hooks it again, once.
            StopLayoutPolling();
            StartLayoutPolling();
            await Connection.ConnectAsync(serverUrl, token);
            Connection.CurrentProjectName = project.Name;
            await Connection.JoinProjectAsync(project.Id);
        }

        private bool IsConnectedDocument(RhinoDoc doc)
        {
            // With nothing bound, every document counts as foreign, so no local event is sent.
            if (_connectedDocSerialNumber == 0u) return false;
            return doc != null && doc.RuntimeSerialNumber == _connectedDocSerialNumber;
        }

        /// <summary>The bound document, or null when none is bound: remote changes go to it alone.</summary>
        private RhinoDoc GetConnectedDoc() =>
            _connectedDocSerialNumber == 0u ? null : RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);

        /// <summary>
        /// Turns lock highlighting on or off without touching the lock maps.
        /// </summary>
        public void SetLockConduitEnabled(bool enabled)
        {
            _lockConduit.Enabled = enabled;
        }

        /// <summary>
        /// Builds a panel icon in memory, tries up to four routes to register the panel, hooks
        /// document, command and connection events, and schedules the panel and the collab form to
        /// open on idle. Each route swallows its own errors so a failure moves on to the next
        /// route, and only the last route logs its error.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Stays null if building the icon throws; the panel is then registered without one.
            System.Drawing.Icon icon = null;
            try
            {
                using (var stream = new MemoryStream())
                {
                    const int size = 32;
                    // The icon file is one 6-byte directory header, one 16-byte entry, a 40-byte
                    // bitmap header and raw pixels: 32 × 32 × 4 = 4096 pixel bytes, so the entry
                    // records 40 + 4096 = 4136 bytes starting at offset 6 + 16 = 22.
                    var pixelBytes = size * size * 4;
                    var writer = new BinaryWriter(stream);

                    // Icon directory header with a single entry
                    writer.Write((ushort)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)1);
                    writer.Write((byte)size);
                    writer.Write((byte)size);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(40 + pixelBytes);
                    writer.Write(22);

                    // Bitmap info header
                    writer.Write(40);
                    writer.Write(size);
                    // Height is written as size * 2 = 64, the doubled height that the bitmap
                    // header inside an icon uses.
                    writer.Write(size * 2);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(0);
                    // Image size field: 4096, matching the pixel bytes written below.
                    writer.Write(pixelBytes);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    using (var bitmap = new System.Drawing.Bitmap(size, size, PixelFormat.Format32bppArgb))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                        {
                            graphics.SmoothingMode = SmoothingMode.AntiAlias;
                            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(75, 101, 245)))
                            {
                                graphics.FillRectangle(brush, 0, 0, size, size);
                            }
                            using (var pen = new System.Drawing.Pen(System.Drawing.Color.White, 2.5f))
                            {
                                // Two 140-degree arcs on the same 20-pixel circle, starting at 200
                                // and at 20 degrees, leave a gap between them on each side.
                                graphics.DrawArc(pen, 6, 6, 20, 20, 200, 140);
                                graphics.DrawArc(pen, 6, 6, 20, 20, 20, 140);
                            }
                        }

                        // Pixel rows are stored bottom-up, BGRA
                        for (int y = size - 1; y >= 0; y--)
                        {
                            for (int x = 0; x < size; x++)
                            {
                                var pixel = bitmap.GetPixel(x, y);
                                writer.Write(pixel.B);
                                writer.Write(pixel.G);
                                writer.Write(pixel.R);
                                writer.Write(pixel.A);
                            }
                        }
                    }

                    writer.Flush();
                    // The stream is rewound so the Icon constructor reads from the header.
                    stream.Position = 0;
                    // The icon is built while the stream is still open, inside the using block.
                    icon = new System.Drawing.Icon(stream);
                }
            }
            catch { }

            // Records whether any route registered the panel; each later route runs only while it
            // is still false.
            var registered = false;
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                // First route: look through the static methods of the non-public PanelSystem type
                // and call the first one whose parameters can all be filled.
                var panelSystem = typeof(Panels).Assembly.GetType("Rhino.UI.PanelSystem");
                if (panelSystem != null)
                {
                    foreach (var method in panelSystem.GetMethods(flags))
                    {
                        if (!method.IsStatic) continue;
                        var parameters = method.GetParameters();
                        // Only methods whose first parameter is a Guid are candidates, and the
                        // plug-in Guid goes there.
                        if (parameters.Length == 0 || parameters[0].ParameterType != typeof(Guid)) continue;
                        try
                        {
                            var args = new object[parameters.Length];
                            args[0] = PluginGuid;
                            // Turns false as soon as a parameter has a type the branches below
                            // cannot fill, and that method is then skipped.
                            var supported = true;
                            for (int i = 1; i < parameters.Length && supported; i++)
                            {
                                var type = parameters[i].ParameterType;
                                var name = parameters[i].Name;
                                // Arguments are filled by type: the panel class, the caption for
                                // strings named caption, englishName or name (any other string
                                // gets null), the built icon, a per-document panel type and a null
                                // assembly.
                                if (type == typeof(Type))
                                    args[i] = typeof(CollabPanelControl);
                                else if (type == typeof(string))
                                    args[i] = name == "caption" || name == "englishName" || name == "name" ? "RhinoCollab" : null;
                                else if (type == typeof(System.Drawing.Icon))
                                    args[i] = icon;
                                else if (type == typeof(PanelType))
                                    args[i] = PanelType.PerDoc;
                                else if (type == typeof(Assembly))
                                    args[i] = null;
                                else
                                    supported = false;
                            }
                            if (!supported) continue;
                            // A method that throws is caught below and the loop tries the next
                            // candidate; the first call that returns ends the search.
                            method.Invoke(null, args);
                            registered = true;
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            if (!registered)
            {
                try
                {
                    // Second route: the same search over the public Panels class, differing only
                    // in how string parameters are filled.
                    foreach (var method in typeof(Panels).GetMethods(flags))
                    {
                        if (!method.IsStatic) continue;
                        var parameters = method.GetParameters();
                        if (parameters.Length == 0 || parameters[0].ParameterType != typeof(Guid)) continue;
                        try
                        {
                            var args = new object[parameters.Length];
                            args[0] = PluginGuid;
                            var supported = true;
                            for (int i = 1; i < parameters.Length && supported; i++)
                            {
                                var type = parameters[i].ParameterType;
                                var name = parameters[i].Name;
                                // Here each string parameter gets the caption unless its name
                                // contains "icon" or "resource": a parameter named
                                // iconResourceName gets null, and one named caption gets
                                // "RhinoCollab".
                                if (type == typeof(Type))
                                    args[i] = typeof(CollabPanelControl);
                                else if (type == typeof(string))
                                    args[i] = (name?.Contains("icon") ?? false) || (name?.Contains("resource") ?? false) ? null : "RhinoCollab";
                                else if (type == typeof(System.Drawing.Icon))
                                    args[i] = icon;
                                else if (type == typeof(PanelType))
                                    args[i] = PanelType.PerDoc;
                                else if (type == typeof(Assembly))
                                    args[i] = null;
                                else
                                    supported = false;
                            }
                            if (!supported) continue;
                            method.Invoke(null, args);
                            registered = true;
                            break;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            if (!registered)
            {
                try
                {
                    // Third route: set the first Guid-typed non-public instance field of PlugIn
                    // that is still empty to PluginGuid, then call the public Panels.RegisterPanel
                    // overload.
                    foreach (var field in typeof(PlugIn).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    {
                        // Only an empty field is written, so a Guid already held by the base class
                        // is left alone.
                        if (field.FieldType == typeof(Guid) && (Guid)field.GetValue(this) == Guid.Empty)
                        {
                            field.SetValue(this, PluginGuid);
                            break;
                        }
                    }
                    Panels.RegisterPanel(this, typeof(CollabPanelControl), "RhinoCollab", icon);
                    registered = true;
                }
                catch { }
            }

            if (!registered)
            {
                try
                {
                    // Last route: the same RegisterPanel call without touching fields; its failure
                    // is the only one written to the command line.
                    Panels.RegisterPanel(this, typeof(CollabPanelControl), "RhinoCollab", icon);
                    registered = true;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Panel registration failed: " + ex.Message);
                }
            }

            // These local events drive the outgoing side; most of their handlers do nothing unless
            // connected and not applying a remote change.
            RhinoDoc.CloseDocument += OnCloseDocument;
            Command.EndCommand += OnCommandEnded;
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
            RhinoDoc.SelectObjects += OnSelectObjects;
            RhinoDoc.DeselectObjects += OnDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

            // Server messages drive the incoming side; each handler moves to the UI thread before
            // it changes the document.
            Connection.ObjectAdded += OnRemoteObjectAdded;
            Connection.ObjectDeleted += OnRemoteObjectDeleted;
            Connection.ObjectModified += OnRemoteObjectModified;
            Connection.ObjectsTransformed += OnRemoteObjectsTransformed;
            Connection.CameraUpdated += OnRemoteCameraUpdated;
            Connection.ObjectLocked += OnRemoteObjectLocked;
            Connection.ObjectUnlocked += OnRemoteObjectUnlocked;
            Connection.LayerAdded += OnRemoteLayerAdded;
            Connection.LayerModified += OnRemoteLayerModified;
            Connection.LayerDeleted += OnRemoteLayerDeleted;
            Connection.LayoutAdded += OnRemoteLayoutAdded;
            Connection.LayoutModified += OnRemoteLayoutModified;
            Connection.LayoutDeleted += OnRemoteLayoutDeleted;
            Connection.ReplayCompleted += OnReplayCompleted;
            Connection.UserIdentityReceived += OnUserIdentity;
            Connection.UserJoined += OnUserJoined;
            Connection.UserLeft += OnUserLeft;
            Connection.SessionKicked += OnSessionKicked;
            // Any status starting with "Disconnected" clears all lock, skip and transform state,
            // so nothing stale survives into the next connection.
            Connection.ConnectionStatusChanged += (status) =>
            {
                RhinoApp.WriteLine("[RhinoCollab] " + status);
                if (status.StartsWith("Disconnected"))
                {
                    _remoteLocks.Clear();
                    _myLocks.Clear();
                    _pendingLockIds.Clear();
                    _pendingUnlockIds.Clear();
                    _lockConduit.LockedObjects.Clear();
                    _skipEvents.Clear();
                    _pendingTransform = null;
                    _pendingTransformIds = null;
                    // Only a status with a reason suffix, "Disconnected: <reason>", saves and
                    // closes, and only when this client did not start the disconnect and a
                    // document is bound; a bare "Disconnected" only clears state.
                    if (status.StartsWith("Disconnected: ") && !_disconnecting && _connectedDocSerialNumber != 0u)
                        SaveDisconnectAndClose();
                }
            };

            // The lock conduit shares this map, so its highlights follow mapping changes without
            // any copying.
            _lockConduit.RemoteToLocal = _remoteToLocal;
            _lockConduit.Enabled = true;
            // Polling is hooked at load as well; JoinProjectAsync removes it and adds it back, so
            // the handler stays hooked just once.
            StartLayoutPolling();
            _panelOpenRetries = 0;
            // Both idle handlers run on the first idle pass; the form handler unhooks itself at
            // once, while the panel handler keeps retrying.
            RhinoApp.Idle += OnRhinoIdleOpenPanel;
            RhinoApp.Idle += OnIdleLaunchForm;
            RhinoApp.WriteLine("[RhinoCollab] Plugin loaded.");
            return LoadReturnCode.Success;
        }

        private void OnIdleLaunchForm(object sender, EventArgs e)
        {
            // Unhooking first makes the form open only on the first idle pass.
            RhinoApp.Idle -= OnIdleLaunchForm;
            try
            {
                new CollabForm().Show();
            }
            catch { }
        }

        /// <summary>
        /// Unhooks the local events and idle handlers, stops the camera timer, then gives the
        /// disconnect up to 2000 ms before handing over to the base shutdown.
        /// </summary>
        protected override void OnShutdown()
        {
            try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }
            try { RhinoApp.Idle -= OnRhinoIdleOpenPanel; } catch { }
            try { RhinoDoc.CloseDocument -= OnCloseDocument; } catch { }
            try { RhinoDoc.LayerTableEvent -= OnLayerTableEvent; } catch { }
            try { RhinoDoc.AddRhinoObject -= OnAddRhinoObject; } catch { }
            try { RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject; } catch { }
            try { RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject; } catch { }
            try { RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject; } catch { }
            try { RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes; } catch { }
            try { RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects; } catch { }
            try { RhinoDoc.SelectObjects -= OnSelectObjects; } catch { }
            try { RhinoDoc.DeselectObjects -= OnDeselectObjects; } catch { }
            try { RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects; } catch { }
            try { Command.EndCommand -= OnCommandEnded; } catch { }
            try
            {
                _cameraTimer?.Dispose();
                _cameraTimer = null;
            }
            catch { }
            try
            {
                // The disconnect runs on a pool thread and is waited on for at most 2000 ms, so a
                // hung connection holds up shutdown no longer than that; errors inside it are
                // swallowed.
                Task.Run(async () =>
                {
                    try { await Connection.DisconnectAsync(); } catch { }
                }).Wait(2000);
            }
            catch { }
            base.OnShutdown();
        }

        /// <summary>
        /// Runs on every idle pass until the panel is visible or 20 attempts have been made; the
        /// counter is raised before each try, so the 20th failed try unhooks it.
        /// </summary>
        private void OnRhinoIdleOpenPanel(object sender, EventArgs e)
        {
            _panelOpenRetries++;
            try
            {
                Panels.OpenPanel(CollabPanelControl.PanelId);
                if (Panels.IsPanelVisible(CollabPanelControl.PanelId))
                {
                    RhinoApp.Idle -= OnRhinoIdleOpenPanel;
                    return;
                }
            }
            catch { }
            if (_panelOpenRetries >= 20)
                RhinoApp.Idle -= OnRhinoIdleOpenPanel;
        }

        /// <summary>
        /// Maps a local Guid to its remote id; an unmapped object uses its own Guid string, the
        /// same convention that seeding and local adds follow.
        /// </summary>
        private string GetRemoteId(Guid localId)
        {
            return _localToRemote.TryGetValue(localId, out var remoteId) ? remoteId : localId.ToString();
        }

        /// <summary>
        /// Coalesces lock traffic: any number of selection events before the UI thread runs the
        /// queued action lead to one flush. The flag is cleared before flushing, so a selection
        /// change during the flush schedules another one.
        /// </summary>
        private void ScheduleLockFlush()
        {
            if (_lockFlushScheduled) return;
            _lockFlushScheduled = true;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                _lockFlushScheduled = false;
                FlushPendingLocks();
            }));
        }

        private void FlushPendingLocks()
        {
            // While not connected the queues are kept, not sent, until a disconnect empties them.
            // They are flushed once a later selection change schedules a flush while connected.
            if (!Connection.IsConnected) return;

            var lockIds = new List<string>();
            // Draining with TryRemove inside a loop also picks up ids that other threads add
            // during the pass, and each id moves into the batch once.
            while (_pendingLockIds.Count > 0)
            {
                foreach (var id in _pendingLockIds.Keys)
                    if (_pendingLockIds.TryRemove(id, out _))
                        lockIds.Add(id);
            }
            // The batch is a separate list, so ids queued after the drain wait for the next flush.
            if (lockIds.Count > 0)
                Task.Run(() => Connection.SendLockObjectsBatchAsync(lockIds.ToArray()));

            var unlockIds = new List<string>();
            while (_pendingUnlockIds.Count > 0)
            {
                foreach (var id in _pendingUnlockIds.Keys)
                    if (_pendingUnlockIds.TryRemove(id, out _))
                        unlockIds.Add(id);
            }
            if (unlockIds.Count > 0)
                Task.Run(() => Connection.SendUnlockObjectsBatchAsync(unlockIds.ToArray()));
        }

        /// <summary>
        /// Selecting an object another user holds is undone; selecting a free object claims it in
        /// _myLocks, queues a lock and cancels any queued unlock. For example, selecting A and
        /// deselecting it before the flush runs leaves only an unlock for A in the queues.
        /// </summary>
        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (_suppressLocks) return;

            var changed = false;
            foreach (var obj in e.RhinoObjects)
            {
                var remoteId = GetRemoteId(obj.Id);
                // The deselect and redraw are posted to the UI thread rather than run inside this
                // event.
                if (_remoteLocks.TryGetValue(remoteId, out _))
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        obj.Select(false);
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    }));
                }
                else if (_myLocks.TryAdd(remoteId, 0))
                {
                    // TryAdd fails for an id already held, so reselecting an owned object queues
                    // nothing new.
                    _pendingLockIds.TryAdd(remoteId, 0);
                    _pendingUnlockIds.TryRemove(remoteId, out _);
                    changed = true;
                }
            }
            if (changed) ScheduleLockFlush();
        }

        /// <summary>
        /// Releases only objects this client holds: an unlock is queued and any still-unsent lock
        /// for the same id is dropped.
        /// </summary>
        private void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (_suppressLocks) return;

            var changed = false;
            foreach (var obj in e.RhinoObjects)
            {
                var remoteId = GetRemoteId(obj.Id);
                if (_myLocks.TryRemove(remoteId, out _))
                {
                    _pendingUnlockIds.TryAdd(remoteId, 0);
                    _pendingLockIds.TryRemove(remoteId, out _);
                    changed = true;
                }
            }
            if (changed) ScheduleLockFlush();
        }

        /// <summary>
        /// Queues an unlock for every held id and empties the set; a flush is scheduled even when
        /// nothing was held, and FlushPendingLocks then sends nothing.
        /// </summary>
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (_suppressLocks) return;

            foreach (var remoteId in _myLocks.Keys)
            {
                _pendingUnlockIds.TryAdd(remoteId, 0);
                _pendingLockIds.TryRemove(remoteId, out _);
            }
            _myLocks.Clear();
            ScheduleLockFlush();
        }

        /// <summary>
        /// Records the lock for drawing and for the local checks. If the object is selected here,
        /// it is deselected under _receiving so OnDeselectObjects queues nothing, and this client's
        /// own lock on it is released with a single direct unlock message.
        /// </summary>
        private void OnRemoteObjectLocked(LockInfo info)
        {
            _remoteLocks[info.ObjectId] = info;
            _lockConduit.LockedObjects[info.ObjectId] = info;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                // Ids are resolved through the map first, then by parsing the id as a local Guid;
                // an id that is neither only triggers a redraw.
                if (!_remoteToLocal.TryGetValue(info.ObjectId, out var localId)
                    && !Guid.TryParse(info.ObjectId, out localId))
                {
                    doc.Views.Redraw();
                    return;
                }

                var obj = doc.Objects.FindId(localId);
                if (obj != null && obj.IsSelected(false) > 0)
                {
                    _receiving = true;
                    try
                    {
                        obj.Select(false);
                    }
                    finally
                    {
                        _receiving = false;
                    }
                    if (_myLocks.TryRemove(info.ObjectId, out _))
                        Task.Run(() => Connection.SendUnlockObjectAsync(info.ObjectId));
                    RhinoApp.WriteLine("[RhinoCollab] " + info.UserColor + " " + info.Username + " selected this object — releasing your selection");
                }
                doc.Views.Redraw();
            }));
        }

        /// <summary>
        /// Forgets the lock in both stores; removing an id that was never locked changes nothing,
        /// and the redraw targets the active document.
        /// </summary>
        private void OnRemoteObjectUnlocked(string objectId)
        {
            _remoteLocks.TryRemove(objectId, out _);
            _lockConduit.LockedObjects.TryRemove(objectId, out _);
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoDoc.ActiveDoc?.Views.Redraw()));
        }

        /// <summary>
        /// Flips camera sharing and returns the new state. Turning it on starts the timer with no
        /// delay and a LayoutPollMs period; turning it off disposes the timer and clears every
        /// remote camera being drawn.
        /// </summary>
        public bool ToggleCameras()
        {
            _camerasEnabled = !_camerasEnabled;
            if (_camerasEnabled)
            {
                _cameraConduit.Enabled = true;
                _cameraTimer = new System.Threading.Timer(BroadcastCamera, null, 0, LayoutPollMs);
            }
            else
            {
                _cameraTimer?.Dispose();
                _cameraTimer = null;
                _cameraConduit.UserCameras.Clear();
                _cameraConduit.Enabled = false;
            }
            return _camerasEnabled;
        }

        /// <summary>
        /// Timer callback on a pool thread: it reads the active viewport on the UI thread, sends
        /// only perspective views, and hands the send back to the pool so the UI thread does not
        /// wait on the network.
        /// </summary>
        private void BroadcastCamera(object state)
        {
            // Nothing is sent before the server has supplied this user's identity, since each
            // update carries its name and colour.
            if (!Connection.IsConnected || Connection.MyIdentity == null) return;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
                if (view == null) return;
                var viewport = view.ActiveViewport;
                if (!viewport.IsPerspectiveProjection) return;

                var position = viewport.CameraLocation;
                var target = viewport.CameraTarget;
                var identity = Connection.MyIdentity;
                var data = new CameraData
                {
                    Username = identity.Username,
                    UserColor = identity.Color,
                    PosX = position.X,
                    PosY = position.Y,
                    PosZ = position.Z,
                    TargetX = target.X,
                    TargetY = target.Y,
                    TargetZ = target.Z
                };
                Task.Run(() => Connection.SendCameraAsync(data));
            }));
        }

        /// <summary>
        /// Updates are keyed by username, so each user keeps only their latest camera; while
        /// sharing is off they are dropped instead of stored.
        /// </summary>
        private void OnRemoteCameraUpdated(CameraData data)
        {
            if (!_camerasEnabled) return;
            _cameraConduit.UserCameras[data.Username] = data;
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoDoc.ActiveDoc?.Views.Redraw()));
        }

        /// <summary>
        /// Identity and join messages trigger nothing here; a user's camera entry appears when
        /// their first camera update arrives.
        /// </summary>
        private void OnUserIdentity(UserInfo info)
        {
        }

        private void OnUserJoined(UserInfo info)
        {
        }

        /// <summary>
        /// Removes the leaving user's camera so it is no longer drawn.
        /// </summary>
        private void OnUserLeft(UserInfo info)
        {
            _cameraConduit.RemoveUser(info.Username);
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoDoc.ActiveDoc?.Views.Redraw()));
        }

        /// <summary>
        /// A kick takes the same save, upload, disconnect and close path as a dropped connection.
        /// </summary>
        private void OnSessionKicked(string reason)
        {
            SaveDisconnectAndClose();
        }

        /// <summary>
        /// Writes the bound document to a temp file on the UI thread, then on a pool thread uploads
        /// it and disconnects, and finally closes the document on the UI thread. Project id,
        /// connection state and document serial are captured first because everything after them
        /// runs later on other threads.
        /// </summary>
        public void SaveDisconnectAndClose()
        {
            // A second call while a disconnect is running returns at once; the flag is cleared
            // only in the final UI step.
            if (_disconnecting) return;
            _disconnecting = true;

            var projectId = Connection.CurrentProjectId;
            // A reconnecting connection counts as connected when deciding whether to upload.
            var wasConnected = Connection.IsConnected || Connection.IsReconnecting;
            var docSerial = _connectedDocSerialNumber;
            _skipEvents.Clear();
            _pendingTransform = null;
            _pendingTransformIds = null;
            // Layout polling is unhooked here and hooked again by the next join.
            try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }
            try
            {
                _cameraTimer?.Dispose();
                _cameraTimer = null;
            }
            catch { }

            // Carries the saved file path, or null on failure, from the UI thread to the upload
            // task.
            var exportTcs = new TaskCompletionSource<string>();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                string path = null;
                try
                {
                    var doc = docSerial != 0u ? RhinoDoc.FromRuntimeSerialNumber(docSerial) : RhinoDoc.ActiveDoc;
                    if (doc != null && projectId != null)
                    {
                        var dir = Path.Combine(Path.GetTempPath(), "RhinoCollab");
                        Directory.CreateDirectory(dir);
                        // Each project has one fixed snapshot path, autosave_<projectId>.3dm in a
                        // RhinoCollab folder under the temp directory, so a later save overwrites
                        // it.
                        path = Path.Combine(dir, "autosave_" + projectId + ".3dm");
                        // A full version-8 write is tried first and Export is the fallback; a null
                        // path afterwards means nothing was saved.
                        if (!WriteFullDoc(doc, path))
                        {
                            try
                            {
                                if (!doc.Export(path)) path = null;
                            }
                            catch
                            {
                                path = null;
                            }
                        }
                        if (path != null && File.Exists(path))
                        {
                            var sizeKb = new FileInfo(path).Length / 1024L;
                            RhinoApp.WriteLine($"[RhinoCollab] Saved local snapshot ({sizeKb} KB), uploading...");
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Local save failed: " + ex.Message);
                    path = null;
                }
                // Camera sharing is switched off on the UI thread, which also clears the cameras
                // being drawn.
                if (_camerasEnabled) ToggleCameras();
                // The result is set after a success and after a caught failure alike, so the
                // upload task does not wait out its timeout.
                exportTcs.TrySetResult(path);
            }));

            Task.Run(async () =>
            {
                string pathToUpload = null;
                var uploadSucceeded = false;
                try
                {
                    // The export gets up to 10 s on the UI thread; after that the upload is
                    // skipped and the close still goes ahead.
                    var finished = await Task.WhenAny(exportTcs.Task, Task.Delay(10000));
                    pathToUpload = finished == exportTcs.Task ? exportTcs.Task.Result : null;
                    if (wasConnected && pathToUpload != null && File.Exists(pathToUpload))
                    {
                        try
                        {
                            var uploadTask = Connection.SaveProjectFileAsync(pathToUpload);
                            // The upload gets up to 25 s; on a timeout the upload task is not
                            // cancelled, and the local copy is kept and its path printed.
                            if (await Task.WhenAny(uploadTask, Task.Delay(25000)) == uploadTask)
                            {
                                await uploadTask;
                                uploadSucceeded = true;
                                RhinoApp.WriteLine("[RhinoCollab] Upload complete.");
                            }
                            else
                            {
                                RhinoApp.WriteLine("[RhinoCollab] Upload timed out after 25 s; closing anyway. Local copy is at: " + pathToUpload);
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine("[RhinoCollab] Upload failed: " + ex.Message + ". Local copy is at: " + pathToUpload);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Disconnect+save error: " + ex.Message);
                }

                // The disconnect runs whether or not the upload worked.
                try { await Connection.DisconnectAsync(); } catch { }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        try
                        {
                            var doc = docSerial != 0u ? RhinoDoc.FromRuntimeSerialNumber(docSerial) : RhinoDoc.ActiveDoc;
                            if (doc != null)
                            {
                                // Modified is cleared before the close script runs, so unsaved
                                // changes do not hold up the close.
                                doc.Modified = false;
                                RhinoApp.RunScript("_-Close _No", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine("[RhinoCollab] Close error: " + ex.Message);
                        }
                        // The temp copy is deleted only after a confirmed upload; otherwise it
                        // stays at the path printed earlier.
                        if (uploadSucceeded && pathToUpload != null)
                        {
                            try { File.Delete(pathToUpload); } catch { }
                        }
                    }
                    finally
                    {
                        // Unbinding and clearing the flag sit in finally, so a failed close still
                        // leaves the plug-in ready to join again.
                        _connectedDocSerialNumber = 0u;
                        _disconnecting = false;
                    }
                }));
            });
        }

        /// <summary>
        /// Handles the bound document closing while connected: the snapshot is written
        /// synchronously while the document is still open, then uploaded and the connection closed
        /// on a pool thread. When the event carries no document, the active one is used.
        /// </summary>
        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (!Connection.IsConnected || _disconnecting) return;
            var closingDoc = e.Document;
            if (closingDoc != null && !IsConnectedDocument(closingDoc)) return;

            // Set before saving so the status handler and SaveDisconnectAndClose stand aside while
            // this path runs; the pool task clears it at the end.
            _disconnecting = true;
            var projectId = Connection.CurrentProjectId;
            string path = null;
            try
            {
                var doc = e.Document ?? RhinoDoc.ActiveDoc;
                if (doc != null && projectId != null)
                {
                    var dir = Path.Combine(Path.GetTempPath(), "RhinoCollab");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "autosave_" + projectId + ".3dm");
                    if (!WriteFullDoc(doc, path))
                    {
                        try
                        {
                            if (!doc.Export(path)) path = null;
                        }
                        catch
                        {
                            path = null;
                        }
                    }
                }
            }
            catch
            {
                path = null;
            }
            if (_camerasEnabled) ToggleCameras();
            // The document is unbound at once, so remote messages that arrive during the upload
            // are dropped.
            _connectedDocSerialNumber = 0u;

            Task.Run(async () =>
            {
                try
                {
                    if (path != null && File.Exists(path))
                    {
                        // This upload has no timeout, and the temp file is deleted only when the
                        // upload returns without throwing.
                        await Connection.SaveProjectFileAsync(path);
                        try { File.Delete(path); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Upload failed: " + ex.Message + ". Local copy is at: " + path);
                }
                try { await Connection.DisconnectAsync(); } catch { }
                _disconnecting = false;
            });
        }

        /// <summary>
        /// Colour goes out as separate R, G and B bytes with no alpha, and receivers rebuild it as
        /// fully opaque; oldName is passed only for renames.
        /// </summary>
        private LayerData BuildLayerData(Layer layer, string oldName = null)
        {
            // The parent is found by Guid in the active document, and the parent name is null for
            // top-level layers. Names are full paths ("Parent::Child"), as receivers look layers up
            // by full path, so renaming a parent changes what later messages point to.
            var doc = RhinoDoc.ActiveDoc;
            string parentName = null;
            // The loop stops at the first layer with the parent's Guid; a parent missing from the
            // active document leaves parentName null, and receivers then treat the layer as
            // top-level.
            if (layer.ParentLayerId != Guid.Empty && doc != null)
            {
                foreach (var candidate in doc.Layers)
                {
                    if (candidate.Id == layer.ParentLayerId)
                    {
                        parentName = candidate.FullPath;
                        break;
                    }
                }
            }
            return new LayerData
            {
                LayerName = layer.FullPath,
                OldLayerName = oldName,
                ColorR = layer.Color.R,
                ColorG = layer.Color.G,
                ColorB = layer.Color.B,
                Visible = layer.IsVisible,
                Locked = layer.IsLocked,
                ParentLayerName = parentName
            };
        }

        /// <summary>
        /// Sends layer additions, deletions, changes and undeletes from the bound document; an
        /// undeleted layer goes out as an addition.
        /// </summary>
        private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;

            var eventType = e.EventType;
            if (eventType == LayerTableEventType.Modified)
            {
                var newState = e.NewState;
                var oldState = e.OldState;
                // The flag is cleared by an action posted to the UI thread, so selection events
                // raised before that action runs are ignored.
                if (newState != null && oldState != null
                    && (newState.IsVisible != oldState.IsVisible || newState.IsLocked != oldState.IsLocked))
                {
                    // Visibility/lock changes fire selection events; ignore them until the UI settles
                    _suppressLocks = true;
                    RhinoApp.InvokeOnUiThread(new Action(() => { _suppressLocks = false; }));
                }
            }

            if (eventType == LayerTableEventType.Added)
            {
                var layer = e.NewState;
                if (layer == null) return;
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerAddedAsync(data));
                return;
            }
            if (eventType == LayerTableEventType.Deleted)
            {
                var layer = e.OldState;
                if (layer == null) return;
                // A deleted layer is described by its old state, so the receiver finds it by the
                // full path it had.
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerDeletedAsync(data));
                return;
            }
            if (eventType == LayerTableEventType.Modified)
            {
                var layer = e.NewState;
                var oldLayer = e.OldState;
                if (layer == null) return;
                // OldLayerName is set only when the full path changed: renaming "A::B" to "A::C"
                // sends LayerName "A::C" and OldLayerName "A::B", while a colour change sends
                // OldLayerName null.
                var oldName = oldLayer != null && oldLayer.FullPath != layer.FullPath ? oldLayer.FullPath : null;
                var data = BuildLayerData(layer, oldName);
                Task.Run(() => Connection.SendLayerModifiedAsync(data));
                return;
            }
            if (eventType == LayerTableEventType.Undeleted)
            {
                var layer = e.NewState;
                if (layer == null) return;
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerAddedAsync(data));
            }
        }

        /// <summary>
        /// Creates the layer named in a remote message unless a layer with that full path already
        /// exists, so a repeated add is ignored.
        /// </summary>
        private void OnRemoteLayerAdded(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                if (doc.Layers.FindByFullPath(data.LayerName, -1) >= 0) return;

                _receiving = true;
                try
                {
                    // The layer's own name is the last path segment, so "A::B::C" gives "C"; the
                    // parent is then looked up by full path, and a missing parent leaves the layer
                    // at top level.
                    var layer = new Layer
                    {
                        Name = data.LayerName.Split("::").Last(),
                        Color = System.Drawing.Color.FromArgb(data.ColorR, data.ColorG, data.ColorB),
                        IsVisible = data.Visible,
                        IsLocked = data.Locked
                    };
                    if (data.ParentLayerName != null)
                    {
                        var parentIndex = doc.Layers.FindByFullPath(data.ParentLayerName, -1);
                        if (parentIndex >= 0)
                            layer.ParentLayerId = doc.Layers[parentIndex].Id;
                    }
                    doc.Layers.Add(layer);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                }

                // Messages without a username are applied without a log line.
                if (data.Username != null)
                {
                    var color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine(color + " " + data.Username + " added layer \"" + data.LayerName + "\"");
                }
            }));
        }

        /// <summary>
        /// Finds the layer by its new full path and, for a rename, by OldLayerName; a layer found
        /// under neither is ignored.
        /// </summary>
        private void OnRemoteLayerModified(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                var index = doc.Layers.FindByFullPath(data.LayerName, -1);
                if (index < 0 && data.OldLayerName != null)
                    index = doc.Layers.FindByFullPath(data.OldLayerName, -1);
                if (index < 0) return;

                _receiving = true;
                // _suppressLocks is raised too, so selection events during the change do not touch
                // the lock queues.
                _suppressLocks = true;
                try
                {
                    var layer = doc.Layers[index];
                    layer.Name = data.LayerName.Split("::").Last();
                    layer.Color = System.Drawing.Color.FromArgb(data.ColorR, data.ColorG, data.ColorB);
                    layer.IsVisible = data.Visible;
                    layer.IsLocked = data.Locked;
                    // A null parent moves the layer to top level, while a parent path that is not
                    // found leaves the current parent as it is.
                    if (data.ParentLayerName != null)
                    {
                        var parentIndex = doc.Layers.FindByFullPath(data.ParentLayerName, -1);
                        if (parentIndex >= 0)
                            layer.ParentLayerId = doc.Layers[parentIndex].Id;
                    }
                    else
                    {
                        layer.ParentLayerId = Guid.Empty;
                    }
                    doc.Layers.Modify(layer, index, true);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                    _suppressLocks = false;
                }

                if (data.Username != null)
                {
                    var color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine(color + " " + data.Username + " modified layer \"" + data.LayerName + "\"");
                }
            }));
        }

        /// <summary>
        /// Deletes the layer at the given full path; a path that is not found is ignored.
        /// </summary>
        private void OnRemoteLayerDeleted(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                var index = doc.Layers.FindByFullPath(data.LayerName, -1);
                if (index < 0) return;

                _receiving = true;
                try
                {
                    doc.Layers.Delete(index, true);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                }

                if (data.Username != null)
                {
                    var color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine(color + " " + data.Username + " deleted layer \"" + data.LayerName + "\"");
                }
            }));
        }

        /// <summary>
        /// Captures the matrix and object ids before a command moves objects, so the replaces that
        /// follow are folded into one transform message when the command ends. Copies are skipped
        /// because their new objects go out through OnAddRhinoObject, and a second transform in the
        /// same command overwrites the first.
        /// </summary>
        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (e.ObjectsWillBeCopied) return;

            _pendingTransform = e.Transform;
            _pendingTransformIds = new HashSet<Guid>();
            foreach (var obj in e.Objects)
            {
                if (obj != null && obj.Id != Guid.Empty)
                    _pendingTransformIds.Add(obj.Id);
            }
        }

        /// <summary>
        /// Sends the pending transform as one message naming each affected object by remote id. The
        /// transform is cleared before any check, and nothing is sent when there are no ids or when
        /// the command also added an object.
        /// </summary>
        private void FlushPendingTransform()
        {
            var transform = _pendingTransform;
            var ids = _pendingTransformIds;
            _pendingTransform = null;
            if (!transform.HasValue || ids == null || ids.Count == 0) return;
            if (_newObjectAdded) return;

            var remoteIds = new List<string>();
            foreach (var id in ids)
                remoteIds.Add(GetRemoteId(id));

            var m = transform.Value;
            // Row-major order, index = 4 × row + column: a move by (5, 0, 0) puts 5 at index 3
            // (M03), and OnRemoteObjectsTransformed reads the same order back.
            var matrix = new double[]
            {
                m.M00, m.M01, m.M02, m.M03,
                m.M10, m.M11, m.M12, m.M13,
                m.M20, m.M21, m.M22, m.M23,
                m.M30, m.M31, m.M32, m.M33
            };
            var data = new TransformData { ObjectIds = remoteIds.ToArray(), Matrix = matrix };
            Task.Run(() => Connection.SendTransformAsync(data));
        }

        /// <summary>
        /// Writes a version-8 .3dm with history, render meshes, preview image and user data,
        /// without dialogs; any exception is reported as false so callers fall back to Export.
        /// </summary>
        private static bool WriteFullDoc(RhinoDoc doc, string path)
        {
            try
            {
                var options = new FileWriteOptions
                {
                    FileVersion = 8,
                    IncludeHistory = true,
                    IncludeRenderMeshes = true,
                    IncludePreviewImage = true,
                    WriteUserData = true,
                    SuppressDialogBoxes = true
                };
                return doc.WriteFile(path, options);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a new local object. Ids swallowed after a replace and ids already mapped (seeded,
        /// replayed or added remotely) are skipped; the object keeps its own Guid string as remote
        /// id, and the mapping is recorded before sending, so a delete or replace right after finds
        /// it.
        /// </summary>
        private void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;
            if (_skipEvents.TryRemove(e.ObjectId, out _)) return;
            if (_localToRemote.ContainsKey(e.ObjectId)) return;

            _newObjectAdded = true;
            var localId = e.ObjectId;
            var objectType = e.TheObject.ObjectType.ToString();
            // The geometry is duplicated here, so the pool task serialises a copy that later edits
            // cannot change.
            var geometry = e.TheObject.Geometry.Duplicate();
            // The layer is read by index from the object's document, and its full path is what
            // receivers look layers up by.
            var layerName = e.TheObject.Document?.Layers[e.TheObject.Attributes.LayerIndex]?.FullPath;
            var remoteId = localId.ToString();
            _localToRemote[localId] = remoteId;
            _remoteToLocal[remoteId] = localId;

            Task.Run(async () =>
            {
                var json = geometry.ToJSON(null) ?? "";
                // Geometry that serialises to nothing is not sent, but its mapping stays.
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData { ObjectId = remoteId, ObjectType = objectType, GeometryJson = json, LayerName = layerName };
                await Connection.SendObjectAddedAsync(data);
            });
        }

        /// <summary>
        /// Sends a delete only for mapped objects, and never for one another user has locked. A
        /// held lock is released first, then both map entries are removed.
        /// </summary>
        private void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;
            if (_skipEvents.TryRemove(e.ObjectId, out _)) return;
            if (!_localToRemote.TryGetValue(e.ObjectId, out var remoteId)) return;
            if (_remoteLocks.ContainsKey(remoteId)) return;

            if (_myLocks.TryRemove(remoteId, out _))
                Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));

            _localToRemote.TryRemove(e.ObjectId, out _);
            _remoteToLocal.TryRemove(remoteId, out _);
            Task.Run(() => Connection.SendObjectDeletedAsync(remoteId));
        }

        /// <summary>
        /// An undeleted object is sent again as an add under its own Guid; unlike OnAddRhinoObject,
        /// it checks neither skipped ids nor existing mappings.
        /// </summary>
        private void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;

            var localId = e.ObjectId;
            var objectType = e.TheObject.ObjectType.ToString();
            var geometry = e.TheObject.Geometry.Duplicate();
            var layerName = e.TheObject.Document?.Layers[e.TheObject.Attributes.LayerIndex]?.FullPath;
            var remoteId = localId.ToString();
            _localToRemote[localId] = remoteId;
            _remoteToLocal[remoteId] = localId;

            Task.Run(async () =>
            {
                var json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData { ObjectId = remoteId, ObjectType = objectType, GeometryJson = json, LayerName = layerName };
                await Connection.SendObjectAddedAsync(data);
            });
        }

        /// <summary>
        /// Moves the remote id from the old object to the replacing one and marks both ids so the
        /// add and delete events around the replace are skipped. If the object belongs to the
        /// pending transform only its id is updated; otherwise its new geometry goes out as a
        /// modify.
        /// </summary>
        private void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.NewRhinoObject.Document)) return;

            var remoteId = _localToRemote.TryGetValue(e.ObjectId, out var mapped) ? mapped : e.ObjectId.ToString();
            // Edits to an object another user holds are not sent, and the mapping is left as it
            // was.
            if (_remoteLocks.ContainsKey(remoteId)) return;

            var newLocalId = e.NewRhinoObject.Id;
            _skipEvents[e.ObjectId] = 0;
            _skipEvents[newLocalId] = 0;
            _localToRemote.TryRemove(e.ObjectId, out _);
            _localToRemote[newLocalId] = remoteId;
            _remoteToLocal[remoteId] = newLocalId;
            if (_myLocks.TryRemove(GetRemoteId(e.ObjectId), out _))
                _myLocks.TryAdd(remoteId, 0);

            // Part of a transform: the whole command is sent as one matrix when it ends
            if (_pendingTransformIds != null && _pendingTransformIds.Contains(e.ObjectId))
            {
                // Swapping the id keeps the pending set pointing at the live object for any later
                // replace in the same command.
                _pendingTransformIds.Remove(e.ObjectId);
                _pendingTransformIds.Add(newLocalId);
                return;
            }

            var objectType = e.NewRhinoObject.ObjectType.ToString();
            var geometry = e.NewRhinoObject.Geometry.Duplicate();
            var layerName = e.NewRhinoObject.Document?.Layers[e.NewRhinoObject.Attributes.LayerIndex]?.FullPath;

            Task.Run(async () =>
            {
                var json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData { ObjectId = remoteId, ObjectType = objectType, GeometryJson = json, LayerName = layerName };
                await Connection.SendObjectModifiedAsync(data);
            });
        }

        /// <summary>
        /// Only a layer change is sent, as a modify carrying the full geometry and the new layer's
        /// path; attribute changes that leave the layer unchanged stay local.
        /// </summary>
        private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (e.OldAttributes.LayerIndex == e.NewAttributes.LayerIndex) return;

            var remoteId = _localToRemote.TryGetValue(e.RhinoObject.Id, out var mapped) ? mapped : e.RhinoObject.Id.ToString();
            if (_remoteLocks.ContainsKey(remoteId)) return;

            var objectType = e.RhinoObject.ObjectType.ToString();
            var geometry = e.RhinoObject.Geometry.Duplicate();
            var layerName = e.Document?.Layers[e.NewAttributes.LayerIndex]?.FullPath;

            Task.Run(async () =>
            {
                var json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData { ObjectId = remoteId, ObjectType = objectType, GeometryJson = json, LayerName = layerName };
                await Connection.SendObjectModifiedAsync(data);
            });
        }

        /// <summary>
        /// An add for an id that is already mapped is ignored while that object still exists; if it
        /// is gone, the stale pair is dropped and the object is added again. Unknown ids are parsed
        /// on a pool thread before the UI-thread add.
        /// </summary>
        private void OnRemoteObjectAdded(RhinoObjectData data)
        {
            if (_remoteToLocal.TryGetValue(data.ObjectId, out var existingLocalId))
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (GetConnectedDoc()?.Objects.FindId(existingLocalId) != null) return;
                    _remoteToLocal.TryRemove(data.ObjectId, out _);
                    _localToRemote.TryRemove(existingLocalId, out _);
                    ApplyRemoteAdd(data);
                }));
                return;
            }
            Task.Run(() => ApplyRemoteAdd(data));
        }

        /// <summary>
        /// Parses the geometry on the calling thread and adds it to the bound document on the UI
        /// thread, keeping the sender's id as the object Guid when it parses, so both clients share
        /// one id.
        /// </summary>
        private void ApplyRemoteAdd(RhinoObjectData data)
        {
            var geometry = Rhino.Runtime.CommonObject.FromJSON(data.GeometryJson) as GeometryBase;
            if (geometry == null) return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                var attributes = new ObjectAttributes();
                if (Guid.TryParse(data.ObjectId, out var objectId))
                    attributes.ObjectId = objectId;

                _receiving = true;
                try
                {
                    if (data.LayerName != null)
                    {
                        var layerIndex = doc.Layers.FindByFullPath(data.LayerName, -1);
                        // A missing layer is created before the object is placed on it.
                        if (layerIndex < 0)
                            layerIndex = doc.Layers.Add(new Layer { Name = data.LayerName });
                        if (layerIndex >= 0)
                            attributes.LayerIndex = layerIndex;
                    }
                    var localId = doc.Objects.Add(geometry, attributes);
                    // Guid.Empty means the add failed, and then no mapping is recorded.
                    if (localId != Guid.Empty)
                    {
                        _remoteToLocal[data.ObjectId] = localId;
                        _localToRemote[localId] = data.ObjectId;
                    }
                    // The redraw is left to the next idle pass.
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
            }));
        }

        /// <summary>
        /// Drops any lock on the object first, even when no document is bound, then deletes the
        /// object on the UI thread and removes its mapping; an id that resolves to no object is
        /// left alone, mapping included.
        /// </summary>
        private void OnRemoteObjectDeleted(string objectId, UserInfo userInfo)
        {
            _remoteLocks.TryRemove(objectId, out _);
            _lockConduit.LockedObjects.TryRemove(objectId, out _);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                if (!_remoteToLocal.TryGetValue(objectId, out var localId)
                    && !Guid.TryParse(objectId, out localId))
                    return;

                var obj = doc.Objects.FindId(localId);
                if (obj == null) return;

                _receiving = true;
                try
                {
                    doc.Objects.Delete(obj);
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
                _remoteToLocal.TryRemove(objectId, out _);
                _localToRemote.TryRemove(localId, out _);
            }));
        }

        /// <summary>
        /// Parses off the UI thread and applies on it; geometry that does not parse is dropped.
        /// </summary>
        private void OnRemoteObjectModified(RhinoObjectData data)
        {
            Task.Run(() =>
            {
                var geometry = Rhino.Runtime.CommonObject.FromJSON(data.GeometryJson) as GeometryBase;
                if (geometry == null) return;
                RhinoApp.InvokeOnUiThread(new Action(() => ApplyRemoteModify(data, geometry)));
            });
        }

        /// <summary>
        /// Finds the target by mapping first, then by the id parsed as a Guid, and replaces its
        /// geometry; if neither finds an object, the geometry is added as a new one with a fresh
        /// mapping.
        /// </summary>
        private void ApplyRemoteModify(RhinoObjectData data, GeometryBase geometry)
        {
            var doc = GetConnectedDoc();
            if (doc == null) return;

            var localId = Guid.Empty;
            RhinoObject existing = null;
            if (_remoteToLocal.TryGetValue(data.ObjectId, out var mappedId))
            {
                localId = mappedId;
                existing = doc.Objects.FindId(localId);
            }
            if (existing == null && Guid.TryParse(data.ObjectId, out var parsedId))
            {
                localId = parsedId;
                existing = doc.Objects.FindId(parsedId);
            }

            var layerIndex = -1;
            _receiving = true;
            try
            {
                if (data.LayerName != null)
                {
                    layerIndex = doc.Layers.FindByFullPath(data.LayerName, -1);
                    // A layer named by the message but missing here is created, as in
                    // ApplyRemoteAdd.
                    if (layerIndex < 0)
                        layerIndex = doc.Layers.Add(new Layer { Name = data.LayerName });
                }
                if (existing != null)
                {
                    var replaced = false;
                    try
                    {
                        // The generic replace is tried first; if it fails or throws, the typed
                        // overloads below are tried.
                        replaced = doc.Objects.Replace(localId, geometry, true);
                    }
                    catch { }
                    if (!replaced)
                    {
                        try
                        {
                            // Extrusion and SubD are tested before Surface; Extrusion derives from
                            // Surface in RhinoCommon, so testing Surface earlier would send
                            // extrusions to the surface overload.
                            if (geometry is Brep brep) replaced = doc.Objects.Replace(localId, brep);
                            else if (geometry is Mesh mesh) replaced = doc.Objects.Replace(localId, mesh);
                            else if (geometry is Curve curve) replaced = doc.Objects.Replace(localId, curve);
                            else if (geometry is Extrusion extrusion) replaced = doc.Objects.Replace(localId, extrusion);
                            else if (geometry is SubD subd) replaced = doc.Objects.Replace(localId, subd);
                            else if (geometry is Surface surface) replaced = doc.Objects.Replace(localId, surface);
                        }
                        catch { }
                    }
                    // The layer is set only after a successful replace and only when it differs,
                    // through a duplicated attribute set.
                    if (replaced && layerIndex >= 0)
                    {
                        var updated = doc.Objects.FindId(localId);
                        if (updated != null && updated.Attributes.LayerIndex != layerIndex)
                        {
                            var attributes = updated.Attributes.Duplicate();
                            attributes.LayerIndex = layerIndex;
                            doc.Objects.ModifyAttributes(localId, attributes, true);
                        }
                    }
                    if (!replaced)
                        RhinoApp.WriteLine("[RhinoCollab] Replace failed for " + data.ObjectType + " — skipping");
                }
                else
                {
                    // No ObjectId is set here, so Rhino picks the new object's Guid, and the maps
                    // link it to the remote id.
                    var attributes = new ObjectAttributes();
                    if (layerIndex >= 0) attributes.LayerIndex = layerIndex;
                    var newId = doc.Objects.Add(geometry, attributes);
                    if (newId != Guid.Empty)
                    {
                        _remoteToLocal[data.ObjectId] = newId;
                        _localToRemote[newId] = data.ObjectId;
                    }
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        }

        /// <summary>
        /// Rebuilds the 4 × 4 matrix from the 16 row-major values and applies it to each listed
        /// object by replacing it with a transformed copy; ids that resolve to nothing are skipped.
        /// Messages with fewer than 16 values or no id list are ignored.
        /// </summary>
        private void OnRemoteObjectsTransformed(TransformData data)
        {
            if (data?.ObjectIds == null || data.Matrix == null || data.Matrix.Length < 16) return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                // Starts from the identity and overwrites all 16 entries.
                var xform = Transform.Identity;
                xform.M00 = data.Matrix[0];
                xform.M01 = data.Matrix[1];
                xform.M02 = data.Matrix[2];
                xform.M03 = data.Matrix[3];
                xform.M10 = data.Matrix[4];
                xform.M11 = data.Matrix[5];
                xform.M12 = data.Matrix[6];
                xform.M13 = data.Matrix[7];
                xform.M20 = data.Matrix[8];
                xform.M21 = data.Matrix[9];
                xform.M22 = data.Matrix[10];
                xform.M23 = data.Matrix[11];
                xform.M30 = data.Matrix[12];
                xform.M31 = data.Matrix[13];
                xform.M32 = data.Matrix[14];
                xform.M33 = data.Matrix[15];

                _receiving = true;
                try
                {
                    foreach (var remoteId in data.ObjectIds)
                    {
                        if (!_remoteToLocal.TryGetValue(remoteId, out var localId)
                            && !Guid.TryParse(remoteId, out localId))
                            continue;

                        var obj = doc.Objects.FindId(localId);
                        if (obj == null) continue;

                        // The object's geometry is copied before transforming, and the copy is
                        // what replaces it.
                        var geometry = obj.Geometry.Duplicate();
                        geometry.Transform(xform);
                        var replaced = false;
                        try
                        {
                            replaced = doc.Objects.Replace(localId, geometry, true);
                        }
                        catch { }
                        if (!replaced)
                        {
                            try
                            {
                                if (geometry is Brep brep) replaced = doc.Objects.Replace(localId, brep);
                                else if (geometry is Mesh mesh) replaced = doc.Objects.Replace(localId, mesh);
                                else if (geometry is Curve curve) replaced = doc.Objects.Replace(localId, curve);
                                else if (geometry is Extrusion extrusion) replaced = doc.Objects.Replace(localId, extrusion);
                                else if (geometry is SubD subd) replaced = doc.Objects.Replace(localId, subd);
                                else if (geometry is Surface surface) replaced = doc.Objects.Replace(localId, surface);
                            }
                            catch { }
                        }
                    }
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
            }));
        }

        /// <summary>
        /// Each call adds one more subscription; JoinProjectAsync calls StopLayoutPolling first so
        /// that only one stays.
        /// </summary>
        public void StartLayoutPolling()
        {
            RhinoApp.Idle += OnIdleLayoutPoll;
        }

        public void StopLayoutPolling()
        {
            RhinoApp.Idle -= OnIdleLayoutPoll;
        }

        /// <summary>
        /// Runs on every idle pass: it performs any redraw a remote apply requested, then, at most
        /// once per LayoutPollMs while connected and bound, compares the bound document's page
        /// views with _lastLayoutSnapshot and sends deletes, size changes and additions. Because
        /// layouts are keyed by name, a local rename goes out as one delete and one add.
        /// </summary>
        private void OnIdleLayoutPoll(object sender, EventArgs e)
        {
            try
            {
                // The redraw comes before the connection checks, so it still runs while
                // disconnected.
                if (_needsRedraw)
                {
                    _needsRedraw = false;
                    try
                    {
                        var redrawDoc = _connectedDocSerialNumber != 0u
                            ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                            : RhinoDoc.ActiveDoc;
                        redrawDoc?.Views.Redraw();
                    }
                    catch { }
                }

                if (!Connection.IsConnected) return;
                if (_applyingRemoteLayout) return;
                if (_disconnecting) return;
                if (_connectedDocSerialNumber == 0u) return;

                var now = DateTime.UtcNow;
                // Throttles polling: with the 500 ms gap, an idle pass 300 ms after the last poll
                // returns here and one at 520 ms polls.
                if ((now - _lastLayoutPoll).TotalMilliseconds < LayoutPollMs) return;
                _lastLayoutPoll = now;

                var doc = RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);
                if (doc == null) return;

                RhinoPageView[] pageViews;
                try
                {
                    pageViews = doc.Views.GetPageViews();
                }
                catch
                {
                    return;
                }
                if (pageViews == null) return;

                var current = new Dictionary<string, LayoutData>();
                foreach (var pageView in pageViews)
                {
                    string name;
                    double width, height;
                    try
                    {
                        name = pageView.PageName ?? "";
                        width = pageView.PageWidth;
                        height = pageView.PageHeight;
                    }
                    catch
                    {
                        continue;
                    }
                    // Pages with an empty name are ignored, and two pages with the same name
                    // collapse into the last one read.
                    if (!string.IsNullOrEmpty(name))
                        current[name] = new LayoutData { Name = name, PageWidth = width, PageHeight = height };
                }

                // Names in the snapshot that are gone from the document are sent as deletes; the
                // keys are copied first because entries are removed inside the loop.
                foreach (var name in _lastLayoutSnapshot.Keys.ToArray())
                {
                    if (current.ContainsKey(name)) continue;
                    var deleted = _lastLayoutSnapshot[name];
                    _lastLayoutSnapshot.Remove(name);
                    Task.Run(() => Connection.SendLayoutDeletedAsync(deleted));
                }

                foreach (var kv in current)
                {
                    if (_lastLayoutSnapshot.TryGetValue(kv.Key, out var previous))
                    {
                        // A change of more than 0.001 in width or height counts as a modify;
                        // smaller differences count as unchanged, and the snapshot keeps the old
                        // size.
                        if (Math.Abs(previous.PageWidth - kv.Value.PageWidth) > 0.001
                            || Math.Abs(previous.PageHeight - kv.Value.PageHeight) > 0.001)
                        {
                            _lastLayoutSnapshot[kv.Key] = kv.Value;
                            Task.Run(() => Connection.SendLayoutModifiedAsync(kv.Value));
                        }
                    }
                    else
                    {
                        // A new name is recorded and sent as an add.
                        _lastLayoutSnapshot[kv.Key] = kv.Value;
                        Task.Run(() => Connection.SendLayoutAddedAsync(kv.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                try { RhinoApp.WriteLine("[RhinoCollab] layout poll error: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Creates the page view named in a remote message unless one with exactly that name
        /// exists; the size is used only when both width and height are positive.
        /// </summary>
        private void OnRemoteLayoutAdded(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                try
                {
                    foreach (var pageView in doc.Views.GetPageViews())
                    {
                        if (string.Equals(pageView.PageName, data.Name, StringComparison.Ordinal))
                            return;
                    }
                }
                catch { }

                _applyingRemoteLayout = true;
                try
                {
                    var added = data.PageWidth > 0d && data.PageHeight > 0d
                        ? doc.Views.AddPageView(data.Name, data.PageWidth, data.PageHeight)
                        : doc.Views.AddPageView(data.Name);
                    // The snapshot takes the size the new page actually has, so the next poll sees
                    // no difference and sends nothing back.
                    if (added != null)
                        _lastLayoutSnapshot[data.Name] = new LayoutData { Name = data.Name, PageWidth = added.PageWidth, PageHeight = added.PageHeight };
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Could not apply remote layout add: " + ex.Message);
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }

                if (data.Username != null)
                {
                    var color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine(color + " " + data.Username + " added layout \"" + data.Name + "\"");
                }
            }));
        }

        /// <summary>
        /// Finds the page by OldName when given, otherwise by Name, then renames and resizes it; a
        /// non-positive size leaves that dimension as it is. A return from inside the try still
        /// runs the finally block, so _applyingRemoteLayout is cleared.
        /// </summary>
        private void OnRemoteLayoutModified(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                _applyingRemoteLayout = true;
                try
                {
                    RhinoPageView target = null;
                    foreach (var pageView in doc.Views.GetPageViews())
                    {
                        var lookupName = !string.IsNullOrEmpty(data.OldName) ? data.OldName : data.Name;
                        if (string.Equals(pageView.PageName, lookupName, StringComparison.Ordinal))
                        {
                            target = pageView;
                            break;
                        }
                    }
                    if (target == null) return;

                    if (!string.Equals(target.PageName, data.Name, StringComparison.Ordinal))
                        target.PageName = data.Name;
                    if (data.PageWidth > 0d)
                        target.PageWidth = data.PageWidth;
                    if (data.PageHeight > 0d)
                        target.PageHeight = data.PageHeight;

                    // The snapshot moves to the new name, so the poll does not report the rename
                    // as a delete and an add.
                    if (!string.IsNullOrEmpty(data.OldName) && data.OldName != data.Name)
                        _lastLayoutSnapshot.Remove(data.OldName);
                    _lastLayoutSnapshot[data.Name] = new LayoutData { Name = data.Name, PageWidth = target.PageWidth, PageHeight = target.PageHeight };
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[RhinoCollab] Could not apply remote layout modify: " + ex.Message);
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }
            }));
        }

        /// <summary>
        /// Closes the first page view with the given name and removes it from the snapshot, so the
        /// next poll does not send the delete back; an unknown name only removes the snapshot
        /// entry.
        /// </summary>
        private void OnRemoteLayoutDeleted(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                _applyingRemoteLayout = true;
                try
                {
                    foreach (var pageView in doc.Views.GetPageViews())
                    {
                        if (string.Equals(pageView.PageName, data.Name, StringComparison.Ordinal))
                        {
                            try { pageView.Close(); } catch { }
                            break;
                        }
                    }
                    _lastLayoutSnapshot.Remove(data.Name);
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }
            }));
        }

        /// <summary>
        /// At the end of each command the pending transform is sent, per-command state is reset,
        /// and any lock on an object that is no longer selected or no longer exists is released.
        /// All errors are swallowed.
        /// </summary>
        private void OnCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                if (Connection.IsConnected && !_disconnecting)
                    FlushPendingTransform();
                // Reset whether or not anything was sent, so a transform never carries over into
                // the next command.
                _pendingTransformIds = null;
                _pendingTransform = null;
                _newObjectAdded = false;

                if (Connection.IsConnected && !_disconnecting && _myLocks.Count > 0)
                {
                    var doc = GetConnectedDoc();
                    if (doc != null)
                    {
                        // Keys are copied first because entries are removed while looping.
                        foreach (var remoteId in _myLocks.Keys.ToArray())
                        {
                            if (!_remoteToLocal.TryGetValue(remoteId, out var localId)
                                && !Guid.TryParse(remoteId, out localId))
                                continue;

                            var obj = doc.Objects.FindId(localId);
                            if (obj == null || obj.IsSelected(false) == 0)
                            {
                                if (_myLocks.TryRemove(remoteId, out _))
                                    Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after the server finishes replaying the project: every object whose remote id is
        /// not a key of _remoteToLocal is deleted, and its entry in _localToRemote is dropped.
        /// </summary>
        private void OnReplayCompleted()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                _receiving = true;
                try
                {
                    // Anything in the document the server did not replay is an orphan
                    var knownRemoteIds = new HashSet<string>(_remoteToLocal.Keys);
                    var orphans = new List<Guid>();
                    foreach (var obj in doc.Objects)
                    {
                        if (obj == null || obj.Id == Guid.Empty) continue;
                        var remoteId = _localToRemote.TryGetValue(obj.Id, out var mapped) ? mapped : obj.Id.ToString();
                        // An unmapped object is checked under its own Guid string, the same id
                        // GetRemoteId gives it.
                        if (!knownRemoteIds.Contains(remoteId))
                            orphans.Add(obj.Id);
                    }

                    // Counts only the orphans still found at delete time.
                    var removed = 0;
                    foreach (var id in orphans)
                    {
                        var obj = doc.Objects.FindId(id);
                        if (obj != null)
                        {
                            doc.Objects.Delete(obj);
                            removed++;
                        }
                        _localToRemote.TryRemove(id, out _);
                    }
                    if (removed > 0)
                    {
                        RhinoApp.WriteLine($"[RhinoCollab] Reconciliation: removed {removed} orphaned object(s)");
                        doc.Views.Redraw();
                    }
                    RhinoApp.WriteLine("[RhinoCollab] Sync reconciliation complete.");
                }
                finally
                {
                    // EndRemoteApply leaves the document unmodified after the cleanup deletes.
                    EndRemoteApply(doc);
                }
            }));
        }
    }
}
