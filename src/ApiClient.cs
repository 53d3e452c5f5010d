/*
 * Wraps the notes server's JSON API: each public method gets a client from NewClient, sends one
 * request and maps the JSON reply. Outgoing notes are serialized by BodyJson, and incoming ones
 * are rebuilt by Parse, which uses Str and Bool so that missing or mistyped fields fall back to
 * defaults. MeAsync and CheckUpdateAsync catch every exception and return null, and UpdateAsync
 * returns null on a non-success status. ListAsync, CreateAsync and DeleteAsync let failures
 * surface as exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTix;

/// <summary>
/// HTTP client for the notes API. Every call uses a client from App.Http().
///
/// Endpoints:
///   GET    api/notes                 list ?archived
///   POST   api/notes                 create (title, body, color, pinned, archived, labels, checklist)
///   PUT    api/notes/{id}            update (same fields)
///   DELETE api/notes/{id}            delete
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Each request method calls this anew and disposes the result with a using declaration, so no
    /// client instance is kept between calls.
    /// </summary>
    private HttpClient NewClient() => App.Http();

    public sealed record MeInfo(string? name, string? email, string? plan);

    public async Task<MeInfo?> MeAsync()
    {
        try
        {
            using var http = NewClient();
            var json = await http.GetStringAsync("api/me");
            var root = JsonDocument.Parse(json).RootElement;
            // When "user" is absent, user stays default(JsonElement), whose ValueKind is
            // Undefined, so the checks below give null name and email instead of throwing.
            var user = root.TryGetProperty("user", out var u) ? u : default;
            string? name = user.ValueKind == JsonValueKind.Object && user.TryGetProperty("name", out var n)
                ? n.GetString() : null;
            string? email = user.ValueKind == JsonValueKind.Object && user.TryGetProperty("email", out var em)
                ? em.GetString() : null;
            // The plan comes from the root object, beside "user", not from inside it.
            string? plan = root.TryGetProperty("plan_label", out var p) ? p.GetString() : null;
            return new MeInfo(name, email, plan);
        }
        catch { return null; }
    }

    public sealed record ChecklistItem(string text, bool done);

    /// <summary>
    /// This is a mutable object that the editor window changes in place before calling UpdateAsync.
    /// The id and modified fields come only from server replies: BodyJson never sends them, and the
    /// id travels in the URL.
    /// </summary>
    public sealed class Note
    {
        public string id = "";
        public string title = "";
        public string body = "";
        public string color = "";
        public bool pinned;
        public bool archived;
        public List<string> labels = [];
        /// <summary>
        /// Null means a plain text note; Parse never leaves an empty list here.
        /// </summary>
        public List<ChecklistItem>? checklist;
        public string modified = "";
    }

    public async Task<List<Note>> ListAsync(bool archived)
    {
        using var http = NewClient();
        var json = await http.GetStringAsync("api/notes?archived=" + (archived ? "true" : "false"));
        // GetProperty throws if the reply has no "notes" member, and EnumerateArray throws if that
        // member is not an array.
        var arr = JsonDocument.Parse(json).RootElement.GetProperty("notes");
        var list = new List<Note>();
        foreach (var e in arr.EnumerateArray()) list.Add(Parse(e));
        return list;
    }

    public async Task<Note> CreateAsync(Note n)
    {
        using var http = NewClient();
        var resp = await http.PostAsync("api/notes",
            new StringContent(BodyJson(n, includePinned: true).ToJsonString(), Encoding.UTF8, "application/json"));
        // A non-success status throws HttpRequestException here, unlike UpdateAsync, which returns
        // null.
        resp.EnsureSuccessStatusCode();
        // The note is rebuilt from the server's reply, so the id and modified values assigned by
        // the server come from here.
        return Parse(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement);
    }

    /// <summary>PUT the note; returns null when the server rejects the update.</summary>
    public async Task<Note?> UpdateAsync(Note n)
    {
        using var http = NewClient();
        var resp = await http.PutAsync("api/notes/" + n.id,
            new StringContent(BodyJson(n, includePinned: true).ToJsonString(), Encoding.UTF8, "application/json"));
        // Only the status code leads to null; a network failure or an unparseable reply body still
        // throws to the caller.
        if (!resp.IsSuccessStatusCode) return null;
        return Parse(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement);
    }

    /// <summary>
    /// Build the note fields as JSON with labels and checklist as real
    /// arrays.
    /// </summary>
    private static JsonObject BodyJson(Note n, bool includePinned)
    {
        var labels = new JsonArray();
        foreach (var l in n.labels) labels.Add(l);
        var o = new JsonObject
        {
            ["title"] = n.title,
            ["body"] = n.body,
            ["color"] = n.color,
            ["archived"] = n.archived,
            ["labels"] = labels,
        };
        // Pinned is written only when includePinned is set; the other fields are always present.
        if (includePinned) o["pinned"] = n.pinned;
        // A null checklist is sent as an empty array rather than left out, so a text note sends
        // "checklist": [].
        var cl = new JsonArray();
        if (n.checklist != null) foreach (var i in n.checklist) cl.Add(new JsonObject
        {
            ["text"] = i.text, ["done"] = i.done,
        });
        o["checklist"] = cl;
        return o;
    }

    public async Task DeleteAsync(string id)
    {
        using var http = NewClient();
        (await http.DeleteAsync("api/notes/" + id)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Missing or wrongly typed fields fall back to defaults: strings become "" and booleans become
    /// false.
    /// </summary>
    private static Note Parse(JsonElement e)
    {
        var n = new Note
        {
            id = Str(e, "id"),
            title = Str(e, "title"),
            body = Str(e, "body"),
            color = Str(e, "color"),
            pinned = Bool(e, "pinned"),
            archived = Bool(e, "archived"),
            modified = Str(e, "modified"),
        };
        // Label entries that are not strings are skipped, so ["a", 3, null] yields ["a"].
        if (e.TryGetProperty("labels", out var lab) && lab.ValueKind == JsonValueKind.Array)
            foreach (var l in lab.EnumerateArray())
                if (l.ValueKind == JsonValueKind.String) n.labels.Add(l.GetString()!);
        if (e.TryGetProperty("checklist", out var cl) && cl.ValueKind == JsonValueKind.Array)
        {
            n.checklist = [];
            foreach (var it in cl.EnumerateArray())
                n.checklist.Add(new ChecklistItem(Str(it, "text"), Bool(it, "done")));
            // An empty array collapses to null, so [] and a missing checklist both mean a text
            // note.
            if (n.checklist.Count == 0) n.checklist = null;
        }
        return n;
    }

    private static string Str(JsonElement e, string k, string d = "")
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : d;
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// GET api/updates?client=wpf&amp;app=notes — the published release notes.
    /// Null means "not available".
    /// </summary>
    public sealed record UpdateManifest(string version, string notes);

    /// <summary>
    /// Every failure ends in null: a network error, an error status, a bad body, or a version that
    /// is missing or not a string. A missing "notes" member gives "".
    /// </summary>
    public async Task<UpdateManifest?> CheckUpdateAsync()
    {
        try
        {
            using var http = NewClient();
            var json = await http.GetStringAsync("api/updates?client=wpf&app=notes");
            var root = JsonDocument.Parse(json).RootElement;
            return new UpdateManifest(
                root.GetProperty("version").GetString()!,
                Str(root, "notes"));
        }
        catch { return null; }
    }
}
