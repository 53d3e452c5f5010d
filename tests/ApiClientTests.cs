/*
 * Tests ApiClient end to end against Program hosted by WebApplicationFactory on real Kestrel, with
 * the profile and update values supplied as host settings. xUnit builds a new instance for each
 * test, so the field initializers start a fresh server and point BRIVETIX_API at it before the
 * test runs, and Dispose stops it afterwards. Each test therefore sees only the notes it creates
 * itself, which is what the Single and Empty checks rely on.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace BriveTix.Tests;

/// <summary>
/// Each call goes ApiClient → App.Http() → HTTP → the stand-in server, started for each test on a
/// free loopback port. One class, so that no two tests change BRIVETIX_API at once.
/// </summary>
public sealed class ApiClientTests : IDisposable
{
    /// <summary>
    /// Must be initialized before _api is used, because Start is what sets BRIVETIX_API; 2.1.0 is
    /// the version CheckUpdateGivesTheVersionAndNotes expects.
    /// </summary>
    private readonly Server _server = Start("2.1.0");
    private readonly ApiClient _api = new();

    private sealed class Server(string? version) : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and the Me and Updates settings are the values
        /// MeAsync and CheckUpdateAsync are expected to return.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder b) => b.UseUrls("http://127.0.0.1:0")
            .UseSetting("Me:Name", "Ann").UseSetting("Me:Email", "ann@example.org").UseSetting("Me:Plan", "Free")
            .UseSetting("Updates:Version", version).UseSetting("Updates:Notes", "Fixes");
    }

    private static Server Start(string? version)
    {
        var f = new Server(version);
        // UseKestrel has to come before StartServer so that a real socket is bound, which the
        // separate HTTP clients in these tests need.
        f.UseKestrel();
        f.StartServer();
        // BaseAddress includes the port that was actually bound, and ApiClient reads this variable
        // on each call, as the later change in the create test shows.
        Environment.SetEnvironmentVariable("BRIVETIX_API", f.ClientOptions.BaseAddress.ToString());
        return f;
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task MeGivesTheSignedInUserAndPlan() =>
        Assert.Equal(new ApiClient.MeInfo("Ann", "ann@example.org", "Free"), await _api.MeAsync());

    [Fact]
    public async Task CheckUpdateGivesTheVersionAndNotes() =>
        Assert.Equal(new ApiClient.UpdateManifest("2.1.0", "Fixes"), await _api.CheckUpdateAsync());

    [Fact]
    public async Task CreateReturnsTheServersCopyWithAnIdOrThrowsOnAnErrorStatus()
    {
        var n = await _api.CreateAsync(new ApiClient.Note
        {
            title = "Shop", color = "#FEF9C3", pinned = true, labels = ["home"],
            checklist = [new("milk", true)],
        });
        Assert.NotEqual("", n.id);
        Assert.NotEqual("", n.modified);
        Assert.Equal(("Shop", "#FEF9C3", true, "home"), (n.title, n.color, n.pinned, Assert.Single(n.labels)));
        Assert.Equal(new ApiClient.ChecklistItem("milk", true), Assert.Single(n.checklist!));
        // Adding missing/ sends the next create to a route the server does not serve, so the error
        // status must come back as HttpRequestException.
        Environment.SetEnvironmentVariable("BRIVETIX_API", _server.ClientOptions.BaseAddress + "missing/");
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.CreateAsync(new ApiClient.Note()));
    }

    [Fact]
    public async Task ListGivesTheActiveOrTheArchivedNotes()
    {
        var active = await _api.CreateAsync(new ApiClient.Note { title = "a" });
        var archived = await _api.CreateAsync(new ApiClient.Note { title = "b", archived = true });
        // Single shows that the archived flag alone decides which of the two lists a note is in.
        Assert.Equal(active.id, Assert.Single(await _api.ListAsync(false)).id);
        Assert.Equal(archived.id, Assert.Single(await _api.ListAsync(true)).id);
    }

    [Fact]
    public async Task UpdateReturnsTheChangedNote()
    {
        var n = await _api.CreateAsync(new ApiClient.Note { title = "old" });
        n.title = "new";
        n.archived = true;
        var back = await _api.UpdateAsync(n);
        Assert.Equal((n.id, "new", true), (back!.id, back.title, back.archived));
    }

    [Fact]
    public async Task DeleteRemovesTheNoteAndThrowsWhenTheServerRefuses()
    {
        var n = await _api.CreateAsync(new ApiClient.Note { title = "gone" });
        await _api.DeleteAsync(n.id);
        Assert.Empty(await _api.ListAsync(false));
        // Deleting the same id a second time is refused, and DeleteAsync turns that refusal into
        // an exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.DeleteAsync(n.id));
    }

    [Fact]
    public async Task UpdateOfAnIdTheServerRejectsGivesNull() =>
        Assert.Null(await _api.UpdateAsync(new ApiClient.Note { id = "unknown", title = "x" }));

    [Fact]
    public async Task MeAndCheckUpdateGiveNullWithoutAVersionOrAServer()
    {
        // Disposing the inner server leaves BRIVETIX_API pointing at a port with no listener, so
        // the next two calls must return null and not throw.
        using (Start(null)) Assert.Null(await _api.CheckUpdateAsync());
        Assert.Null(await _api.MeAsync());
        Assert.Null(await _api.CheckUpdateAsync());
    }

    [Fact]
    public async Task ParseKeepsStringLabelsDropsAnEmptyChecklistAndCountsOnlyLiteralTrue()
    {
        using var http = App.Http();
        // Posted as raw JSON, bypassing ApiClient, so that wrongly typed values reach the server:
        // 1 and null in labels, an empty checklist, and pinned as the string "true".
        await http.PostAsync("api/notes", new StringContent(
            """{"title":"raw","labels":["a",1,null,"b"],"checklist":[],"pinned":"true"}""",
            Encoding.UTF8, "application/json"));
        var n = Assert.Single(await _api.ListAsync(false));
        Assert.Equal(["a", "b"], n.labels);
        Assert.Null(n.checklist);
        Assert.False(n.pinned);
    }

    [Fact]
    public async Task ANoteWithoutAChecklistGoesOutWithAnEmptyOne()
    {
        await _api.CreateAsync(new ApiClient.Note { title = "plain" });
        using var http = App.Http();
        // Reads the raw stored JSON to check what ApiClient actually sent, since ListAsync would
        // turn an empty checklist back into null.
        var sent = JsonDocument.Parse(await http.GetStringAsync("api/notes?archived=false"))
            .RootElement.GetProperty("notes")[0].GetProperty("checklist");
        Assert.Equal(0, sent.GetArrayLength());
    }
}
