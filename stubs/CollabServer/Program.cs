// Stand-in for the collaboration server: REST for sign-in, projects and saved files, and the
// SignalR hub at /collab for live editing. Listens where --urls says, on loopback only.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using CollabServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5000";
builder.WebHost.UseUrls(urls);
foreach (var url in urls.Split(';'))
{
    var host = new Uri(url.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0")).Host;
    if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
    {
        Console.Error.WriteLine($"CollabServer listens on loopback only, not {url}.");
        return 1;
    }
}

var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), Store.Json)!;
var store = new Store(Path.GetFullPath(builder.Configuration["data"] ?? "data"), seed);
builder.Services.AddSingleton(store);
builder.Services.AddSignalR();
var app = builder.Build();

object UserJson(string token, SeedUser user) => new { token, user = new { id = user.Id, email = user.Email, name = user.Name, role = user.Role } };
SeedUser? Caller(HttpContext context) => store.UserForToken(context.Request.Headers.Authorization);

app.MapPost("/api/users/login", (JsonObject body) =>
{
    var user = seed.Users.FirstOrDefault(u =>
        string.Equals(u.Email, (string?)body["email"], StringComparison.OrdinalIgnoreCase) && u.Password == (string?)body["password"]);
    return user == null
        ? Results.Json(new { error = "Unknown email or wrong password." }, statusCode: 401)
        : Results.Json(UserJson(store.IssueToken(user), user));
});

app.MapGet("/api/auth/me", (HttpContext context) =>
{
    var user = Caller(context);
    return user == null ? Results.Json(new { error = "Not signed in." }, statusCode: 401)
        : Results.Json(UserJson(context.Request.Headers.Authorization.ToString()["Bearer ".Length..], user));
});

app.MapGet("/api/projects", (HttpContext context) => Caller(context) == null
    ? Results.Json(new { error = "Not signed in." }, statusCode: 401)
    : Results.Json(seed.Projects.Select(p => new { id = p.Id, name = p.Name })));

app.MapPost("/api/projects/{id}/save", async (string id, HttpContext context) =>
{
    if (Caller(context) == null) return Results.Json(new { error = "Not signed in." }, statusCode: 401);
    if (seed.Projects.All(p => p.Id != id)) return Results.NotFound();
    var form = await context.Request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return Results.BadRequest(new { error = "No file." });
    var dir = Path.Combine(store.DataDir, "files");
    Directory.CreateDirectory(dir);
    await using (var target = File.Create(Path.Combine(dir, id + ".3dm")))
        await file.CopyToAsync(target);
    return Results.Ok(new { saved = file.Length });
});

// The hub takes its user from the bearer header, on the negotiate request and the connection alike.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/collab"))
    {
        var user = Caller(context);
        if (user == null)
        {
            context.Response.StatusCode = 401;
            return;
        }
        context.Items["user"] = user;
    }
    await next();
});
app.MapHub<CollabHub>("/collab");

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"CollabServer listening on {urls}, data in {store.DataDir}"));
app.Run();
return 0;
