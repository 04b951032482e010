using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using RhinoCollab.Plugin.UI;

namespace RhinoCollab.Plugin;

public class SyncEngine
{
    public CollabConnection Connection { get; }

    // Bidirectional ID mapping: remote GUID <-> local GUID
    private readonly ConcurrentDictionary<string, Guid> _remoteToLocal = new();
    private readonly ConcurrentDictionary<Guid, string> _localToRemote = new();

    // Bidirectional ID mapping: shared block-definition id <-> local definition GUID.
    // Definition ids must be plain editable GUIDs (NOT prefixed) so the web side can resolve them in its DB.
    private readonly ConcurrentDictionary<string, Guid> _defRemoteToLocal = new();
    private readonly ConcurrentDictionary<Guid, string> _defLocalToRemote = new();
    // Instance references awaiting their definition geometry (correctness-over-latency buffer).
    private readonly ConcurrentDictionary<string, List<RhinoObjectData>> _pendingInstances = new();
    // Objects deliberately deleted remotely before they could be materialized locally (so a late add becomes a no-op).
    private readonly ConcurrentDictionary<string, byte> _pendingDeletes = new();

    // Remote lock tracking
    private readonly ConcurrentDictionary<string, LockInfo> _remoteLocks = new();
    private readonly ConcurrentDictionary<string, byte> _myLocks = new();
    private readonly LockConduit _lockConduit = new();
    private readonly CameraConduit _cameraConduit = new();

    private bool _receiving;
    private volatile bool _inBlockEdit;
    private System.Threading.Timer? _cameraTimer;
    private bool _camerasEnabled;
    private System.Threading.Timer? _autosaveTimer;
    private int _autosaveTick;
    private const int ExportTimeoutMs = 30000;

    // Echo-prevention for in-progress fast transforms
    private ConcurrentDictionary<Guid, byte> _skipEvents = new();
    private volatile bool _suppressLocks;
    private Transform? _pendingTransform;
    private HashSet<Guid>? _pendingTransformIds;
    private HashSet<Guid>? _preBlockObjectIds;

    // Deferred redraw — avoids re-entrant viewport rendering that hijacks pointer input.
    private volatile bool _newObjectAdded;
    private volatile bool _needsRedraw;
    private volatile bool _disconnecting;
    // The document this collab session belongs to (runtime serial). Only its events are synced.
    private uint _connectedDocSerialNumber;
    private int _autosaveInFlight;

    // Layout synchronization — polled on idle to detect Page View changes from other users.
    private Dictionary<string, LayoutData> _lastLayoutSnapshot = new();
    private const int LayoutPollMs = 500;
    private DateTime _lastLayoutPoll = DateTime.MinValue;
    private bool _applyingRemoteLayout;

    public SyncEngine(CollabConnection connection)
    {
        Connection = connection;
    }

    public DateTime? LastSavedUtc { get; private set; }
    public string? LastSaveError { get; private set; }

    // Mark the connection tearing down, so incidental doc activity during shutdown can't start
    // another save cycle.
    public void SetDisconnecting(bool value)
    {
        _disconnecting = value;
    }

    // End the remote-apply bracket: clear the receiving flag and reset the doc's modified state.
    private void EndRemoteApply(RhinoDoc? doc)
    {
        _receiving = false;
        if (doc == null) return;
        // Clearing Modified keeps remote edits from marking the local document as having unsaved
        // changes.
        try { doc.Modified = false; } catch { }
    }

    // ==================== DOCUMENT AUTOSAVE ====================

    // Register the document this session belongs to and (re)start the autosave timer and layout polling.
    public void SetConnectedDocument(RhinoDoc? doc)
    {
        _connectedDocSerialNumber = doc?.RuntimeSerialNumber ?? 0;
        // Registering a document again replaces the previous timer, so only one autosave timer is
        // ever running.
        try { _autosaveTimer?.Dispose(); _autosaveTimer = null; } catch { }
        if (doc != null)
        {
            // Restart the 6-tick cycle so the first upload for a new document comes 180 s after it
            // is registered.
            _autosaveTick = 0;
            // No initial fire: the disk file was already written moments before connecting.
            _autosaveTimer = new System.Threading.Timer(
                _ => AutosaveTick(), null, ExportTimeoutMs, ExportTimeoutMs);
            StopLayoutPolling();
            StartLayoutPolling();
        }
    }

    private void AutosaveTick()
    {
        if (_disconnecting || !Connection.IsConnected) return;
        Rhino.RhinoApp.InvokeOnUiThread(() => { try { RhinoDoc? d = GetConnectedDoc(); if (d != null) d.Modified = false; } catch { } });

        _autosaveTick++;
        // Snapshot and upload the doc on every 6th tick.
        if (_autosaveTick % 6 != 0) return;

        string? projectId = Connection.CurrentProjectId;
        if (string.IsNullOrEmpty(projectId)) return;

        if (_connectedDocSerialNumber == 0)
        {
            // Skipping writes nothing, leaving the last good snapshot on the server.
            LastSaveError = "Autosave skipped: no connected document is registered.";
            RhinoApp.WriteLine("[RhinoCollab] " + LastSaveError);
            return;
        }

        // Don't stack up saves when one is already in flight.
        if (Interlocked.CompareExchange(ref _autosaveInFlight, 1, 0) != 0) return;

        string? projectName = Connection.CurrentProjectName;
        Task.Run(async () =>
        {
            try
            {
                await UploadSnapshotAsync(projectId, projectName, "Autosave");
            }
            catch (Exception ex) { RhinoApp.WriteLine($"[RhinoCollab] Autosave error: {ex.Message}"); }
            finally { Interlocked.Exchange(ref _autosaveInFlight, 0); }
        });
    }

    // Export the document to a temp file (on the UI thread), then upload that file straight to the server.
    // Returns true if the server accepted it.
    private async Task<bool> UploadSnapshotAsync(string projectId, string? projectName, string label)
    {
        var exportTcs = new TaskCompletionSource<string?>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            string? path = null;
            try
            {
                RhinoDoc? doc = GetConnectedDoc();
                // Write to the COLLAB-CACHE folder, never the project dir: a lingering .3dm there
                // shows up as a duplicate project in the server's project list.
                if (doc != null)
                {
                    path = CollabPaths.CacheFile(projectName);
                    // Full document write first; Export is the fallback.
                    if (!WriteFullDoc(doc, path))
                    {
                        try { if (!doc.Export(path)) path = null; }
                        catch { path = null; }
                    }
                    // Writing a copy doesn't save the doc itself, so the flag is cleared by hand
                    // here.
                    doc.Modified = false;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RhinoCollab] {label}: export failed: {ex.Message}");
                path = null;
            }
            exportTcs.TrySetResult(path);
        });

        // If the UI thread hasn't produced the file within 30 s, this is treated as a failure. The
        // callback may still finish later and leave a file in the cache folder.
        string? filePath = await Task.WhenAny(exportTcs.Task, Task.Delay(ExportTimeoutMs)) == exportTcs.Task
            ? exportTcs.Task.Result : null;

        // A null path means both the full write and the Export fallback failed, or no connected
        // doc was found.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            LastSaveError = $"{label}: could not write a snapshot.";
            RhinoApp.WriteLine($"[RhinoCollab] {LastSaveError}");
            return false;
        }

        return await UploadSnapshotFileAsync(filePath, projectId, projectName, label);
    }

    // Upload an already-exported snapshot file. One bad upload must never crash the plugin.
    private async Task<bool> UploadSnapshotFileAsync(string path, string projectId, string? projectName, string label)
    {
        try
        {
            await Connection.SaveProjectFileAsync(path, projectId);
            LastSavedUtc = DateTime.UtcNow;
            LastSaveError = null;
            // The temp file is removed only after the server accepts it. On failure it is moved to
            // the recovery folder instead of being lost.
            try { File.Delete(path); } catch { }
            RhinoApp.WriteLine($"[RhinoCollab] {label}: saved to the server.");
            return true;
        }
        catch (Exception ex)
        {
            LastSaveError = $"{label}: upload failed ({ex.Message}).";
            RhinoApp.WriteLine($"[RhinoCollab] {LastSaveError}");
            // PromoteToRecovery may return null; then there is no local copy to report.
            string? recovered = CollabPaths.PromoteToRecovery(path, projectName);
            if (recovered != null) RhinoApp.WriteLine($"[RhinoCollab] Your work was kept locally at: {recovered}");
            return false;
        }
    }

    // ==================== SYNC STATE ====================

    public void ResetSyncState()
    {
        // Every map is cleared, including pending instances and pending deletes, so nothing
        // buffered from an earlier session applies to the next one.
        _remoteToLocal.Clear();
        _localToRemote.Clear();
        _defRemoteToLocal.Clear();
        _defLocalToRemote.Clear();
        _pendingInstances.Clear();
        _pendingDeletes.Clear();
        _remoteLocks.Clear();
        _myLocks.Clear();
        _skipEvents.Clear();
        _pendingTransform = null;
        _pendingTransformIds = null;
        _lastLayoutSnapshot.Clear();
    }

    // The saved file's existing object GUIDs become the mapping baseline, so a rejoin updates the
    // collaborators' live objects instead of adding duplicates. We seed both directions to the same
    // GUID; a remote event for an already-mapped object then no-ops (it is already what we have).
    public void SeedMappingsFromDoc()
    {
        // When no document is registered, the active document supplies the baseline.
        RhinoDoc? doc = _connectedDocSerialNumber != 0 ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber) : RhinoDoc.ActiveDoc;
        if (doc == null) return;
        try
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                if (obj == null) continue;
                Guid localId = obj.Id;
                // Skip ids that are already mapped, so a second seed never overwrites a live
                // mapping.
                if (localId == Guid.Empty || _localToRemote.ContainsKey(localId)) continue;
                // The local GUID string is the remote id, so both sides name the object the same
                // way.
                string remoteId = localId.ToString();
                _localToRemote[localId] = remoteId;
                _remoteToLocal[remoteId] = localId;
            }

            // Definitions are identified by the shared id derived from their name, so seed the def
            // maps too; that keeps rejoins clean and makes unnamed (generated) defs stable.
            foreach (InstanceDefinition idef in doc.InstanceDefinitions)
            {
                if (idef == null || idef.IsDeleted) continue;
                Guid localId = idef.Id;
                if (localId == Guid.Empty || _defLocalToRemote.ContainsKey(localId)) continue;
                // Keying by the name-derived id makes an unnamed generated definition map to the
                // same shared id on every client.
                string sharedId = SharedDefIdFromName(idef.Name);
                _defLocalToRemote[localId] = sharedId;
                _defRemoteToLocal[sharedId] = localId;
            }
        }
        catch (Exception ex)
        {
            try { RhinoApp.WriteLine($"[RhinoCollab] SeedMappings error: {ex.Message}"); } catch { }
        }
    }

    // True when this document is the one the session is connected to, compared by runtime serial number.
    private bool IsConnectedDocument(RhinoDoc? doc) =>
        _connectedDocSerialNumber != 0 && doc?.RuntimeSerialNumber == _connectedDocSerialNumber;

    private bool IsConnectedDocument(uint serialNumber) =>
        _connectedDocSerialNumber != 0 && serialNumber == _connectedDocSerialNumber;

    private RhinoDoc? GetConnectedDoc() =>
        _connectedDocSerialNumber == 0 ? null : RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);

    // Public hook: let the Lock Viewport wire-state toggle drive the per-lock conduit display.
    public void SetLockConduitEnabled(bool enabled)
    {
        _lockConduit.Enabled = enabled;
    }

    // ==================== EVENT WIRING ====================

    public void AttachEvents()
    {
        RhinoDoc.CloseDocument += OnCloseDocument;
        Command.EndCommand += OnCommandEnded;
        Command.BeginCommand += OnCommandBegan;
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;

        // Local user change handlers
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;

        // Transform handlers (Move/Rotate/Scale/Mirror)
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

        // Lock handlers (selection-based)
        RhinoDoc.SelectObjects += OnSelectObjects;
        RhinoDoc.DeselectObjects += OnDeselectObjects;
        RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

        // Remote event handlers
        Connection.ObjectAdded += OnRemoteObjectAdded;
        Connection.ObjectDeleted += OnRemoteObjectDeleted;
        Connection.ObjectModified += OnRemoteObjectModified;
        Connection.ObjectsTransformed += OnRemoteObjectsTransformed;
        Connection.ObjectsGrouped += OnRemoteObjectsGrouped;
        Connection.ObjectsUngrouped += OnRemoteObjectsUngrouped;
        Connection.CameraUpdated += OnRemoteCameraUpdated;

        // Remote lock handlers
        Connection.ObjectLocked += OnRemoteObjectLocked;
        Connection.ObjectUnlocked += OnRemoteObjectUnlocked;

        // Remote layer handlers (visible in the Rhino Layers panel)
        Connection.LayerAdded += OnRemoteLayerAdded;
        Connection.LayerModified += OnRemoteLayerModified;
        Connection.LayerDeleted += OnRemoteLayerDeleted;

        // Remote layout (Page View) handlers
        Connection.LayoutAdded += OnRemoteLayoutAdded;
        Connection.LayoutModified += OnRemoteLayoutModified;
        Connection.LayoutDeleted += OnRemoteLayoutDeleted;

        // Presence handlers
        Connection.UserIdentityReceived += OnUserIdentity;
        Connection.UserJoined += OnUserJoined;
        Connection.UserLeft += OnUserLeft;
        Connection.SessionKicked += OnSessionKicked;

        Connection.JoinedProject += (_) =>
        {
            // Ensure the collab panel is visible as a docked panel.
            RhinoApp.InvokeOnUiThread(() =>
            {
                OpenPanelCommand.OpenDockedPanel();
            });
        };

        Connection.ConnectionStatusChanged += (status) =>
        {
            RhinoApp.WriteLine($"[RhinoCollab] {status}");

            if (status.StartsWith("Disconnected"))
            {
                // Locks and pending transforms are dropped on any disconnect. Both sides' locks
                // are gone once the session ends.
                _remoteLocks.Clear();
                _myLocks.Clear();
                _lockConduit.LockedObjects.Clear();
                _skipEvents.Clear();
                _pendingTransform = null;
                _pendingTransformIds = null;
                // SignalR gave up reconnecting ("Disconnected: <reason>") while the doc still holds
                // the live session: save what we have and leave collab mode cleanly.
                if (status.StartsWith("Disconnected: ") && !_disconnecting && _connectedDocSerialNumber != 0)
                    SaveAndDisconnect();
            }
        };

        _lockConduit.RemoteToLocal = _remoteToLocal;
        // The lock markers stay hidden until SetLockConduitEnabled turns them on.
        _lockConduit.Enabled = false;  // The wire display is off by default; the toggle enables it.

        // Reconcile: after the replay completes, delete local objects that aren't in the mapping.
        Connection.ReplayCompleted += OnReplayCompleted;

        // Poll layouts on idle.
        StartLayoutPolling();

        RhinoApp.WriteLine("[RhinoCollab] SyncEngine attached.");
    }

    public void DetachEvents()
    {
        // Stop layout/idle polling first, before the doc handlers go.
        try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }

        try { RhinoDoc.CloseDocument -= OnCloseDocument; } catch { }
        try { RhinoDoc.LayerTableEvent -= OnLayerTableEvent; } catch { }
        try { RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent; } catch { }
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
        try { Command.BeginCommand -= OnCommandBegan; } catch { }

        try { _cameraTimer?.Dispose(); _cameraTimer = null; } catch { }

        // Best-effort: close the connection so no socket lingers after detaching.
        try
        {
            // The wait is capped at 2 s, so detaching never blocks indefinitely on a hung
            // connection.
            Task.Run(async () => { try { await Connection.DisconnectAsync(); } catch { } })
                .Wait(2000);
        }
        catch { }
    }

    /// <summary>
    /// For an object that was never mapped, its own GUID string is used as the remote id, matching
    /// how new objects are keyed in OnAddRhinoObject.
    /// </summary>
    private string GetRemoteId(Guid localId)
    {
        return _localToRemote.TryGetValue(localId, out var remoteId)
            ? remoteId
            : localId.ToString();
    }

    // ==================== LOCK HANDLERS (selection-based) ====================

    private void OnSelectObjects(object? sender, RhinoObjectSelectionEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;

        // If we're programmatically selecting objects (to display locks), skip sending lock messages
        if (_suppressLocks) return;

        foreach (var rhinoObj in e.RhinoObjects)
        {
            var remoteId = GetRemoteId(rhinoObj.Id);

            // If this object is already remotely locked, revert the selection
            if (_remoteLocks.TryGetValue(remoteId, out var existingLock))
            {
                // Deselect and tell the user
                RhinoApp.InvokeOnUiThread(() =>
                {
                    rhinoObj.Select(false);
                    GetConnectedDoc()?.Views.Redraw();
                    RhinoApp.WriteLine($"[RhinoCollab] {existingLock.UserColor} Object locked by {existingLock.Username}");
                });
                continue;
            }

            // Lock this object for ourselves
            if (_myLocks.TryAdd(remoteId, 0))
            {
                _ = Task.Run(() => Connection.SendLockObjectAsync(remoteId));
            }
        }
    }

    private void OnDeselectObjects(object? sender, RhinoObjectSelectionEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;

        // If we're programmatically deselecting objects (to display locks), skip sending lock messages
        if (_suppressLocks) return;

        // Send lock messages on the background thread
        foreach (var rhinoObj in e.RhinoObjects)
        {
            var remoteId = GetRemoteId(rhinoObj.Id);
            // Only locks this client actually holds are released, so deselecting an object locked
            // by someone else sends nothing.
            if (_myLocks.TryRemove(remoteId, out _))
            {
                _ = Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
            }
        }
    }

    private void OnDeselectAllObjects(object? sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;

        // If we're programmatically deselecting objects (to display locks), skip sending lock messages
        if (_suppressLocks) return;

        // Keys returns a snapshot, so clearing the set afterwards doesn't disturb the loop.
        foreach (var remoteId in _myLocks.Keys)
        {
            _ = Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
        }
        _myLocks.Clear();
    }

    // ==================== REMOTE LOCK HANDLERS ====================

    private void OnRemoteObjectLocked(LockInfo info)
    {
        // The lock is stored before the UI work, so a selection attempt racing this message
        // already sees it.
        _remoteLocks[info.ObjectId] = info;
        _lockConduit.LockedObjects[info.ObjectId] = info;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            // Map the remote ID back to the local object and refresh the viewport.
            Guid localId;
            // The id is resolved through the mapping first, then parsed as a GUID. An id that is
            // neither only triggers a redraw.
            if (_remoteToLocal.TryGetValue(info.ObjectId, out var mapped))
                localId = mapped;
            else if (Guid.TryParse(info.ObjectId, out var parsed))
                localId = parsed;
            else
            {
                doc.Views.Redraw();
                return;
            }

            var obj = doc.Objects.FindId(localId);
            // If it's selected: deselect and mark as remote owned.
            if (obj != null && obj.IsSelected(false) > 0)
            {
                // The deselect runs under _receiving, so OnDeselectObjects doesn't send its own
                // unlock. The unlock is sent explicitly below, only if we held the lock.
                _receiving = true;
                try { obj.Select(false); }
                finally { _receiving = false; }

                // If we held our own lock: drop it, since the remote one now owns this object.
                if (_myLocks.TryRemove(info.ObjectId, out _))
                {
                    _ = Task.Run(() => Connection.SendUnlockObjectAsync(info.ObjectId));
                }

                RhinoApp.WriteLine($"[RhinoCollab] {info.UserColor} {info.Username} selected this object — releasing your selection");
            }

            doc.Views.Redraw();
        });
    }

    private void OnRemoteObjectUnlocked(string objectId)
    {
        // Removed from both the lock map and the conduit, so selection is allowed again and the
        // marker disappears.
        _remoteLocks.TryRemove(objectId, out _);
        _lockConduit.LockedObjects.TryRemove(objectId, out _);

        RhinoApp.InvokeOnUiThread(() =>
        {
            GetConnectedDoc()?.Views.Redraw();
        });
    }

    // ==================== CAMERA SYNC ====================

    public bool ToggleCameras()
    {
        _camerasEnabled = !_camerasEnabled;

        if (_camerasEnabled)
        {
            _cameraConduit.Enabled = true;
            // Broadcast starts at once and repeats every 500 ms while cameras are enabled.
            _cameraTimer = new System.Threading.Timer(BroadcastCamera, null, 0, 500);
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

    private void BroadcastCamera(object? state)
    {
        if (!Connection.IsConnected || Connection.MyIdentity == null)
            return;

        // Read the active-view camera ON the UI thread: RhinoView properties are UI-thread only.
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            var view = doc.Views.ActiveView;
            if (view == null) return;

            var vp = view.ActiveViewport;
            // Only perspective cameras are broadcast; parallel views send nothing.
            if (!vp.IsPerspectiveProjection) return;

            var loc = vp.CameraLocation;
            var target = vp.CameraTarget;

            var identity = Connection.MyIdentity;
            var data = new CameraData
            {
                Username = identity.Username,
                UserColor = identity.Color,
                PosX = loc.X, PosY = loc.Y, PosZ = loc.Z,
                TargetX = target.X, TargetY = target.Y, TargetZ = target.Z,
            };
            _ = Task.Run(() => Connection.SendCameraAsync(data));
        });
    }

    private void OnRemoteCameraUpdated(CameraData data)
    {
        // Updates that arrive while cameras are off are dropped, not stored.
        if (!_camerasEnabled) return;

        // Cameras are keyed by username, so each user has one entry and the latest message wins.
        _cameraConduit.UserCameras[data.Username] = data;

        RhinoApp.InvokeOnUiThread(() =>
        {
            GetConnectedDoc()?.Views.Redraw();
        });
    }

    // ==================== PRESENCE HANDLERS ====================

    private void OnUserIdentity(UserInfo info)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Identity info (colored username) is not shown in the Rhino command line - only the
            // connect confirmation and join/leave events are printed.
            RhinoApp.WriteLine($"[RhinoCollab] Connected");
        });
    }

    private void OnUserJoined(UserInfo info)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoApp.WriteLine($"{info.Color} {info.Kaomoji} {info.Username} joined the project!");
        });
    }

    private void OnUserLeft(UserInfo info)
    {
        // The conduit entry goes first, so the redraw below no longer draws the departed user's
        // camera.
        _cameraConduit.RemoveUser(info.Username);
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoApp.WriteLine($"{info.Color} (；‿；) {info.Username} left the project.");
            GetConnectedDoc()?.Views.Redraw();
        });
    }

    private void OnSessionKicked(string reason)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("════════════════════════════════════════");
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("    [RhinoCollab] Session ended");
            RhinoApp.WriteLine($"    {reason}");
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("════════════════════════════════════════");
            RhinoApp.WriteLine("");
        });
        SaveAndDisconnect();
    }

    // Export a snapshot, then save the local Rhino doc and close it, and upload the snapshot.
    public void SaveAndDisconnect()
    {
        // The flag makes this run once. A kick and a failed reconnect can both call it.
        if (_disconnecting) return;
        _disconnecting = true;
        string? projectId = Connection.CurrentProjectId;
        string? projectName = Connection.CurrentProjectName;
        // A session that is still reconnecting counts as connected, so its final snapshot is still
        // uploaded.
        bool wasConnected = Connection.IsConnected || Connection.IsReconnecting;
        // Captured now because the finally at the end resets _connectedDocSerialNumber to 0.
        uint docSerial = _connectedDocSerialNumber;
        _skipEvents.Clear();
        _pendingTransform = null;
        _pendingTransformIds = null;
        // The idle poll, camera timer and autosave timer stop first, so none of them starts work
        // against a document that is about to close.
        try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }
        try { _cameraTimer?.Dispose(); _cameraTimer = null; } catch { }
        try { _autosaveTimer?.Dispose(); _autosaveTimer = null; } catch { }

        var exportTcs = new TaskCompletionSource<string?>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            string? path = null;
            try
            {
                RhinoDoc? doc = docSerial != 0 ? RhinoDoc.FromRuntimeSerialNumber(docSerial) : null;
                // A snapshot is written only when there is a project to upload it to.
                if (doc != null && projectId != null)
                {
                    // Write to the COLLAB-CACHE folder so no stray .3dm lands in the project dir.
                    path = CollabPaths.CacheFile(projectName);
                    if (!WriteFullDoc(doc, path))
                    {
                        try { if (!doc.Export(path)) path = null; }
                        catch { path = null; }
                    }
                }

                if (_camerasEnabled) ToggleCameras();

                if (doc != null)
                {
                    // Save the local file if it has a real path, else Save As the project file, then close.
                    try
                    {
                        string path_saved = doc.Path;
                        // Modified is cleared before the scripted save and close.
                        doc.Modified = false;
                        if (!string.IsNullOrEmpty(path_saved))
                        {
                            // A doc with a file on disk is saved in place. An unsaved doc is saved
                            // as the project file first, then closed.
                            RhinoApp.RunScript("_-Save _-Close", false);
                        }
                        else
                        {
                            string projectFile = CollabPaths.ProjectFile(projectName);
                            doc.SaveAs(projectFile);
                            RhinoApp.RunScript("_-Close", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"[RhinoCollab] Close error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RhinoCollab] Final snapshot failed: {ex.Message}");
                path = null;
            }
            exportTcs.TrySetResult(path);
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // Disconnect runs while the UI thread is still exporting. The upload below goes
                // through SaveProjectFileAsync, not the live session.
                try { await Connection.DisconnectAsync(); } catch { }

                string? filePath = await Task.WhenAny(exportTcs.Task, Task.Delay(ExportTimeoutMs)) == exportTcs.Task
                    ? exportTcs.Task.Result : null;

                // Final upload only once on close. If it fails, the work is promoted to the recovery folder.
                if (wasConnected && filePath != null && projectId != null && File.Exists(filePath))
                    await UploadSnapshotFileAsync(filePath, projectId, projectName, "Disconnect");
            }
            catch (Exception ex) { RhinoApp.WriteLine($"[RhinoCollab] Disconnect+save error: {ex.Message}"); }
            finally { _connectedDocSerialNumber = 0; _disconnecting = false; }
        });
    }

    // Closing the connected document: snapshot right away, upload it and release the session.
    private void OnCloseDocument(object? sender, DocumentEventArgs e)
    {
        // A close that arrives during SaveAndDisconnect is ignored, so the session isn't torn down
        // twice.
        if (!Connection.IsConnected || _disconnecting) return;
        // Only the connected project's own close should tear down; ignore every other document.
        if (e.Document != null && !IsConnectedDocument(e.Document)) return;
        _disconnecting = true;
        string? projectId = Connection.CurrentProjectId;
        string? projectName = Connection.CurrentProjectName;

        string? snapshotPath = null;
        try
        {
            // The snapshot is written synchronously here, inside the close event, before the
            // document goes away.
            RhinoDoc? doc = e.Document;
            if (doc != null && projectId != null)
            {
                snapshotPath = CollabPaths.CacheFile(projectName);
                if (!WriteFullDoc(doc, snapshotPath))
                {
                    try { if (!doc.Export(snapshotPath)) snapshotPath = null; }
                    catch { snapshotPath = null; }
                }
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[RhinoCollab] Snapshot on close failed: {ex.Message}");
            snapshotPath = null;
        }

        if (_camerasEnabled) ToggleCameras();
        try { _autosaveTimer?.Dispose(); _autosaveTimer = null; } catch { }
        // Cleared before the upload runs, so events during the rest of the close no longer match a
        // connected document.
        _connectedDocSerialNumber = 0;

        string? pathToUpload = snapshotPath;
        _ = Task.Run(async () =>
        {
            try
            {
                // Single final upload on close; failures promote to the recovery folder.
                if (pathToUpload != null && projectId != null && File.Exists(pathToUpload))
                    await UploadSnapshotFileAsync(pathToUpload, projectId, projectName, "Close");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RhinoCollab] Save on close error: {ex.Message}");
            }
            // Disconnect comes after the upload attempt, whether it succeeded or not.
            try { await Connection.DisconnectAsync(); } catch { }
            _disconnecting = false;
        });
    }

    // ==================== LAYER SYNC ====================

    // A layer as seen from this doc's perspective. Keyed by full path (e.g.
    // "Drawing::Walls") because that's unique across parents; Rhino GUIDs aren't guaranteed
    // identical between the two machines.
    private LayerData BuildLayerData(Layer layer, string? oldName = null)
    {
        RhinoDoc? doc = GetConnectedDoc();
        string? parentName = null;
        if (layer.ParentLayerId != Guid.Empty && doc != null)
        {
            // Only the parent's full path is sent; the receiver resolves it by path, not by GUID.
            foreach (Layer other in doc.Layers)   // linear because Layer table has no GetById shortcut
            {
                if (other.Id == layer.ParentLayerId)
                {
                    parentName = other.FullPath;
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
            ParentLayerName = parentName,
        };
    }

    private void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
    {
        // Echo prevention: server-sent layer messages call layers.Add() which fires these events.
        // Without this guard we'd bounce the message back as a fresh layer message for the same layer.
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;

        // Layer lock/visibility toggle: suppress object-lock propagation briefly,
        // since existing objects on this layer will generate their own lock
        // events when selected/hovered.
        if (e.EventType == LayerTableEventType.Modified)
        {
            var newLayer = e.NewState;
            var oldLayer = e.OldState;
            if (newLayer != null && oldLayer != null)
            {
                if (newLayer.IsVisible != oldLayer.IsVisible || newLayer.IsLocked != oldLayer.IsLocked)
                {
                    // Lock messages are muted until the UI thread next processes queued work,
                    // where the reset below runs.
                    _suppressLocks = true;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        _suppressLocks = false;
                    });
                }
            }
        }

        if (e.EventType == LayerTableEventType.Added)
        {
            var layer = e.NewState;
            if (layer == null) return;
            var data = BuildLayerData(layer);
            _ = Task.Run(() => Connection.SendLayerAddedAsync(data));
        }
        else if (e.EventType == LayerTableEventType.Deleted)
        {
            var layer = e.OldState;
            if (layer == null) return;
            var data = BuildLayerData(layer);
            _ = Task.Run(() => Connection.SendLayerDeletedAsync(data));
        }
        else if (e.EventType == LayerTableEventType.Modified)
        {
            var layer = e.NewState;
            var oldLayer = e.OldState;
            if (layer == null) return;
            // OldLayerName is set only on a rename or re-parent. Example: "A::Walls" becoming
            // "B::Walls" sends OldLayerName "A::Walls".
            var oldName = oldLayer != null && oldLayer.FullPath != layer.FullPath
                ? oldLayer.FullPath
                : null;
            var data = BuildLayerData(layer, oldName);
            _ = Task.Run(() => Connection.SendLayerModifiedAsync(data));
        }
        else if (e.EventType == LayerTableEventType.Undeleted)
        {
            // Rhino can re-add a previously deleted layer; surface as a normal add to the other client.
            var layer = e.NewState;
            if (layer == null) return;
            var data = BuildLayerData(layer);
            _ = Task.Run(() => Connection.SendLayerAddedAsync(data));
        }
    }

    private void OnRemoteLayerAdded(LayerData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;
            // Idempotency: another client may have re-sent a layer we already have (e.g. on rejoin).
            if (doc.Layers.FindByFullPath(data.LayerName, -1) >= 0) return;

            _receiving = true;
            try
            {
                // ResolveLayer also creates any missing parents. Example: "Drawing::Walls" creates
                // "Drawing" first if absent.
                int idx = ResolveLayer(doc, data.LayerName);
                if (idx >= 0)
                {
                    Layer layer = doc.Layers[idx];
                    layer.Color = System.Drawing.Color.FromArgb(data.ColorR, data.ColorG, data.ColorB);
                    layer.IsVisible = data.Visible;
                    layer.IsLocked = data.Locked;
                    // quiet: true and the _receiving flag together keep this change from being
                    // sent back as a local modify.
                    doc.Layers.Modify(layer, idx, quiet: true);
                }
                doc.Views.Redraw();
            }
            finally
            {
                _receiving = false;
            }

            // Only changes from a named user are printed.
            if (data.Username != null)
            {
                string c = data.UserColor ?? "⚪";
                RhinoApp.WriteLine($"{c} {data.Username} added layer \"{data.LayerName}\"");
            }
        });
    }

    private void OnRemoteLayerModified(LayerData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;
            int idx = doc.Layers.FindByFullPath(data.LayerName, -1);
            // After a remote rename, the layer still carries its old path locally, so the old name
            // is the fallback lookup.
            if (idx < 0 && data.OldLayerName != null)
                idx = doc.Layers.FindByFullPath(data.OldLayerName, -1);
            if (idx < 0) return;

            _receiving = true;
            _suppressLocks = true;
            try
            {
                Layer layer = doc.Layers[idx];
                // FullPath matching means the leaf name of data.LayerName is what we want to set; parent changes
                // come through ParentLayerName and rebind via ResolveLayer.
                string[] parts = data.LayerName.Split("::");
                // Only the leaf segment is a layer's Name. For "Drawing::Walls" this sets "Walls".
                layer.Name = parts[^1];
                layer.Color = System.Drawing.Color.FromArgb(data.ColorR, data.ColorG, data.ColorB);
                layer.IsVisible = data.Visible;
                layer.IsLocked = data.Locked;
                // A null parent means a top-level layer, so any existing parent link is cleared.
                if (data.ParentLayerName != null)
                {
                    int parentIdx = ResolveLayer(doc, data.ParentLayerName);
                    if (parentIdx >= 0) layer.ParentLayerId = doc.Layers[parentIdx].Id;
                }
                else
                {
                    layer.ParentLayerId = Guid.Empty;
                }
                doc.Layers.Modify(layer, idx, quiet: true);
                doc.Views.Redraw();
            }
            finally
            {
                _receiving = false;
                _suppressLocks = false;
            }

            // Only changes from a named user are printed.
            if (data.Username != null)
            {
                string c = data.UserColor ?? "⚪";
                RhinoApp.WriteLine($"{c} {data.Username} modified layer \"{data.LayerName}\"");
            }
        });
    }

    private void OnRemoteLayerDeleted(LayerData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;
            int idx = doc.Layers.FindByFullPath(data.LayerName, -1);
            if (idx < 0) return;

            _receiving = true;
            try
            {
                doc.Layers.Delete(idx, quiet: true);
                doc.Views.Redraw();
            }
            finally
            {
                _receiving = false;
            }

            // Only changes from a named user are printed.
            if (data.Username != null)
            {
                string c = data.UserColor ?? "⚪";
                RhinoApp.WriteLine($"{c} {data.Username} deleted layer \"{data.LayerName}\"");
            }
        });
    }

    // ==================== TRANSFORM HANDLERS ====================

    private void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;

        // Skip duplicate/copy operations, each it's a regular add event handled by OnAddRhinoObject
        if (e.ObjectsWillBeCopied) return;

        // Recorded before the command runs and sent once in FlushPendingTransform when the command
        // ends. A later transform in the same command overwrites it.
        _pendingTransform = e.Transform;
        _pendingTransformIds = new HashSet<Guid>();
        foreach (var obj in e.Objects)
        {
            if (obj == null) continue;
            var id = obj.Id;
            if (id != Guid.Empty)
                _pendingTransformIds.Add(id);
        }
    }

    private void FlushPendingTransform()
    {
        var transform = _pendingTransform;
        var ids = _pendingTransformIds;
        // Only the transform is cleared here; OnCommandEnded clears the id set after the flush.
        _pendingTransform = null;  
        if (transform == null || ids == null || ids.Count == 0) return;

        // Skip when the command also added new objects.
        if (_newObjectAdded) return;

        Transform xform = transform.Value;

        var remoteIds = new List<string>();
        foreach (var localId in ids)
        {
            var remoteId = GetRemoteId(localId);
            remoteIds.Add(remoteId);
        }

        // Row-major order, M00..M33, in the same 16-value layout that OnRemoteObjectsTransformed
        // reads back.
        var matrix = new double[]
        {
            xform.M00, xform.M01, xform.M02, xform.M03,
            xform.M10, xform.M11, xform.M12, xform.M13,
            xform.M20, xform.M21, xform.M22, xform.M23,
            xform.M30, xform.M31, xform.M32, xform.M33
        };
        var transformData = new TransformData
        {
            ObjectIds = remoteIds.ToArray(),
            Matrix = matrix
        };

        RhinoDoc? doc = GetConnectedDoc();
        // Capture body updates and instance xforms now, before the skip flags are cleared
        var modifiedObjects = new List<(string remoteId, string objectType, GeometryBase geom, string? layerName)>();
        var modifiedInstances = new List<RhinoObjectData>();
        if (doc != null)
        {
            foreach (var localId in ids)
            {
                var rhinoObj = doc.Objects.FindId(localId);
                if (rhinoObj?.Geometry == null) continue;

                var remoteId = GetRemoteId(localId);
                var currentLayer = doc.Layers[rhinoObj.Attributes.LayerIndex];
                var layerName = currentLayer?.FullPath;

                // Block instances move as an Xform on their geometry, NOT through the body path
                // (ModifyGeometry on an idref would downcast the reference into flat body geometry).
                if (rhinoObj is InstanceObject iomove && iomove.InstanceDefinition != null)
                {
                    // Ensures the definition exists on the server before the instance that
                    // references it is sent.
                    string sharedDef = EnsureDefinitionSynced(iomove.InstanceDefinition, doc);
                    Transform xf = ((InstanceReferenceGeometry)rhinoObj.Geometry).Xform;
                    modifiedInstances.Add(new RhinoObjectData
                    {
                        ObjectId = remoteId,
                        ObjectType = "InstanceReference",
                        GeometryJson = SerializeInstance(sharedDef, xf),
                        LayerName = layerName,
                    });
                    continue;
                }

                // Duplicated on the UI thread, so the background ToJSON never touches the live
                // document object.
                var duped = rhinoObj.Geometry.Duplicate();
                modifiedObjects.Add((remoteId, rhinoObj.ObjectType.ToString(), duped, layerName));
            }
        }

        // Send transform first, then follow up with the updated geometry so the server and the other user converge on the same shape.
        _ = Task.Run(async () =>
        {
            // The matrix goes first. The full geometry that follows is what makes both sides end
            // up with the same shape.
            await Connection.SendTransformAsync(transformData);
            foreach (var (remoteId, objectType, duped, layerName) in modifiedObjects)
            {
                // An object whose geometry serializes to an empty string is skipped rather than
                // sent blank.
                var newJson = duped.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(newJson)) continue;
                var data = new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = objectType,
                    GeometryJson = newJson,
                    LayerName = layerName,
                };
                await Connection.SendObjectModifiedAsync(data);
            }
            foreach (var inst in modifiedInstances)
                await Connection.SendObjectModifiedAsync(inst);
        });
    }

    private static bool WriteFullDoc(RhinoDoc doc, string path)
    {
        try
        {
            // A full v8 write with history, render meshes and user data. SuppressDialogBoxes keeps
            // a timer-driven save from blocking on a prompt.
            var opts = new FileWriteOptions
            {
                FileVersion = 8,
                IncludeHistory = true,
                IncludeRenderMeshes = true,
                IncludePreviewImage = true,
                WriteUserData = true,
                SuppressDialogBoxes = true,
            };
            return doc.WriteFile(path, opts);
        }
        catch { return false; }
    }

    // ==================== GEOMETRY SERIALIZATION ====================

    private static string SerializeGeometry(GeometryBase g)
    {
        if (g == null) return "";
        try
        {
            // User data is written first. If that throws, the plain serializer is tried, and "" is
            // returned if both fail.
            var opts = new SerializationOptions { WriteUserData = true };
            return g.ToJSON(opts) ?? "";
        }
        catch
        {
            // Fallback: try without options if serializing with options fails
            try { return g.ToJSON(null) ?? ""; } catch { return ""; }
        }
    }

    // ==================== LOCAL -> REMOTE HANDLERS ====================

    private void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        // Adds are ignored during remote apply and during block editing. Block-edit changes are
        // handled when the command ends.
        if (!Connection.IsConnected || _receiving || _inBlockEdit) return;
        if (!IsConnectedDocument(e.TheObject.Document)) return;
        // Geometry inside a block definition is synced through the definition table event, not as
        // separate objects.
        if (e.TheObject.IsInstanceDefinitionGeometry) return;

        // Skip the add half of a replace we already handled.
        if (_skipEvents.TryRemove(e.ObjectId, out _)) return;

        var localObjId = e.ObjectId;

        // Already mapped: nothing new to send.
        if (_localToRemote.ContainsKey(localObjId))
        {
            return;
        }

        // Mark that the current command added objects, so its transform is not also sent.
        _newObjectAdded = true;

        string remoteId = localObjId.ToString();

        // The mapping is recorded before the send, so a replace or delete of this object right
        // after the add still finds its remote id.
        _localToRemote[localObjId] = remoteId;
        _remoteToLocal[remoteId] = localObjId;

        var localObj = e.TheObject;
        string objectType = localObj.ObjectType.ToString();
        var currentLayer = localObj.Document?.Layers[localObj.Attributes.LayerIndex];
        string? layerName = currentLayer?.FullPath;

        // Block instances sync as instance REFERENCES, not geometry: exploding a block into
        // primitives is irreversible.
        if (localObj is InstanceObject iNew && iNew.InstanceDefinition != null)
        {
            // Instances are sent as a definition id plus transform; the definition is sent first
            // if it has never been sent.
            string sharedDef = EnsureDefinitionSynced(iNew.InstanceDefinition, localObj.Document);
            Transform xf = ((InstanceReferenceGeometry)localObj.Geometry).Xform;
            string instJson = SerializeInstance(sharedDef, xf);
            _ = Task.Run(async () =>
            {
                await Connection.SendObjectAddedAsync(new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = "InstanceReference",
                    GeometryJson = instJson,
                    LayerName = layerName,
                });
            });
            return;
        }

        var geometry = localObj.Geometry.Duplicate();

        _ = Task.Run(async () =>
        {
            string json = geometry.ToJSON(null) ?? "";
            if (string.IsNullOrEmpty(json)) return;

            var data = new RhinoObjectData
            {
                ObjectId = remoteId,
                ObjectType = objectType,
                GeometryJson = json,
                LayerName = layerName,
            };

            await Connection.SendObjectAddedAsync(data);
        });
    }

    // ==================== BLOCK DEFINITION SYNC ====================

    private void OnInstanceDefinitionTableEvent(object? sender, InstanceDefinitionTableEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;
        // Only adds, undeletes and modifies are sent; definition deletes are not sent from here.
        if (e.EventType != InstanceDefinitionTableEventType.Added
            && e.EventType != InstanceDefinitionTableEventType.Undeleted
            && e.EventType != InstanceDefinitionTableEventType.Modified) return;

        InstanceDefinition? idef = null;
        try { idef = e.Document.InstanceDefinitions[e.InstanceDefinitionIndex]; } catch { }
        // The index lookup can throw or hit a deleted entry; either case sends nothing.
        if (idef == null || idef.IsDeleted) return;

        string sharedDefId = MapDefinition(idef);
        SendDefinition(idef, sharedDefId, isModify: e.EventType == InstanceDefinitionTableEventType.Modified);
    }

    // Idempotent guarantee that a definition exists on the server before any instance referencing
    // it is sent. Remote-applied definitions are already in the map, so no re-send loops.
    private string EnsureDefinitionSynced(InstanceDefinition idef, RhinoDoc? doc)
    {
        // A definition that is already mapped returns at once. Definitions applied from the server
        // are mapped, so they are never sent back.
        if (_defLocalToRemote.TryGetValue(idef.Id, out string? mapped))
            return mapped;

        string sharedDefId = MapDefinition(idef);
        SendDefinition(idef, sharedDefId, isModify: false);
        return sharedDefId;
    }

    // Unnamed ("*n") definitions repeat across machines with different real GUIDs, so the shared id
    // is derived deterministically from the definition NAME: the same name always yields the same
    // GUID on every machine, while keeping a plain GUID format.
    private static string SharedDefIdFromName(string name)
    {
        using var md5 = MD5.Create();
        // The 16-byte MD5 digest fills a Guid exactly, so the same definition name always yields
        // the same plain GUID on every machine. The fixed prefix keeps these ids apart from hashes
        // of the bare name.
        Guid g = new(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("rhinocollab-blockdef:" + name)));
        return g.ToString();
    }

    private string MapDefinition(InstanceDefinition idef)
    {
        var idefId = idef.Id;
        string sharedDefId = SharedDefIdFromName(idef.Name);
        // Both directions are written each time, so a rename of the definition rebinds it to the
        // id of its new name.
        _defLocalToRemote[idefId] = sharedDefId;
        _defRemoteToLocal[sharedDefId] = idefId;
        return sharedDefId;
    }

    private void SendDefinition(InstanceDefinition idef, string sharedDefId, bool isModify)
    {
        var components = new List<(string type, GeometryBase geom, string? layer)>();
        // Geometry and layer paths are captured on the calling thread; serialization happens in
        // the background.
        foreach (RhinoObject child in idef.GetObjects())
        {
            if (child?.Geometry == null) continue;
            string? layerName = child.Document?.Layers[child.Attributes.LayerIndex]?.FullPath;
            components.Add((child.ObjectType.ToString(), child.Geometry.Duplicate(), layerName));
        }

        var defName = idef.Name;
        _ = Task.Run(async () =>
        {
            string? json = SerializeDefinition(defName, components);
            if (json == null) return;

            var data = new RhinoObjectData
            {
                ObjectId = sharedDefId,
                ObjectType = "InstanceDefinition",
                GeometryJson = json,
            };
            if (isModify) await Connection.SendObjectModifiedAsync(data);
            else await Connection.SendObjectAddedAsync(data);
        });
    }

    // Definition payload: { name, components: [ { type, json, layer } ] }.
    private static string? SerializeDefinition(string defName, List<(string type, GeometryBase geom, string? layer)> components)
    {
        var comps = new List<Dictionary<string, string>>();
        foreach (var (type, geom, layer) in components)
        {
            string json = geom.ToJSON(null);
            if (string.IsNullOrEmpty(json)) continue;
            comps.Add(new Dictionary<string, string>
            {
                ["type"] = type,
                ["json"] = json,
                ["layer"] = layer ?? ""
            });
        }
        // A definition with no serializable component returns null, and then nothing is sent.
        if (comps.Count == 0) return null;
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["name"] = defName,
            ["components"] = comps
        });
    }

    private static (string name, List<(GeometryBase geom, string? layer)> comps)? ParseDefinition(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch { RhinoApp.WriteLine("[RhinoCollab] Failed to parse definition JSON"); return null; }
        using (doc)
        {
            JsonElement root = doc.RootElement;
            // A payload without "name" gives an empty name, which only matters for the name
            // fallback in ApplyRemoteDefinition.
            string name = root.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            var comps = new List<(GeometryBase geom, string? layer)>();
            if (root.TryGetProperty("components", out JsonElement arr))
            {
                foreach (JsonElement c in arr.EnumerateArray())
                {
                    var geomJson = c.GetProperty("json").GetString();
                    if (string.IsNullOrEmpty(geomJson)) continue;
                    var o = CommonObject.FromJSON(geomJson);
                    // Components that don't parse to geometry are dropped, not reported.
                    if (o is not GeometryBase g) continue;
                    string? layer = c.TryGetProperty("layer", out JsonElement lyEl) ? lyEl.GetString() : null;
                    // An empty layer string means none, matching how SerializeDefinition writes a
                    // missing layer.
                    if (string.IsNullOrEmpty(layer)) layer = null;
                    comps.Add((g, layer));
                }
            }
            return (name, comps);
        }
    }

    // Instance payload: { definitionId, transform: [16 floats] }.
    private static string SerializeInstance(string definitionId, Transform xf)
    {
        var obj = new Dictionary<string, object>();
        obj["definitionId"] = definitionId;
        obj["transform"] = new double[]
        {
            xf.M00, xf.M01, xf.M02, xf.M03,
            xf.M10, xf.M11, xf.M12, xf.M13,
            xf.M20, xf.M21, xf.M22, xf.M23,
            xf.M30, xf.M31, xf.M32, xf.M33
        };
        return JsonSerializer.Serialize(obj);
    }

    private static (string definitionId, Transform xform)? ParseInstance(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("definitionId", out var defEl)) return null;
            string? defId = defEl.GetString();
            if (string.IsNullOrEmpty(defId)) return null;
            // A missing "transform", or fewer than 16 values, throws; the catch below turns that
            // into null.
            JsonElement t = root.GetProperty("transform");
            // Every cell is overwritten below, so Identity only supplies a starting value.
            var xf = Transform.Identity;
            xf.M00 = t[0].GetDouble(); xf.M01 = t[1].GetDouble(); xf.M02 = t[2].GetDouble(); xf.M03 = t[3].GetDouble();
            xf.M10 = t[4].GetDouble(); xf.M11 = t[5].GetDouble(); xf.M12 = t[6].GetDouble(); xf.M13 = t[7].GetDouble();
            xf.M20 = t[8].GetDouble(); xf.M21 = t[9].GetDouble(); xf.M22 = t[10].GetDouble(); xf.M23 = t[11].GetDouble();
            xf.M30 = t[12].GetDouble(); xf.M31 = t[13].GetDouble(); xf.M32 = t[14].GetDouble(); xf.M33 = t[15].GetDouble();
            return (defId, xf);
        }
        catch
        {
            RhinoApp.WriteLine("[RhinoCollab] Failed to parse instance JSON");
            return null;
        }
    }

    private void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        if (!Connection.IsConnected || _receiving || _inBlockEdit) return;
        if (!IsConnectedDocument(e.TheObject.Document)) return;
        if (e.TheObject.IsInstanceDefinitionGeometry) return;

        // Echo prevention: the local half of a fast transform's delete/add pair must not propagate.
        if (_skipEvents.TryRemove(e.ObjectId, out _)) return;

        // Unmapped objects were never sent, so deleting them sends nothing.
        if (!_localToRemote.TryGetValue(e.ObjectId, out string? remoteId)) return;

        // Remotely locked objects are not deleted on the server.
        if (_remoteLocks.ContainsKey(remoteId)) return;

        // Release our own lock on the deleted object.
        if (_myLocks.TryRemove(remoteId, out _))
        {
            _ = Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
        }

        // Both directions are removed, so a later remote event for this id finds no stale local
        // object.
        _localToRemote.TryRemove(e.ObjectId, out _);
        _remoteToLocal.TryRemove(remoteId, out _);

        _ = Task.Run(() => Connection.SendObjectDeletedAsync(remoteId));
    }

    private void OnUndeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.TheObject.Document)) return;

        var localObjId = e.ObjectId;
        var localObj = e.TheObject;
        string objectType = localObj.ObjectType.ToString();
        var geometry = localObj.Geometry.Duplicate();
        var currentLayer = localObj.Document?.Layers[localObj.Attributes.LayerIndex];
        string? layerName = currentLayer?.FullPath;
        // A block instance goes as an instance reference, as OnAddRhinoObject sends it.
        string? instJson = localObj is InstanceObject iUndeleted && iUndeleted.InstanceDefinition != null
            ? SerializeInstance(EnsureDefinitionSynced(iUndeleted.InstanceDefinition, localObj.Document), ((InstanceReferenceGeometry)localObj.Geometry).Xform)
            : null;

        // An undeleted object is sent as a fresh add under its own GUID string.
        string remoteId = localObjId.ToString();
        _localToRemote[localObjId] = remoteId;
        _remoteToLocal[remoteId] = localObjId;

        _ = Task.Run(async () =>
        {
            string json = instJson ?? geometry.ToJSON(null) ?? "";
            if (string.IsNullOrEmpty(json)) return;

            var data = new RhinoObjectData
            {
                ObjectId = remoteId,
                ObjectType = objectType,
                GeometryJson = json,
                LayerName = layerName,
            };

            await Connection.SendObjectAddedAsync(data);
        });
    }

    private void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (!Connection.IsConnected || _receiving || _inBlockEdit) return;
        if (!IsConnectedDocument(e.NewRhinoObject.Document)) return;
        if (e.NewRhinoObject.IsInstanceDefinitionGeometry) return;

        string remoteId = _localToRemote.TryGetValue(e.ObjectId, out var mapped)
            ? mapped
            : e.ObjectId.ToString();

        // Remote-owned lock: ignore local replaces of remote-owned objects.
        if (_remoteLocks.ContainsKey(remoteId)) return;

        var oldLocalId = e.ObjectId;
        var newLocalId = e.NewRhinoObject.Id;

        // Both ids are marked, so the delete and add events of this replace don't also go out as a
        // delete and an add.
        _skipEvents[oldLocalId] = 0;
        _skipEvents[newLocalId] = 0;

        // The remote id moves to the new local object; the old local id no longer maps to
        // anything.
        _localToRemote.TryRemove(oldLocalId, out _);
        _localToRemote[newLocalId] = remoteId;
        _remoteToLocal[remoteId] = newLocalId;

        // Migrate our lock tracking to the new ID so the unlock still fires.
        if (_myLocks.TryRemove(GetRemoteId(oldLocalId), out _))
        {
            _myLocks.TryAdd(remoteId, 0);
        }

        // Objects in a pending transform are sent by FlushPendingTransform. The id set is switched
        // to the new object so the flush can find it.
        if (_pendingTransformIds != null && _pendingTransformIds.Contains(oldLocalId))
        {
            _pendingTransformIds.Remove(oldLocalId);
            _pendingTransformIds.Add(newLocalId);
            return;
        }

        // If this replace is a block instance, re-emit it as an instance reference, otherwise the
        // body Modify path would flatten the instance into plain geometry.
        if (e.NewRhinoObject is InstanceObject inew && inew.InstanceDefinition != null)
        {
            string sharedDef = EnsureDefinitionSynced(inew.InstanceDefinition, e.NewRhinoObject.Document);
            Transform xf = ((InstanceReferenceGeometry)inew.Geometry).Xform;
            string instJson = SerializeInstance(sharedDef, xf);
            string? instanceLayerName = e.NewRhinoObject.Document?.Layers[e.NewRhinoObject.Attributes.LayerIndex]?.FullPath;
            _ = Task.Run(async () =>
            {
                await Connection.SendObjectModifiedAsync(new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = "InstanceReference",
                    GeometryJson = instJson,
                    LayerName = instanceLayerName,
                });
            });
            return;
        }

        string objectType = e.NewRhinoObject.ObjectType.ToString();
        var geometry = e.NewRhinoObject.Geometry.Duplicate();
        string? layerName = e.NewRhinoObject.Document?.Layers[e.NewRhinoObject.Attributes.LayerIndex]?.FullPath;

        _ = Task.Run(async () =>
        {
            string json = geometry.ToJSON(null) ?? "";
            if (string.IsNullOrEmpty(json)) return;

            var data = new RhinoObjectData
            {
                ObjectId = remoteId,
                ObjectType = objectType,
                GeometryJson = json,
                LayerName = layerName,
            };

            await Connection.SendObjectModifiedAsync(data);
        });
    }

    // ModifyObjectAttributes covers layer changes on existing objects (the add/replace
    // handlers don't fire on a pure layer move). Send the current geometry with the new layer.
    private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (!Connection.IsConnected || _receiving) return;
        if (!IsConnectedDocument(e.Document)) return;
        // Only layer moves are sent from here; other attribute changes are ignored.
        if (e.OldAttributes.LayerIndex == e.NewAttributes.LayerIndex) return;

        string remoteId = _localToRemote.TryGetValue(e.RhinoObject.Id, out var m)
            ? m
            : e.RhinoObject.Id.ToString();

        // A layer move of an object someone else holds is not sent.
        if (_remoteLocks.ContainsKey(remoteId)) return;

        string objectType = e.RhinoObject.ObjectType.ToString();
        var geometry = e.RhinoObject.Geometry.Duplicate();
        string? layerName = e.Document?.Layers[e.NewAttributes.LayerIndex]?.FullPath;
        // A block instance goes as an instance reference, as OnReplaceRhinoObject sends it.
        string? instJson = e.RhinoObject is InstanceObject iMoved && iMoved.InstanceDefinition != null
            ? SerializeInstance(EnsureDefinitionSynced(iMoved.InstanceDefinition, e.Document), ((InstanceReferenceGeometry)e.RhinoObject.Geometry).Xform)
            : null;

        _ = Task.Run(async () =>
        {
            string json = instJson ?? geometry.ToJSON(null) ?? "";
            if (string.IsNullOrEmpty(json)) return;
            var data = new RhinoObjectData
            {
                ObjectId = remoteId,
                ObjectType = objectType,
                GeometryJson = json,
                LayerName = layerName,
            };
            await Connection.SendObjectModifiedAsync(data);
        });
    }

    // ==================== REMOTE -> LOCAL HANDLERS ====================

    private void OnRemoteObjectAdded(RhinoObjectData data)
    {
        // Update existing local objects instead of only inserting duplicates
        if (_remoteToLocal.TryGetValue(data.ObjectId, out var existingLocalId))
        {
            // The mapping must be confirmed against the live doc on the UI thread; a stale mapping
            // pointing at a dead object is dropped and the object is added again.
            RhinoApp.InvokeOnUiThread(() =>
            {
                // A mapping that still points at a live object means the add is a repeat, and it
                // is dropped.
                if (GetConnectedDoc()?.Objects.FindId(existingLocalId) != null)
                    return;

                // The mapping points at an object that no longer exists, so it is removed in both
                // directions and the object is added again.
                _remoteToLocal.TryRemove(data.ObjectId, out _);
                _localToRemote.TryRemove(existingLocalId, out _);
                ApplyRemoteAdd(data);
            });
            return;
        }

        // JSON is parsed on a worker thread; ApplyRemoteAdd moves only the document work onto the
        // UI thread.
        _ = Task.Run(() => ApplyRemoteAdd(data));
    }

    private void ApplyRemoteAdd(RhinoObjectData data)
    {
        if (data.ObjectType == "InstanceDefinition")
        {
            ApplyRemoteDefinition(data);
            return;
        }
        if (data.ObjectType == "InstanceReference")
        {
            ApplyRemoteInstance(data);
            return;
        }

        var obj = CommonObject.FromJSON(data.GeometryJson);
        var geometry = obj as GeometryBase;
        if (geometry == null) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            // A delete can arrive before this add. Honoring the pending-delete token here keeps a
            // late add from resurrecting an object the user deleted.
            if (_pendingDeletes.TryRemove(data.ObjectId, out _))
                return;

            var attrs = new ObjectAttributes();
            // The remote GUID is offered as the local id, so both sides use the same object id
            // when the document allows it.
            if (Guid.TryParse(data.ObjectId, out var guid))
                attrs.ObjectId = guid;

            _receiving = true;
            try
            {
                int layerIndex = ResolveLayer(doc, data.LayerName);
                if (layerIndex >= 0) attrs.LayerIndex = layerIndex;
                var newId = doc.Objects.Add(geometry, attrs);
                if (newId != Guid.Empty)
                {
                    // The mapping records the id the document actually assigned, which may differ
                    // from the requested one.
                    _remoteToLocal[data.ObjectId] = newId;
                    _localToRemote[newId] = data.ObjectId;
                }
                // The redraw is deferred to the idle handler rather than run here.
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    // Find a layer by "::"-delimited full path, creating any missing ancestors.
    private static int ResolveLayer(RhinoDoc doc, string? fullPath)
    {
        // An empty path returns -1, and callers then leave the default layer in place.
        if (string.IsNullOrEmpty(fullPath)) return -1;
        int existing = doc.Layers.FindByFullPath(fullPath, -1);
        if (existing >= 0) return existing;

        string[] parts = fullPath.Split("::");
        Guid parentId = Guid.Empty;
        string runningPath = "";
        int idx = -1;
        // Example: "A::B::C" with only "A" present reuses A, creates B under A and C under B, and
        // returns C's index. A failed add returns -1.
        for (int i = 0; i < parts.Length; i++)
        {
            runningPath = i == 0 ? parts[i] : runningPath + "::" + parts[i];
            int found = doc.Layers.FindByFullPath(runningPath, -1);
            if (found >= 0)
            {
                idx = found;
                parentId = doc.Layers[found].Id;
                continue;
            }
            var newLayer = new Layer { Name = parts[i] };
            if (parentId != Guid.Empty) newLayer.ParentLayerId = parentId;
            idx = doc.Layers.Add(newLayer);
            if (idx < 0) return -1;
            parentId = doc.Layers[idx].Id;
        }
        return idx;
    }

    // Look up a live block definition by its GUID with a linear scan of the table.
    private static InstanceDefinition? FindDefById(RhinoDoc doc, Guid id)
    {
        foreach (InstanceDefinition idef in doc.InstanceDefinitions)
        {
            // Deleted definitions stay in the table, so they are skipped explicitly.
            if (idef != null && !idef.IsDeleted && idef.Id == id) return idef;
        }
        return null;
    }

    // Resolve (and GUID-bind) a shared definition id to the local block definition index.
    private int ResolveLocalDefIndex(RhinoDoc doc, string sharedDefId)
    {
        // Lookup order is the mapping, then the id as a local GUID, then a hash of every local
        // definition name. The first match is bound in both maps.
        if (_defRemoteToLocal.TryGetValue(sharedDefId, out var localId))
        {
            InstanceDefinition? idef = FindDefById(doc, localId);
            if (idef != null && !idef.IsDeleted) return idef.Index;
        }
        if (Guid.TryParse(sharedDefId, out var guidId))
        {
            InstanceDefinition? idef = FindDefById(doc, guidId);
            if (idef != null && !idef.IsDeleted)
            {
                _defRemoteToLocal[sharedDefId] = idef.Id;
                _defLocalToRemote[idef.Id] = sharedDefId;
                return idef.Index;
            }
        }
        // Recompute the name-derived id over every local definition so an instance reference
        // still binds to a definition that isn't mapped yet.
        foreach (InstanceDefinition idef in doc.InstanceDefinitions)
        {
            if (idef == null || idef.IsDeleted) continue;
            if (SharedDefIdFromName(idef.Name) == sharedDefId)
            {
                _defRemoteToLocal[sharedDefId] = idef.Id;
                _defLocalToRemote[idef.Id] = sharedDefId;
                return idef.Index;
            }
        }
        return -1;
    }

    private void ApplyRemoteDefinition(RhinoObjectData data)
    {
        var parsed = ParseDefinition(data.GeometryJson);
        if (parsed == null) return;
        var (defName, components) = parsed.Value;
        // A definition with no usable components is ignored, and any instances waiting on it stay
        // buffered.
        if (components.Count == 0) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            string sharedDefId = data.ObjectId;

            _receiving = true;
            try
            {
                GeometryBase[] geoms = new GeometryBase[components.Count];
                ObjectAttributes[] attrs = new ObjectAttributes[components.Count];
                for (int i = 0; i < components.Count; i++)
                {
                    geoms[i] = components[i].geom;
                    attrs[i] = new ObjectAttributes();
                    int layerIdx = ResolveLayer(doc, components[i].layer);
                    if (layerIdx >= 0) attrs[i].LayerIndex = layerIdx;
                }

                // By GUID, NEVER by index (block definitions live in a shared table).
                InstanceDefinition? idef = null;
                // Lookup order is the mapping, then the id as a GUID, then the definition name.
                if (_defRemoteToLocal.TryGetValue(sharedDefId, out var localId))
                    idef = FindDefById(doc, localId);
                if (idef == null && Guid.TryParse(sharedDefId, out var guidId))
                    idef = FindDefById(doc, guidId);
                // Last resort: a definition with the same NAME.
                if (idef == null)
                    idef = doc.InstanceDefinitions.Find(defName);

                if (idef != null && !idef.IsDeleted)
                {
                    // An existing definition has its geometry replaced in place, so its instances
                    // stay valid.
                    doc.InstanceDefinitions.ModifyGeometry(idef.Index, geoms, attrs);
                }
                else
                {
                    // New definitions use the world origin as their base point.
                    int newIdx = doc.InstanceDefinitions.Add(defName, "", Point3d.Origin, geoms, attrs);
                    if (newIdx < 0)
                    {
                        RhinoApp.WriteLine($"[RhinoCollab] Failed to create block definition \"{defName}\"");
                        // On failure the finally still runs, but pending instances for this id are
                        // not flushed.
                        return;
                    }
                    idef = doc.InstanceDefinitions[newIdx];
                }

                _defRemoteToLocal[sharedDefId] = idef.Id;
                _defLocalToRemote[idef.Id] = sharedDefId;
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }

            // Now that the definition is guaranteed real, create any instances that arrived first.
            FlushPendingInstances(sharedDefId);
        });
    }

    private void ApplyRemoteInstance(RhinoObjectData data)
    {
        var parsed = ParseInstance(data.GeometryJson);
        if (parsed == null) return;
        var (defId, xf) = parsed.Value;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            // A delete can race ahead of this (possibly buffered) instance add.
            if (_pendingDeletes.TryRemove(data.ObjectId, out _))
                return;

            int defIdx = ResolveLocalDefIndex(doc, defId);
            if (defIdx < 0)
            {
                // Definition missing/not yet synced: buffer for correctness; it flushes when the def arrives.
                _pendingInstances.GetOrAdd(defId, _ => new List<RhinoObjectData>()).Add(data);
                return;
            }

            _receiving = true;
            try
            {
                var attrs = new ObjectAttributes();
                if (Guid.TryParse(data.ObjectId, out var guid))
                    attrs.ObjectId = guid;
                int layerIndex = ResolveLayer(doc, data.LayerName);
                if (layerIndex >= 0) attrs.LayerIndex = layerIndex;

                Guid newId = doc.Objects.AddInstanceObject(defIdx, xf, attrs);
                if (newId != Guid.Empty)
                {
                    _remoteToLocal[data.ObjectId] = newId;
                    _localToRemote[newId] = data.ObjectId;
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    // Remote modify of an instance reference (move/rotate of the block): delete the old instance
    // object and add a fresh one with the new xform, a non-destructive, always-valid path.
    private void ApplyRemoteInstanceModify(RhinoObjectData data)
    {
        var parsed = ParseInstance(data.GeometryJson);
        if (parsed == null) return;
        var (defId, xf) = parsed.Value;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            int defIdx = ResolveLocalDefIndex(doc, defId);
            if (defIdx < 0)
            {
                _pendingInstances.GetOrAdd(defId, _ => new List<RhinoObjectData>()).Add(data);
                return;
            }

            _receiving = true;
            try
            {
                // Replace: remove whatever currently backs this id, then add fresh.
                Guid preserved = Guid.Empty;
                // Whatever currently backs the id is deleted, then a new instance is added
                // carrying the same GUID, so other references to the id still resolve.
                if (_remoteToLocal.TryGetValue(data.ObjectId, out var mappedLocal))
                {
                    preserved = mappedLocal;
                    var existing = doc.Objects.FindId(mappedLocal);
                    if (existing != null) doc.Objects.Delete(existing, true);
                    // Only the local-to-remote entry is removed; the remote-to-local entry is
                    // overwritten below once the new object exists.
                    _localToRemote.TryRemove(mappedLocal, out _);
                }
                else if (Guid.TryParse(data.ObjectId, out var idG))
                {
                    preserved = idG;
                    var existing = doc.Objects.FindId(idG);
                    if (existing != null) doc.Objects.Delete(existing, true);
                }

                var attrs = new ObjectAttributes();
                if (preserved != Guid.Empty)
                    attrs.ObjectId = preserved;
                else if (Guid.TryParse(data.ObjectId, out var objectGuid))
                    attrs.ObjectId = objectGuid;
                int layerIndex = ResolveLayer(doc, data.LayerName);
                if (layerIndex >= 0) attrs.LayerIndex = layerIndex;

                Guid newId = doc.Objects.AddInstanceObject(defIdx, xf, attrs);
                if (newId != Guid.Empty)
                {
                    _remoteToLocal[data.ObjectId] = newId;
                    _localToRemote[newId] = data.ObjectId;
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    // Materialize any instance references that arrived before this definition existed.
    private void FlushPendingInstances(string sharedDefId)
    {
        if (!_pendingInstances.TryRemove(sharedDefId, out var list)) return;
        foreach (var inst in list)
            ApplyRemoteInstance(inst);
    }

    private void OnRemoteObjectDeleted(string objectId, UserInfo userInfo)
    {
        _remoteLocks.TryRemove(objectId, out _);
        _lockConduit.LockedObjects.TryRemove(objectId, out _);

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            Guid localId = _remoteToLocal.TryGetValue(objectId, out Guid found)
                ? found
                : (Guid.TryParse(objectId, out Guid parsed) ? parsed : Guid.Empty);
            // An id that is neither mapped nor a GUID can't name a local object, so the delete is
            // dropped.
            if (localId == Guid.Empty) return;

            var obj = doc.Objects.FindId(localId);
            if (obj == null)
            {
                // The ADD for this object hasn't been applied yet. Remember the delete so the
                // late add is honored as a no-op instead of resurrecting the object.
                _pendingDeletes[objectId] = 0;
                return;
            }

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

            // The mappings are removed after the delete, outside the apply bracket.
            _remoteToLocal.TryRemove(objectId, out _);
            _localToRemote.TryRemove(localId, out _);
        });
    }

    private void OnRemoteObjectModified(RhinoObjectData data)
    {
        if (data.ObjectType == "InstanceDefinition")
        {
            // Definitions and instances use the same apply paths as adds, so a modify for an
            // unknown definition creates it.
            _ = Task.Run(() => ApplyRemoteDefinition(data));
            return;
        }
        if (data.ObjectType == "InstanceReference")
        {
            _ = Task.Run(() => ApplyRemoteInstanceModify(data));
            return;
        }

        _ = Task.Run(() =>
        {
            var obj = CommonObject.FromJSON(data.GeometryJson);
            var geometry = obj as GeometryBase;
            if (geometry == null) return;

            RhinoApp.InvokeOnUiThread(() =>
            {
                ApplyRemoteModify(data, geometry);
            });
        });
    }

    private void ApplyRemoteModify(RhinoObjectData data, GeometryBase geometry)
    {
        RhinoDoc? doc = GetConnectedDoc();
        if (doc == null) return;

        // A delete can race ahead of this modify; don't resurrect a deleted object.
        if (_pendingDeletes.TryRemove(data.ObjectId, out _))
            return;

        // Use the mapped local GUID so the replaced object stays in sync with the web client
        Guid localId = Guid.Empty;
        RhinoObject? existing = null;

        if (_remoteToLocal.TryGetValue(data.ObjectId, out var mappedLocal))
        {
            localId = mappedLocal;
            existing = doc.Objects.FindId(localId);
        }

        // Fall back to the remote id itself when no mapping exists yet (a Modify arriving before any Add).
        if (existing == null && Guid.TryParse(data.ObjectId, out var parsedId))
        {
            localId = parsedId;
            existing = doc.Objects.FindId(parsedId);
        }

        _receiving = true;
        try
        {
            int layerIndex = ResolveLayer(doc, data.LayerName);
            if (existing != null)
            {
                bool replaced = false;
                // The untyped Replace is tried first. Example: a failure or exception falls
                // through to the typed overloads below.
                try { replaced = doc.Objects.Replace(localId, geometry, true); }
                catch { }
                if (!replaced)
                {
                    // Untyped overload rejected the geometry, so retry with the typed overload.
                    try
                    {
                        switch (geometry)
                        {
                            case Brep b: replaced = doc.Objects.Replace(localId, b); break;
                            case Mesh m: replaced = doc.Objects.Replace(localId, m); break;
                            case Curve c: replaced = doc.Objects.Replace(localId, c); break;
                            // Extrusion derives from Surface, so its case must stay above the
                            // Surface case to be reached.
                            case Extrusion x: replaced = doc.Objects.Replace(localId, x); break;
                            case SubD sd: replaced = doc.Objects.Replace(localId, sd); break;
                            case Surface s: replaced = doc.Objects.Replace(localId, s); break;
                        }
                    }
                    catch { }
                }
                // The layer is corrected only after a successful replace, because Replace keeps
                // the old attributes.
                if (replaced && layerIndex >= 0)
                {
                    var o = doc.Objects.FindId(localId);
                    if (o != null && o.Attributes.LayerIndex != layerIndex)
                    {
                        var attrs = o.Attributes.Duplicate();
                        attrs.LayerIndex = layerIndex;
                        doc.Objects.ModifyAttributes(localId, attrs, quiet: true);
                    }
                }
            }
            else
            {
                // Not present locally: add it.
                var attrs = new ObjectAttributes();
                if (layerIndex >= 0) attrs.LayerIndex = layerIndex;
                Guid newId = doc.Objects.Add(geometry, attrs);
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

    private void OnRemoteObjectsTransformed(TransformData? data)
    {
        if (data?.ObjectIds == null) return;
        if (data.Matrix == null || data.Matrix.Length < 16) return;

        RhinoApp.InvokeOnUiThread(() =>
        {
            // Only the registered document receives the transform.
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            var xform = Transform.Identity;
            xform.M00 = data.Matrix[0]; xform.M01 = data.Matrix[1]; xform.M02 = data.Matrix[2]; xform.M03 = data.Matrix[3];
            xform.M10 = data.Matrix[4]; xform.M11 = data.Matrix[5]; xform.M12 = data.Matrix[6]; xform.M13 = data.Matrix[7];
            xform.M20 = data.Matrix[8]; xform.M21 = data.Matrix[9]; xform.M22 = data.Matrix[10]; xform.M23 = data.Matrix[11];
            xform.M30 = data.Matrix[12]; xform.M31 = data.Matrix[13]; xform.M32 = data.Matrix[14]; xform.M33 = data.Matrix[15];

            _receiving = true;
            try
            {
                foreach (string idStr in data.ObjectIds)
                {
                    Guid localId;
                    if (_remoteToLocal.TryGetValue(idStr, out Guid mapped))
                        localId = mapped;
                    else if (Guid.TryParse(idStr, out Guid parsed))
                        localId = parsed;
                    else continue;

                    var rhinoObj = doc.Objects.FindId(localId);
                    if (rhinoObj != null)
                    {
                        // Block instances move by Xform on the IDREF; the Replace path would flatten the block.
                        if (rhinoObj is InstanceObject iobj && iobj.InstanceDefinition != null
                            && rhinoObj.Geometry is InstanceReferenceGeometry irg)
                        {
                            // The remote transform is applied after the instance's existing
                            // placement.
                            Transform newXf = xform * irg.Xform;
                            int defIndex = iobj.InstanceDefinition.Index;
                            var attrs = rhinoObj.Attributes.Duplicate();
                            // The new instance asks for the old object's id and keeps its
                            // attributes; the mappings follow the id it gets.
                            attrs.ObjectId = localId;
                            doc.Objects.Delete(rhinoObj, true);
                            Guid newInstanceId = doc.Objects.AddInstanceObject(defIndex, newXf, attrs);
                            if (newInstanceId != Guid.Empty)
                            {
                                _localToRemote.TryRemove(localId, out _);
                                _remoteToLocal[idStr] = newInstanceId;
                                _localToRemote[newInstanceId] = idStr;
                            }
                            continue;
                        }

                        var geom = rhinoObj.Geometry.Duplicate();
                        geom.Transform(xform);

                        bool replaced = false;
                        try
                        {
                            replaced = doc.Objects.Replace(localId, geom, true);
                        }
                        catch { }

                        if (!replaced)
                        {
                            try
                            {
                                switch (geom)
                                {
                                    case Brep b: replaced = doc.Objects.Replace(localId, b); break;
                                    case Mesh m: replaced = doc.Objects.Replace(localId, m); break;
                                    case Curve c: replaced = doc.Objects.Replace(localId, c); break;
                                    case Extrusion x: replaced = doc.Objects.Replace(localId, x); break;
                                    case SubD sd: replaced = doc.Objects.Replace(localId, sd); break;
                                    case Surface s: replaced = doc.Objects.Replace(localId, s); break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    private void BroadcastGrouping(bool group)
    {
        RhinoDoc? doc = GetConnectedDoc();
        if (doc == null) return;

        var ids = new List<string>();
        var selected = doc.Objects.GetSelectedObjects(false, false);
        foreach (var obj in selected)
        {
            if (obj?.Id == null || obj.Id == Guid.Empty) continue;
            ids.Add(GetRemoteId(obj.Id));
        }
        if (ids.Count == 0) return;

        // A group needs at least 2 objects
        if (group && ids.Count < 2) return;

        var idsArray = ids.ToArray();
        if (group)
        {
            var task = Task.Run(() => Connection.SendGroupObjectsAsync(idsArray));
        }
        else
        {
            var task = Task.Run(() => Connection.SendUngroupObjectsAsync(idsArray));
        }
    }

    private void OnRemoteObjectsGrouped(string[] remoteIds)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            _receiving = true;
            try
            {
                var localIds = new List<Guid>();
                foreach (var remoteId in remoteIds)
                {
                    Guid localId;
                    if (_remoteToLocal.TryGetValue(remoteId, out Guid mapped))
                        localId = mapped;
                    else if (Guid.TryParse(remoteId, out var parsed))
                        localId = parsed;
                    else continue;

                    if (doc.Objects.FindId(localId) != null)
                        localIds.Add(localId);
                }

                // The remote ids are resolved locally first. A new group is created only when at
                // least 2 of the objects exist here.
                if (localIds.Count >= 2)
                {
                    // Each message creates a new group, even if these objects are already grouped
                    // together.
                    int groupIndex = doc.Groups.Add();
                    doc.Groups.AddToGroup(groupIndex, localIds);
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    private void OnRemoteObjectsUngrouped(string[] remoteIds)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            _receiving = true;
            try
            {
                foreach (var remoteId in remoteIds)
                {
                    Guid localId;
                    if (_remoteToLocal.TryGetValue(remoteId, out Guid mapped))
                        localId = mapped;
                    else if (Guid.TryParse(remoteId, out var parsed))
                        localId = parsed;
                    else continue;

                    var obj = doc.Objects.FindId(localId);
                    if (obj == null) continue;

                    var oldGroups = obj.Attributes.GetGroupList();
                    if (oldGroups == null || oldGroups.Length == 0) continue;
                    var attrs = obj.Attributes.Duplicate();
                    // The objects are removed from every group they belong to, not only the one
                    // the sender ungrouped.
                    foreach (int gi in oldGroups)
                        attrs.RemoveFromGroup(gi);
                    doc.Objects.ModifyAttributes(localId, attrs, quiet: true);
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }

    // ==================== LAYOUT SYNC (Page View tabs) ====================

    // Page View changes are detected by polling on idle: diffs against the last snapshot are
    // sent as layoutAdded/Modified/Deleted.

    public void StartLayoutPolling()
    {
        RhinoApp.Idle += OnIdleLayoutPoll;
    }

    public void StopLayoutPolling()
    {
        RhinoApp.Idle -= OnIdleLayoutPoll;
    }

    private void OnIdleLayoutPoll(object? sender, EventArgs e)
    {
        try
        {
            // Deferred redraw for remote changes; never redraw inside an object event handler.
            if (_needsRedraw)
            {
                _needsRedraw = false;
                try
                {
                    RhinoDoc? redrawDoc = _connectedDocSerialNumber != 0 ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber) : RhinoDoc.ActiveDoc;
                    redrawDoc?.Views.Redraw();
                }
                catch { }
            }

            if (!Connection.IsConnected) return;
            // Don't mirror Page View changes while we are applying a remote one.
            if (_applyingRemoteLayout) return;
            // Never run during shutdown.
            if (_disconnecting) return;
            if (_connectedDocSerialNumber == 0) return;

            // Keep the connected doc from showing as modified.
            try
            {
                RhinoDoc? modifiedDoc = RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);
                // Runs on every idle pass, so remote applies never leave the connected document
                // flagged as modified.
                if (modifiedDoc != null && modifiedDoc.Modified) modifiedDoc.Modified = false;
            }
            catch { }

            DateTime now = DateTime.UtcNow;
            // The page-view diff runs at most every 500 ms, however often idle fires.
            if ((now - _lastLayoutPoll).TotalMilliseconds < LayoutPollMs) return;
            _lastLayoutPoll = now;

            RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);
            if (doc == null) return;

            Rhino.Display.RhinoPageView[]? views = null;
            try { views = doc.Views.GetPageViews(); }
            catch { return; }
            if (views == null) return;

            // Key by PageName, which is unique within a doc. PageNumber shifts when layouts get reordered/deleted.
            var current = new Dictionary<string, LayoutData>();
            foreach (var pv in views)
            {
                string name;
                double w, h;
                try
                {
                    name = pv.PageName ?? "";
                    w = pv.PageWidth;
                    h = pv.PageHeight;
                }
                catch { continue; }
                // Pages without a name can't be keyed, so they are never synced.
                if (string.IsNullOrEmpty(name)) continue;
                current[name] = new LayoutData { Name = name, PageWidth = w, PageHeight = h };
            }

            // Deletions: in snapshot, not in current.
            var toRemove = new List<string>();
            // Removed names are collected first, so the snapshot isn't changed while its keys are
            // being enumerated.
            foreach (var k in _lastLayoutSnapshot.Keys)
                if (!current.ContainsKey(k)) toRemove.Add(k);
            foreach (var name in toRemove)
            {
                var deleted = _lastLayoutSnapshot[name];
                _lastLayoutSnapshot.Remove(name);
                _ = Task.Run(() => Connection.SendLayoutDeletedAsync(deleted));
            }

            foreach (var kv in current)
            {
                if (_lastLayoutSnapshot.TryGetValue(kv.Key, out var prev))
                {
                    // Emit modified only when the page size changed.
                    if (Math.Abs(prev.PageWidth - kv.Value.PageWidth) > 0.001
                     || Math.Abs(prev.PageHeight - kv.Value.PageHeight) > 0.001)
                    {
                        // The snapshot is updated before the send, so the next poll doesn't report
                        // the same change again.
                        _lastLayoutSnapshot[kv.Key] = kv.Value;
                        _ = Task.Run(() => Connection.SendLayoutModifiedAsync(kv.Value));
                    }
                }
                else
                {
                    _lastLayoutSnapshot[kv.Key] = kv.Value;
                    _ = Task.Run(() => Connection.SendLayoutAddedAsync(kv.Value));
                }
            }
        }
        catch (Exception ex)
        {
            // Idle will fire again; never let an exception bubble back into Rhino's loop. Log to Rhino console.
            try { RhinoApp.WriteLine($"[RhinoCollab] layout poll error: {ex.Message}"); } catch { }
        }
    }

    private void OnRemoteLayoutAdded(LayoutData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            // Idempotent: if we already have a page view with that name (e.g. our own add echoed back through the server), skip.
            try
            {
                foreach (var pv in doc.Views.GetPageViews())
                {
                    // The comparison is ordinal, so "Sheet" and "sheet" are different layouts.
                    if (string.Equals(pv.PageName, data.Name, StringComparison.Ordinal))
                        return;
                }
            }
            catch { }

            _applyingRemoteLayout = true;
            Rhino.Display.RhinoPageView? created = null;
            try
            {
                // A non-positive size creates the page at Rhino's default size.
                if (data.PageWidth > 0 && data.PageHeight > 0)
                    created = doc.Views.AddPageView(data.Name, data.PageWidth, data.PageHeight);
                else
                    created = doc.Views.AddPageView(data.Name);

                if (created != null)
                {
                    // Update snapshot so our own idle poll doesn't immediately re-emit the page we just received.
                    _lastLayoutSnapshot[data.Name] = new LayoutData
                    {
                        Name = data.Name, PageWidth = created.PageWidth, PageHeight = created.PageHeight,
                    };
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RhinoCollab] Could not apply remote layout add: {ex.Message}");
            }
            finally
            {
                _applyingRemoteLayout = false;
            }

            // Only changes from a named user are printed.
            if (data.Username != null)
                RhinoApp.WriteLine($"{(data.UserColor ?? "⚪")} {data.Username} added layout \"{data.Name}\"");
        });
    }

    private void OnRemoteLayoutModified(LayoutData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            _applyingRemoteLayout = true;
            try
            {
                Rhino.Display.RhinoPageView? target = null;
                foreach (var pv in doc.Views.GetPageViews())
                {
                    // A rename is matched by its old name; otherwise the new name is used.
                    string matchName = string.IsNullOrEmpty(data.OldName) ? data.Name : data.OldName!;
                    if (string.Equals(pv.PageName, matchName, StringComparison.Ordinal))
                    {
                        target = pv;
                        break;
                    }
                }
                if (target == null) return;

                if (!string.Equals(target.PageName, data.Name, StringComparison.Ordinal))
                    target.PageName = data.Name;
                // Non-positive sizes in the message leave the current size unchanged.
                if (data.PageWidth > 0) target.PageWidth = data.PageWidth;
                if (data.PageHeight > 0) target.PageHeight = data.PageHeight;

                // Update snapshot mapping from old name to new name.
                if (!string.IsNullOrEmpty(data.OldName) && data.OldName != data.Name)
                    _lastLayoutSnapshot.Remove(data.OldName!);
                _lastLayoutSnapshot[data.Name] = new LayoutData
                {
                    Name = data.Name, PageWidth = target.PageWidth, PageHeight = target.PageHeight,
                };
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[RhinoCollab] Could not apply remote layout modify: {ex.Message}");
            }
            finally
            {
                _applyingRemoteLayout = false;
            }

        });
    }

    private void OnRemoteLayoutDeleted(LayoutData data)
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = GetConnectedDoc();
            if (doc == null) return;

            _applyingRemoteLayout = true;
            try
            {
                foreach (var pv in doc.Views.GetPageViews())
                {
                    if (!string.Equals(pv.PageName, data.Name, StringComparison.Ordinal)) continue;
                    try { pv.Close(); } catch { }
                    break;
                }
                // The snapshot entry is removed even if no page matched, so a later page with this
                // name counts as a new add.
                _lastLayoutSnapshot.Remove(data.Name);
            }
            finally
            {
                _applyingRemoteLayout = false;
            }
        });
    }

    // ==================== GROUP / BLOCK EDIT TRACKING ====================

    private void OnCommandBegan(object? sender, CommandEventArgs e)
    {
        var cmd = e.CommandEnglishName;
        // While editing a block, object add, delete and replace events are ignored. The result is
        // reconciled when the command ends.
        if (cmd == "BlockEdit" || cmd == "EditBlock")
            _inBlockEdit = true;

        // Track all objects before the block command starts so we can clean up
        // any orphaned objects that Rhino leaves after the block edit ends.
        if (cmd == "Block" || cmd == "-Block" || cmd == "BlockEdit" || cmd == "EditBlock")
        {
            if (Connection.IsConnected && !_receiving)
            {
                // The snapshot is reset first, so a stale set from an earlier command is never
                // used.
                _preBlockObjectIds = null;
                var doc = GetConnectedDoc();
                if (doc != null)
                {
                    var ids = new HashSet<Guid>();
                    foreach (var obj in doc.Objects)
                    {
                        if (obj != null) ids.Add(obj.Id);
                    }
                    _preBlockObjectIds = ids;
                }
            }
        }
    }

    private void CleanBlockEditLeftovers()
    {
        var doc = GetConnectedDoc();
        if (doc == null || _preBlockObjectIds == null) return;

        var toDelete = new List<Rhino.DocObjects.RhinoObject>();
        foreach (var obj in doc.Objects)
        {
            if (obj == null) continue;
            // Only new plain objects are removed. Definition geometry and instances created by the
            // command stay.
            if (!_preBlockObjectIds.Contains(obj.Id) &&
                !obj.IsInstanceDefinitionGeometry &&
                !(obj is InstanceObject))
            {
                // Only delete new plain geometry objects left behind by the block edit
                toDelete.Add(obj);
            }
        }

        if (toDelete.Count == 0) return;

        // Deletes run under the apply bracket, so they aren't sent as local deletes.
        _receiving = true;
        try
        {
            foreach (var obj in toDelete)
            {
                try { doc.Objects.Delete(obj, true); }
                catch { }
            }
        }
        finally { EndRemoteApply(doc); }

        try { doc.Views.Redraw(); } catch { }
    }

    private void FlushBlockSourceDeletes()
    {
        var doc = GetConnectedDoc();
        if (doc == null) return;

        // Snapshot the mapping: removing entries below while enumerating the live dictionary is avoided.
        foreach (var kv in _localToRemote.ToArray())
        {
            Guid localId = kv.Key;
            string remoteId = kv.Value;

            var obj = doc.Objects.FindId(localId);
            // A mapped object that is gone, or has become part of a definition, is deleted on the
            // server and unmapped here.
            if (obj != null && !obj.IsInstanceDefinitionGeometry)
                continue;

            if (_localToRemote.TryRemove(localId, out _))
            {
                _remoteToLocal.TryRemove(remoteId, out _);
                // Unlock if we held one
                if (_myLocks.TryRemove(remoteId, out _))
                {
                    _ = Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
                }
                _ = Task.Run(() => Connection.SendObjectDeletedAsync(remoteId));
            }
        }
    }

    private void OnCommandEnded(object? sender, CommandEventArgs e)
    {
        try
        {
        var cmd = e.CommandEnglishName;
        if (cmd == "BlockEdit" || cmd == "EditBlock")
        {
            _inBlockEdit = false;
            // No cleanup while a remote apply is in progress.
            if (!_receiving)
                CleanBlockEditLeftovers();
        }

        if (cmd == "Block" || cmd == "-Block" || cmd == "BlockEdit" || cmd == "EditBlock")
        {
            if (Connection.IsConnected && !_disconnecting && !_receiving)
                FlushBlockSourceDeletes();
        }

        _preBlockObjectIds = null;

        if (Connection.IsConnected && !_disconnecting && !_receiving)
        {
            if (cmd == "Group")
                BroadcastGrouping(true);
            else if (cmd == "Ungroup")
                BroadcastGrouping(false);
        }

        // Flush pending fast transform (Move/Rotate/Scale/Mirror/Twist)
        if (Connection.IsConnected && !_disconnecting)
            FlushPendingTransform();
        _pendingTransformIds = null;
        _pendingTransform = null;
        _newObjectAdded = false;

        // Release locks after fast commands
        if (Connection.IsConnected && !_disconnecting && _myLocks.Count > 0)
        {
            var doc = GetConnectedDoc();
            if (doc != null)
            {
                var currentLocks = _myLocks.Keys.ToArray();
                // This iterates a copy of the keys, because locks are removed inside the loop.
                for (int i = 0; i < currentLocks.Length; i++)
                {
                    var remoteId = currentLocks[i];
                    Guid localId;
                    if (_remoteToLocal.TryGetValue(remoteId, out Guid mapped))
                        localId = mapped;
                    else if (Guid.TryParse(remoteId, out var parsed))
                        localId = parsed;
                    else continue;

                    var obj = doc.Objects.FindId(localId);
                    if (obj == null || obj.IsSelected(false) == 0)
                    {
                        if (_myLocks.TryRemove(remoteId, out _))
                        {
                            _ = Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
                        }
                    }
                }
            }
        }
        }
        catch { }
    }

    private void OnReplayCompleted()
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            var doc = GetConnectedDoc();
            if (doc == null) return;

            _receiving = true;
            try
            {
                // Snapshot remote mapping: delete any local objects not in the current server map.
                var remoteIds = new HashSet<string>(_remoteToLocal.Keys);
                var toDelete = new List<Guid>();

                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.Id == Guid.Empty) continue;

                    string localIdStr;
                    if (_localToRemote.TryGetValue(obj.Id, out var r))
                        localIdStr = r;
                    else
                        localIdStr = obj.Id.ToString();

                    if (!remoteIds.Contains(localIdStr))
                        toDelete.Add(obj.Id);
                }

                int purged = 0;
                foreach (var localId in toDelete)
                {
                    var obj = doc.Objects.FindId(localId);
                    if (obj != null)
                    {
                        doc.Objects.Delete(obj);
                        purged++;
                    }
                    // Only the local side of the mapping is removed. The remote id was already
                    // absent from the map, which is why the object was removed.
                    _localToRemote.TryRemove(localId, out _);
                }

                if (purged > 0)
                {
                    RhinoApp.WriteLine($"[RhinoCollab] Reconciliation: removed {purged} orphaned object(s)");
                    doc.Views.Redraw();
                }

                RhinoApp.WriteLine("[RhinoCollab] Sync reconciliation complete.");
            }
            finally
            {
                EndRemoteApply(doc);
            }
        });
    }
}
