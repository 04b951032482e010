// Stand-in for the collaboration server's storage: the seed's users and projects, the tokens and
// each project's state, kept as JSON in the data folder so a restart goes on where it stopped.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CollabServer;

public record SeedUser(string Id, string Email, string Password, string Name, string Role);
public record SeedProject(string Id, string Name);
public record Seed(List<SeedUser> Users, List<SeedProject> Projects);

/// <summary>What a project holds; payloads are kept as the clients sent them (camelCase JSON).</summary>
public class ProjectState
{
    public Dictionary<string, JsonObject> Objects { get; set; } = new();
    public List<JsonObject> Layers { get; set; } = new();
    public List<JsonObject> Layouts { get; set; } = new();
    public List<JsonObject> Chat { get; set; } = new();
}

public class SavedState
{
    public Dictionary<string, string> Tokens { get; set; } = new();
    public Dictionary<string, ProjectState> Projects { get; set; } = new();
}

/// <summary>One hub connection in a project. Not kept across a restart.</summary>
public record Session(string ConnectionId, SeedUser User, string ProjectId, JsonObject Info);

public class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _statePath;
    private readonly SavedState _state;

    public Store(string dataDir, Seed seed)
    {
        DataDir = dataDir;
        Seed = seed;
        Directory.CreateDirectory(dataDir);
        _statePath = Path.Combine(dataDir, "state.json");
        _state = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<SavedState>(File.ReadAllText(_statePath), Json)!
            : new SavedState();
    }

    /// <summary>Every member below is used under this lock.</summary>
    public object Sync { get; } = new();
    public string DataDir { get; }
    public Seed Seed { get; }
    public Dictionary<string, Session> Sessions { get; } = new();
    /// <summary>Per project: object id to the lock's connection and LockInfo.</summary>
    public Dictionary<string, Dictionary<string, (string ConnectionId, JsonObject Info)>> Locks { get; } = new();

    public SeedUser? UserForToken(string? authorization)
    {
        var token = authorization?.StartsWith("Bearer ") == true ? authorization["Bearer ".Length..] : null;
        lock (Sync)
            return token != null && _state.Tokens.TryGetValue(token, out var userId)
                ? Seed.Users.FirstOrDefault(u => u.Id == userId)
                : null;
    }

    public string IssueToken(SeedUser user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (Sync)
        {
            _state.Tokens[token] = user.Id;
            Save();
        }
        return token;
    }

    public ProjectState Project(string projectId)
    {
        if (!_state.Projects.TryGetValue(projectId, out var project))
            _state.Projects[projectId] = project = new ProjectState();
        return project;
    }

    public Dictionary<string, (string ConnectionId, JsonObject Info)> ProjectLocks(string projectId)
    {
        if (!Locks.TryGetValue(projectId, out var locks))
            Locks[projectId] = locks = new();
        return locks;
    }

    /// <summary>Writes the whole state; called under Sync after each change.</summary>
    public void Save()
    {
        var temp = _statePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_state, Json));
        File.Move(temp, _statePath, true);
    }
}
