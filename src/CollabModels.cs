/*
 * Plain data classes for what the plugin sends to and receives from the server: objects, users,
 * locks, cameras, layers, layouts, transforms, attribute changes, sign-in results, projects,
 * queued operations and chat. Non-nullable strings start as empty strings and arrays as empty
 * arrays, so a missing field reads as empty rather than null.
 */
namespace RhinoCollab.Plugin;

/// <summary>One document object as it travels to and from the server.</summary>
public class RhinoObjectData
{
    public string ObjectId { get; set; } = "";
    public string ObjectType { get; set; } = "";
    /// <summary>
    /// The object's geometry, serialized as a JSON string inside the message.
    /// </summary>
    public string GeometryJson { get; set; } = "";
    public string? LayerName { get; set; }
}

/// <summary>A user in the project: the colour is one of the emoji LockConduit knows.</summary>
public class UserInfo
{
    public string Username { get; set; } = "";
    /// <summary>
    /// Passed to LockConduit.GetDrawColor where a drawing colour is needed, as CameraConduit does
    /// with CameraData.UserColor.
    /// </summary>
    public string Color { get; set; } = "";
    public string Kaomoji { get; set; } = "";
}

public class LockInfo
{
    public string ObjectId { get; set; } = "";
    public string Username { get; set; } = "";
    public string UserColor { get; set; } = "";
}

public class CameraData
{
    public string Username { get; set; } = "";
    public string UserColor { get; set; } = "";
    /// <summary>
    /// CameraConduit draws a point at Pos, a line from Pos to Target and a name dot at Pos.
    /// </summary>
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double PosZ { get; set; }
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    public double TargetZ { get; set; }
}

public class LayerData
{
    public string LayerName { get; set; } = "";
    /// <summary>
    /// Nullable; null means the layer keeps its name.
    /// </summary>
    public string? OldLayerName { get; set; }
    public int ColorR { get; set; }
    public int ColorG { get; set; }
    public int ColorB { get; set; }
    public bool Visible { get; set; }
    public bool Locked { get; set; }
    public string? ParentLayerName { get; set; }
    public string? Username { get; set; }
    public string? UserColor { get; set; }
}

public class LayoutData
{
    public string Name { get; set; } = "";
    public string? OldName { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public string? Username { get; set; }
    public string? UserColor { get; set; }
}

/// <summary>The matrix is row-major, M00 to M33.</summary>
public class TransformData
{
    public string[] ObjectIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Sixteen values, with Mrc at index r*4+c: M13 is Matrix[7] and M30 is Matrix[12].
    /// </summary>
    public double[] Matrix { get; set; } = Array.Empty<double>();
}

public class AttributeChangeData
{
    public string ObjectId { get; set; } = "";
    public string AttributeName { get; set; } = "";
    public string? Value { get; set; }
}

public class LoginResult
{
    /// <summary>
    /// CollabForm keeps this token after sign-in and passes it to the project fetch and the join.
    /// </summary>
    public string Token { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}

public class ProjectInfo
{
    /// <summary>
    /// CollabForm's project list uses this as the row key and shows Name.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class QueuedOperation
{
    public string Type { get; set; } = "";
    public object? Data { get; set; }
}

public class ChatIncoming
{
    public string? Id { get; set; }
    public string? ClientId { get; set; }
    public string Username { get; set; } = "";
    public string Color { get; set; } = "";
    public string Text { get; set; } = "";
    public string? SentAt { get; set; }
}

/// <summary>A message replayed on join: the same fields as a live one.</summary>
public class ChatHistoryEntry : ChatIncoming
{
}
