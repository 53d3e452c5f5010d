using System.Net.Http;

namespace BriveTix;

/// <summary>The part of App that uses no WPF type, so that the tests can compile it.</summary>
public partial class App
{
    /// <summary>
    /// A new client for each call, aimed at the setting BRIVETIX_API (default
    /// http://localhost:5080/). The caller disposes it.
    /// </summary>
    public static HttpClient Http() => new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVETIX_API") ?? "http://localhost:5080/"),
    };
}
