// Stand-in for the notes web API, which cannot be had here: notes kept in memory, only the
// endpoints that ApiClient calls. The signed-in user, plan and published update come from the
// settings Me:Name, Me:Email, Me:Plan, Updates:Version and Updates:Notes.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var cfg = app.Configuration;
var notes = new ConcurrentDictionary<string, JsonObject>();

// Keeps the fields as sent, with the given id and a new modified time.
JsonObject Store(string id, JsonObject n)
{
    n["id"] = id;
    n["modified"] = DateTime.UtcNow.ToString("O");
    return notes[id] = n;
}

app.MapGet("api/notes", (bool archived) => new JsonObject
{
    ["notes"] = new JsonArray(notes.Values
        .Where(n => (n["archived"]?.GetValueKind() == JsonValueKind.True) == archived)
        .Select(n => n.DeepClone()).ToArray()),
});
app.MapPost("api/notes", (JsonObject n) => Store(Guid.NewGuid().ToString("N"), n));
app.MapPut("api/notes/{id}", (string id, JsonObject n) =>
    notes.ContainsKey(id) ? Results.Ok(Store(id, n)) : Results.NotFound());
app.MapDelete("api/notes/{id}", (string id) =>
    notes.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("api/me", () => new
{
    user = new { name = cfg["Me:Name"], email = cfg["Me:Email"] },
    plan_label = cfg["Me:Plan"],
});
app.MapGet("api/updates", () => cfg["Updates:Version"] is { Length: > 0 } version
    ? Results.Ok(new { version, notes = cfg["Updates:Notes"] })
    : Results.NotFound());

app.Run();
