/*
 * Runs the app as the start command does: the lab server stand-in on a free port of 127.0.0.1
 * with its own seed data (one for all tests, LAB_PLATFORM_URL pointing at it), and the app on the
 * platform stand-in with a fresh device data folder for each test. The app's statics are shared,
 * so the tests run one at a time.
 */
using BriraRo.Host;
using BriraRo.Mobile;
using LabServer;
using Microsoft.AspNetCore.Builder;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BriraRo.Mobile.Tests;

public sealed class TestApp : IDisposable
{
    public static readonly string LabUrl = StartLab("http://127.0.0.1:0").Url;

    static TestApp() => Environment.SetEnvironmentVariable("LAB_PLATFORM_URL", LabUrl);

    private readonly string data = Directory.CreateTempSubdirectory("briraro-test-").FullName;

    public AppHost Host { get; private set; } = new();

    public string CacheFolder => Path.Combine(data, "cache");

    public static (WebApplication Server, string Url) StartLab(string url)
    {
        var server = LabServerApp.Create(["--urls", url]);
        server.StartAsync().GetAwaiter().GetResult();
        return (server, server.Urls.First() + "/");
    }

    public string Start() => Host.Start(data);

    /// <summary>A new start of the app on the same device data, as after closing it.</summary>
    public string Restart()
    {
        Host = new AppHost();
        return Start();
    }

    public string Do(params string[] commands) => string.Concat(commands.Select(Host.Run));

    public string Connect(string address) => Do("type 1 " + address, "tap Save");

    public string SignIn(string tab, string id, string secret) => Do("tap " + tab, "type 1 " + id, "type 2 " + secret, "tap Sign in");

    public static TestApp SignedIn(string tab, string id, string secret, string? server = null)
    {
        var app = new TestApp();
        app.Start();
        app.Connect(server ?? LabUrl);
        app.SignIn(tab, id, secret);
        return app;
    }

    /// <summary>The numbered list rows of a screen.</summary>
    public static List<string> Rows(string screen) =>
        Screen(screen).Split('\n').Where(l => l.Length > 2 && char.IsDigit(l[0]) && l.Contains(". ")).ToList();

    /// <summary>The last screen printed, without the alerts and earlier screens.</summary>
    public static string Screen(string output) => output[output.LastIndexOf("=== ", StringComparison.Ordinal)..];

    public void Dispose()
    {
        // App.Api is shared by every start in the process: the next test begins signed out.
        try { Task.Run(App.Api.SignOutAsync).Wait(); } catch (AggregateException) { }
        Directory.Delete(data, true);
    }
}
