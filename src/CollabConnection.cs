/*
 * Connects a Rhino plugin to a collaboration server in two ways: REST calls over one shared
 * HttpClient for login, token checks, project lists and file upload, and a SignalR hub connection
 * for live edits. LoginAsync or VerifyTokenAsync stores the server URL and token. ConnectAsync
 * opens the hub and turns each incoming hub message into a C# event. JoinProjectAsync then picks
 * the project that later reconnects rejoin. Most edit sends fall back to a bounded in-memory queue
 * while the link is down, and the Reconnected handler drains that queue. DisconnectAsync clears
 * the hub connection, the project state and the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace RhinoCollab.Plugin;

/// <summary>
/// The events raised here are invoked from inside hub handlers and reconnect callbacks, not
/// marshalled to any particular thread, so subscribers that touch Rhino documents or UI must handle
/// that themselves.
/// </summary>
public class CollabConnection : IAsyncDisposable
{
    /// <summary>
    /// Null until ConnectAsync runs, and null again after DisconnectAsync; every send method checks
    /// it before use.
    /// </summary>
    private HubConnection? _connection;
    private string? _serverUrl;
    private string? _token;

    public string? Username { get; set; }
    public string? CurrentProjectId { get; private set; }
    public string? CurrentProjectName { get; set; }
    public UserInfo? MyIdentity { get; private set; }
    public LoginResult? LoggedInUser { get; private set; }
    /// <summary>
    /// The hub handlers change this list under a lock on the list itself, so outside readers should
    /// take the same lock before enumerating it.
    /// </summary>
    public List<UserInfo> OnlineUsers { get; } = new();
    /// <summary>
    /// Holds the last reported state text, including "Disconnected: " plus the error message when
    /// the hub closes with an error.
    /// </summary>
    public string ConnectionState { get; private set; } = "Disconnected";

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    public bool IsReconnecting => _connection?.State == HubConnectionState.Reconnecting;
    // --- Offline queue ---

    private readonly System.Collections.Concurrent.ConcurrentQueue<QueuedOperation> _pendingOps = new();
    /// <summary>
    /// Upper bound on queued operations; EnqueueOp silently drops any new operation once 500 are
    /// waiting, so the oldest edits are kept and the newest are lost.
    /// </summary>
    private const int MaxQueueSize = 500;

    public int PendingOpsCount => _pendingOps.Count;

    /// <summary>
    /// The check and the enqueue are separate steps, so concurrent callers can push the count
    /// slightly past the cap.
    /// </summary>
    private void EnqueueOp(string type, object data)
    {
        if (_pendingOps.Count >= MaxQueueSize)
            return;
        _pendingOps.Enqueue(new QueuedOperation { Type = type, Data = data });
    }

    /// <summary>
    /// Replays queued operations in their original order and maps each type tag back to the hub
    /// method it came from. An entry whose Data does not match its expected type is removed without
    /// sending anything.
    /// </summary>
    private async Task FlushQueueAsync()
    {
        // Each item is taken off the queue only after its send, so one that fails stays first.
        while (_pendingOps.TryPeek(out var op))
        {
            // A send that throws while the link still reports Connected falls through to the
            // dequeue, so that one operation is dropped and the flush moves on.
            try
            {
                switch (op.Type)
                {
                    // The tags handled by these cases must match the strings passed to EnqueueOp
                    // by the Send methods; an unknown tag matches no case and is just dequeued.
                    case "Add":
                        if (op.Data is RhinoObjectData add)
                            await _connection!.SendAsync("ObjectAdded", add);
                        break;
                    case "Delete":
                        // Deletes are replayed with InvokeAsync, which waits for the server's
                        // result, while the other operations use fire-and-forget SendAsync, the
                        // same split used by SendObjectDeletedAsync.
                        if (op.Data is string delId)
                            await _connection!.InvokeAsync("ObjectDeleted", delId);
                        break;
                    case "Modify":
                        if (op.Data is RhinoObjectData mod)
                            await _connection!.SendAsync("ObjectModified", mod);
                        break;
                    case "Transform":
                        if (op.Data is TransformData xform)
                            await _connection!.SendAsync("ObjectsTransformed", xform);
                        break;
                    case "AttrChange":
                        if (op.Data is AttributeChangeData attr)
                            await _connection!.SendAsync("AttributeChanged", attr);
                        break;
                    case "LayerAdd":
                        if (op.Data is LayerData la) await _connection!.SendAsync("LayerAdded", la);
                        break;
                    case "LayerModify":
                        if (op.Data is LayerData lm) await _connection!.SendAsync("LayerModified", lm);
                        break;
                    case "LayerDelete":
                        if (op.Data is LayerData ld) await _connection!.SendAsync("LayerDeleted", ld);
                        break;
                    case "LayoutAdd":
                        if (op.Data is LayoutData loa) await _connection!.SendAsync("LayoutAdded", loa);
                        break;
                    case "LayoutModify":
                        if (op.Data is LayoutData lom) await _connection!.SendAsync("LayoutModified", lom);
                        break;
                    case "LayoutDelete":
                        if (op.Data is LayoutData lod) await _connection!.SendAsync("LayoutDeleted", lod);
                        break;
                }
            }
            catch
            {
                // If flush fails once the link is down, stop and leave this and the remaining items
                // in queue
                if (!IsConnected) break;
            }
            // Reached after a successful send, after a skipped entry, or after a failure while
            // still connected. TryPeek and TryDequeue work as a pair here, so only one flush
            // should run at a time.
            _pendingOps.TryDequeue(out _);
        }
    }

    /// <summary>
    /// A single static client is shared by every instance and every REST call, so its connections
    /// are reused.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    public event Action<RhinoObjectData>? ObjectAdded;
    public event Action<string, UserInfo>? ObjectDeleted;
    public event Action<RhinoObjectData>? ObjectModified;
    public event Action<CameraData>? CameraUpdated;
    public event Action<UserInfo>? UserIdentityReceived;
    public event Action<UserInfo>? UserJoined;
    public event Action<UserInfo>? UserLeft;
    public event Action<LockInfo>? ObjectLocked;
    public event Action<string>? ObjectUnlocked;
    public event Action<LayerData>? LayerAdded;
    public event Action<LayerData>? LayerModified;
    public event Action<LayerData>? LayerDeleted;
    public event Action<LayoutData>? LayoutAdded;
    public event Action<LayoutData>? LayoutModified;
    public event Action<LayoutData>? LayoutDeleted;
    public event Action<string>? JoinedProject;
    public event Action<string>? SessionKicked;
    public event Action<string>? ConnectionStatusChanged;
    // Fires right after the JoinedProject notification.
    public event Action? ReplayCompleted;
    public event Action<TransformData>? ObjectsTransformed;
    public event Action<AttributeChangeData>? AttributeChanged;
    public event Action<ChatIncoming>? ChatMessageReceived;
    public event Action<List<ChatHistoryEntry>>? ChatHistoryReceived;

    // --- Auth (REST) ---

    public async Task<LoginResult> LoginAsync(string serverUrl, string email, string password)
    {
        // Stored before the request is sent, so the URL is kept even if the login then fails.
        _serverUrl = serverUrl;

        var payload = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(new { email, password }),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        HttpResponseMessage response;
        try
        {
            // Network failures and timeouts are rethrown as plain Exceptions whose messages are
            // meant for the user.
            response = await Http.PostAsync($"{serverUrl}/api/users/login", payload);
        }
        catch (HttpRequestException ex)
        {
            throw new Exception($"Cannot reach server: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            throw new Exception("Connection timed out. Check your internet.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // Default message, used when the error body is not JSON or has no string "error"
            // property; for example, a 401 response with {"error":"Account locked"} reports
            // "Account locked".
            string errorMsg = "Invalid email or password";
            try
            {
                var json = await response.Content.ReadAsStringAsync();
                var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out var errEl))
                    errorMsg = errEl.GetString() ?? errorMsg;
            }
            catch { }
            throw new Exception(errorMsg);
        }

        var body = await response.Content.ReadAsStringAsync();
        var bodyDoc = System.Text.Json.JsonDocument.Parse(body);
        var root = bodyDoc.RootElement;
        // GetProperty throws if "user", "token" or any listed field is missing, so a success
        // response in an unexpected shape fails the login. A JSON null value becomes an empty
        // string through the ?? fallbacks.
        var user = root.GetProperty("user");

        var result = new LoginResult
        {
            Token = root.GetProperty("token").GetString() ?? "",
            UserId = user.GetProperty("id").GetString() ?? "",
            Email = user.GetProperty("email").GetString() ?? "",
            Name = user.GetProperty("name").GetString() ?? "",
            Role = user.GetProperty("role").GetString() ?? "",
        };

        // The token, username and LoggedInUser are set only after every field has been read, so a
        // parse failure leaves the earlier login state in place.
        _token = result.Token;
        Username = result.Name;
        LoggedInUser = result;
        return result;
    }

    /// <summary>
    /// Checks a stored bearer token against /api/auth/me and expects the same response shape as
    /// login. The token returned by the server replaces the one passed in.
    /// </summary>
    public async Task<LoginResult> VerifyTokenAsync(string serverUrl, string token)
    {
        _serverUrl = serverUrl;

        var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/api/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (HttpRequestException ex)
        {
            throw new Exception($"Cannot reach server: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            throw new Exception("Connection timed out. Check your internet.");
        }

        // Any non-success status, not only 401, is reported as an expired session.
        if (!response.IsSuccessStatusCode)
            throw new Exception("Session expired. Please sign in again.");

        var body = await response.Content.ReadAsStringAsync();
        var doc = System.Text.Json.JsonDocument.Parse(body);
        var root = doc.RootElement;
        var user = root.GetProperty("user");

        var result = new LoginResult
        {
            Token = root.GetProperty("token").GetString() ?? "",
            UserId = user.GetProperty("id").GetString() ?? "",
            Email = user.GetProperty("email").GetString() ?? "",
            Name = user.GetProperty("name").GetString() ?? "",
            Role = user.GetProperty("role").GetString() ?? "",
        };

        _token = result.Token;
        Username = result.Name;
        LoggedInUser = result;
        return result;
    }

    /// <summary>
    /// Stateless: this call uses the URL and token it is given and does not read or change the
    /// stored _serverUrl or _token.
    /// </summary>
    public async Task<List<ProjectInfo>> FetchProjectsAsync(string serverUrl, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/api/projects");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (HttpRequestException ex)
        {
            throw new Exception($"Cannot reach server: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            throw new Exception("Connection timed out. Check your internet.");
        }

        if (!response.IsSuccessStatusCode)
            throw new Exception("Failed to load projects. Please sign in again.");

        var body = await response.Content.ReadAsStringAsync();
        // Case-insensitive matching lets camelCase JSON fill PascalCase ProjectInfo properties. A
        // body of literal null gives an empty list instead of null.
        return System.Text.Json.JsonSerializer.Deserialize<List<ProjectInfo>>(body,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<ProjectInfo>();
    }

    // --- SignalR ---

    public async Task ConnectAsync(string serverUrl, string token)
    {
        // A connection from an earlier call is stopped first, so it raises no more events.
        if (_connection != null) await DisconnectAsync();
        // Set after the old connection is torn down, because DisconnectAsync does not clear these
        // fields but does clear the project state.
        _serverUrl = serverUrl;
        _token = token;

        _connection = new HubConnectionBuilder()
            .WithUrl($"{serverUrl}/collab", options =>
            {
                // The token is sent as a header on each request the hub client makes; a token that
                // expires later is not refreshed here.
                options.Headers.Add("Authorization", $"Bearer {token}");
            })
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) })
            .Build();

        // The client pings the server every 15 seconds and treats the link as lost if it hears
        // nothing for 60 seconds.
        _connection.ServerTimeout = TimeSpan.FromSeconds(60);
        _connection.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // Each registration forwards a hub message of that name to the C# event with the same
        // payload type; the names must match what the server sends.
        _connection.On<RhinoObjectData>("ObjectAdded", data =>
        {
            ObjectAdded?.Invoke(data);
        });

        _connection.On<string, UserInfo>("ObjectDeleted", (id, info) =>
        {
            ObjectDeleted?.Invoke(id, info);
        });

        _connection.On<RhinoObjectData>("ObjectModified", data =>
        {
            ObjectModified?.Invoke(data);
        });

        _connection.On<TransformData>("ObjectsTransformed", data =>
        {
            ObjectsTransformed?.Invoke(data);
        });

        _connection.On<AttributeChangeData>("AttributeChanged", data =>
        {
            AttributeChanged?.Invoke(data);
        });

        _connection.On<CameraData>("CameraUpdated", data =>
        {
            CameraUpdated?.Invoke(data);
        });

        _connection.On<LockInfo>("ObjectLocked", info =>
        {
            ObjectLocked?.Invoke(info);
        });

        _connection.On<string>("ObjectUnlocked", id =>
        {
            ObjectUnlocked?.Invoke(id);
        });

        _connection.On<LayerData>("LayerAdded", data => LayerAdded?.Invoke(data));
        _connection.On<LayerData>("LayerModified", data => LayerModified?.Invoke(data));
        _connection.On<LayerData>("LayerDeleted", data => LayerDeleted?.Invoke(data));
        _connection.On<LayoutData>("LayoutAdded", data => LayoutAdded?.Invoke(data));
        _connection.On<LayoutData>("LayoutModified", data => LayoutModified?.Invoke(data));
        _connection.On<LayoutData>("LayoutDeleted", data => LayoutDeleted?.Invoke(data));

        // Identity is stored before the event fires, so subscribers can already read MyIdentity
        // inside their handler.
        _connection.On<UserInfo>("UserIdentity", info =>
        {
            MyIdentity = info;
            UserIdentityReceived?.Invoke(info);
        });

        _connection.On<UserInfo>("UserJoined", info =>
        {
            // Removing any entry with the same username before adding keeps one entry per user; a
            // user who joins twice, such as "ana" from two sessions, appears once, with the latest
            // info.
            lock (OnlineUsers) { OnlineUsers.RemoveAll(u => u.Username == info.Username); OnlineUsers.Add(info); }
            UserJoined?.Invoke(info);
        });

        _connection.On<UserInfo>("UserLeft", info =>
        {
            // Matching is by username alone, so one leave removes that user even if another
            // session for the same name is still active.
            lock (OnlineUsers) { OnlineUsers.RemoveAll(u => u.Username == info.Username); }
            UserLeft?.Invoke(info);
        });

        _connection.On<string>("JoinedProject", id =>
        {
            JoinedProject?.Invoke(id);
            ReplayCompleted?.Invoke();
        });

        _connection.On<string>("SessionKicked", reason =>
        {
            SessionKicked?.Invoke(reason);
        });

        // The payload is taken as raw JSON instead of a typed object, so either casing can be
        // read. ReadString throws if a field holds a non-string value such as a number, and that
        // exception ends this handler.
        _connection.On<System.Text.Json.JsonElement>("ChatMessageReceived", msg =>
        {
            // Tolerant reader: accept either PascalCase or camelCase property names.
            var parsed = new ChatIncoming
            {
                Id = ReadString(msg, "Id", "id"),
                ClientId = ReadString(msg, "ClientId", "clientId"),
                Username = ReadString(msg, "Username", "username") ?? "",
                Color = ReadString(msg, "Color", "color") ?? "",
                Text = ReadString(msg, "Text", "text") ?? "",
                SentAt = ReadString(msg, "SentAt", "sentAt"),
            };
            // Never drop silently: log payloads that carry neither a sender nor text.
            if (string.IsNullOrEmpty(parsed.Username) && string.IsNullOrEmpty(parsed.Text))
            {
                // Writes the raw JSON to the Rhino command line and returns, so subscribers never
                // see a message with no sender and no text.
                Rhino.RhinoApp.WriteLine($"[RhinoCollab] chat: unparseable message {msg}");
                return;
            }
            ChatMessageReceived?.Invoke(parsed);
        });

        // Chat history replay on join.
        _connection.On<List<ChatHistoryEntry>>("ChatHistory", history =>
        {
            // A null history becomes an empty list, so subscribers can enumerate it without a null
            // check.
            ChatHistoryReceived?.Invoke(history ?? new List<ChatHistoryEntry>());
        });

        _connection.Reconnecting += error =>
        {
            // During this state IsReconnecting is true, so most Send methods queue their
            // operations instead of sending them.
            ConnectionState = "Reconnecting";
            ConnectionStatusChanged?.Invoke("Reconnecting");
            return Task.CompletedTask;
        };

        _connection.Reconnected += async connectionId =>
        {
            ConnectionState = "Connected";
            // Auto-rejoin the project after reconnect
            if (CurrentProjectId != null)
            {
                // The project is rejoined before the queue is flushed, so queued edits are sent
                // only after the JoinProject call has completed. If the rejoin throws, the flush
                // and the "Connected" notification do not run.
                await _connection.InvokeAsync("JoinProject",
                    CurrentProjectId,
                    Username ?? "Anonymous");
            }
            // Flush any ops that were queued while reconnecting
            await FlushQueueAsync();
            ConnectionStatusChanged?.Invoke("Connected");
        };

        _connection.Closed += error =>
        {
            // A null error means the connection was closed on purpose, for example by StopAsync in
            // DisconnectAsync; anything else puts the error message into the state text.
            var state = error != null ? $"Disconnected: {error.Message}" : "Disconnected";
            ConnectionState = state;
            ConnectionStatusChanged?.Invoke(state);
            return Task.CompletedTask;
        };

        // If StartAsync throws, the exception reaches the caller, the new unstarted connection
        // stays in _connection, and no "Connected" notification is raised.
        await _connection.StartAsync();
        ConnectionState = "Connected";
        ConnectionStatusChanged?.Invoke("Connected");
    }

    /// <summary>
    /// Throws only if ConnectAsync has never run; it does not check whether the link is currently
    /// up before invoking.
    /// </summary>
    public async Task JoinProjectAsync(string projectId)
    {
        if (_connection == null) throw new InvalidOperationException("Not connected");
        // Set before the invoke, so the Reconnected handler rejoins this project even if the first
        // join call fails.
        CurrentProjectId = projectId;
        // The list is emptied so that it is rebuilt only from UserJoined messages for the new
        // project.
        lock (OnlineUsers) { OnlineUsers.Clear(); }
        await _connection.InvokeAsync("JoinProject", projectId, Username ?? "Anonymous");
    }

    // --- Send operations ---

    public async Task SendObjectAddedAsync(RhinoObjectData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("Add", data); return; }
        try { await _connection.SendAsync("ObjectAdded", data); }
        catch { EnqueueOp("Add", data); }
    }

    /// <summary>
    /// Returns false only when there is no connection object; a delete that was queued still
    /// returns true, so true does not mean the server has applied it.
    /// </summary>
    public async Task<bool> SendObjectDeletedAsync(string objectId)
    {
        if (_connection == null) return false;
        if (IsReconnecting) { EnqueueOp("Delete", objectId); return true; }
        try { await _connection.InvokeAsync("ObjectDeleted", objectId); return true; }
        catch { EnqueueOp("Delete", objectId); return true; }
    }

    public async Task SendObjectModifiedAsync(RhinoObjectData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("Modify", data); return; }
        try { await _connection.SendAsync("ObjectModified", data); }
        catch { EnqueueOp("Modify", data); }
    }

    public async Task SendTransformAsync(TransformData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("Transform", data); return; }
        try { await _connection.SendAsync("ObjectsTransformed", data); }
        catch { EnqueueOp("Transform", data); }
    }

    public async Task SendAttributeChangedAsync(AttributeChangeData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("AttrChange", data); return; }
        try { await _connection.SendAsync("AttributeChanged", data); }
        catch { EnqueueOp("AttrChange", data); }
    }

    /// <summary>
    /// Lock, unlock and camera updates are never queued, so any sent while the link is down are
    /// lost.
    /// </summary>
    public async Task SendLockObjectAsync(string objectId)
    {
        if (_connection == null) return;
        try { await _connection.SendAsync("LockObject", objectId); } catch { }
    }

    public async Task SendUnlockObjectAsync(string objectId)
    {
        if (_connection == null) return;
        try { await _connection.SendAsync("UnlockObject", objectId); } catch { }
    }

    /// <summary>Lock a batch of objects concurrently. Per-id failures are
    /// swallowed — same contract as SendLockObjectAsync.</summary>
    public async Task SendLockObjectsBatchAsync(string[] objectIds)
    {
        if (_connection == null || objectIds.Length == 0) return;
        var tasks = new List<Task>(objectIds.Length);
        foreach (var id in objectIds)
        {
            // Each id is sent on its own thread-pool task with its own catch, so one failed id
            // does not stop the others. The sends are not ordered relative to each other.
            tasks.Add(Task.Run(async () =>
            {
                try { await _connection.SendAsync("LockObject", id); } catch { }
            }));
        }
        await Task.WhenAll(tasks);
    }

    /// <summary>Bulk-unlock companion of SendLockObjectsBatchAsync — same
    /// concurrency pattern, same fault-tolerant contract.</summary>
    public async Task SendUnlockObjectsBatchAsync(string[] objectIds)
    {
        if (_connection == null || objectIds.Length == 0) return;
        var tasks = new List<Task>(objectIds.Length);
        foreach (var id in objectIds)
        {
            tasks.Add(Task.Run(async () =>
            {
                try { await _connection.SendAsync("UnlockObject", id); } catch { }
            }));
        }
        await Task.WhenAll(tasks);
    }

    // Layer + layout writes mirror ObjectAdded/Modified/Deleted: offline-safe
    // (queued while reconnecting or when a send fails, flushed on reconnect).
    public async Task SendLayerAddedAsync(LayerData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayerAdd", data); return; }
        try { await _connection.SendAsync("LayerAdded", data); }
        catch { EnqueueOp("LayerAdd", data); }
    }

    public async Task SendLayerModifiedAsync(LayerData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayerModify", data); return; }
        try { await _connection.SendAsync("LayerModified", data); }
        catch { EnqueueOp("LayerModify", data); }
    }

    public async Task SendLayerDeletedAsync(LayerData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayerDelete", data); return; }
        try { await _connection.SendAsync("LayerDeleted", data); }
        catch { EnqueueOp("LayerDelete", data); }
    }

    /// <summary>
    /// Send a persistent chat message to all project peers. Not offline-queued.
    /// Throws if not connected or if the server call fails, so the call site
    /// can show the error to the user.
    /// </summary>
    public async Task SendChatMessageAsync(string text, string clientMessageId)
    {
        // Unlike the edit sends, chat has no queue and no fallback, and InvokeAsync waits for the
        // server, so a server-side error reaches the caller.
        if (_connection == null) throw new InvalidOperationException("Not connected");
        await _connection.InvokeAsync("ChatMessage", text, clientMessageId);
    }

    public async Task SendLayoutAddedAsync(LayoutData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayoutAdd", data); return; }
        try { await _connection.SendAsync("LayoutAdded", data); }
        catch { EnqueueOp("LayoutAdd", data); }
    }

    public async Task SendLayoutModifiedAsync(LayoutData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayoutModify", data); return; }
        try { await _connection.SendAsync("LayoutModified", data); }
        catch { EnqueueOp("LayoutModify", data); }
    }

    public async Task SendLayoutDeletedAsync(LayoutData data)
    {
        if (_connection == null) return;
        if (IsReconnecting) { EnqueueOp("LayoutDelete", data); return; }
        try { await _connection.SendAsync("LayoutDeleted", data); }
        catch { EnqueueOp("LayoutDelete", data); }
    }

    public async Task SendCameraAsync(CameraData data)
    {
        if (_connection == null) return;
        try { await _connection.SendAsync("CameraUpdated", data); } catch { }
    }

    /// <summary>
    /// Uploads the file at filePath as multipart field "file", together with a "projectId" field.
    /// Credentials and a current project are needed, and the current project also appears in the
    /// URL.
    /// </summary>
    public async Task SaveProjectFileAsync(string filePath)
    {
        if (_serverUrl == null || _token == null || CurrentProjectId == null)
            throw new InvalidOperationException("SaveProjectFile called before connection was set up.");
        // 60-second cap so a stalled server cannot hang the caller.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var content = new MultipartFormDataContent();
        // The stream is handed to StreamContent, and disposing the multipart content at the end of
        // the method disposes its parts as well.
        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        content.Add(new StreamContent(fileStream), "file", Path.GetFileName(filePath));
        content.Add(new StringContent(CurrentProjectId), "projectId");
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{_serverUrl}/api/projects/{CurrentProjectId}/save");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Content = content;
        var response = await Http.SendAsync(request, cts.Token);
        // A non-success status throws HttpRequestException, so the caller sees a failed save as an
        // exception.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Resets all per-session state before stopping the hub, so any handler that runs during the
    /// stop sees no project and no connection. Also called by ConnectAsync and DisposeAsync.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Release the connection reference first, so a failing stop/dispose below
        // can never leave a dead connection in place.
        var conn = _connection;
        _connection = null;

        MyIdentity = null;
        CurrentProjectId = null;
        CurrentProjectName = null;
        lock (OnlineUsers) { OnlineUsers.Clear(); }
        ConnectionState = "Disconnected";

        // Queued operations that have not been flushed are discarded here and are never sent.
        while (_pendingOps.TryDequeue(out _)) { }

        if (conn != null)
        {
            // Stop with a 3-second cap; failures are ignored.
            try
            {
                using var stopCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                await conn.StopAsync(stopCts.Token);
            }
            catch { }

            // Dispose with a 3-second cap so a hung connection cannot stall the caller.
            try
            {
                var disposeTask = conn.DisposeAsync().AsTask();
                // Waits at most 3 seconds; if dispose takes longer, the method moves on while the
                // dispose task keeps running in the background.
                await Task.WhenAny(disposeTask, Task.Delay(3000));
            }
            catch { }
        }

        // Raised last, after the hub is stopped or abandoned. The Closed handler may already have
        // reported a disconnect during StopAsync, so subscribers can get two notifications.
        ConnectionStatusChanged?.Invoke("Disconnected");
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }

    // Json reader helpers for mixed-case SignalR payloads.
    internal static string? ReadString(System.Text.Json.JsonElement el, string pascal, string camel)
        => el.TryGetProperty(pascal, out var p) ? p.GetString()
         : el.TryGetProperty(camel, out var c) ? c.GetString()
         : null;
}
