using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using DeviceFinder2;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DeviceFinder2.Tests.TestEnv))]

namespace DeviceFinder2.Tests;

/// <summary>
/// The headless Avalonia application the tests run in, and a fresh settings folder per test
/// (AppPaths follows XDG_CONFIG_HOME). The stand-ins (stubs/start-stubs.sh) serve the devices,
/// the SSH servers and the FTP repository on loopback.
/// </summary>
public static class TestEnv
{
    public static readonly string[] StandInTargets = { "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5" };
    public const string StandInUser = "df2dev";
    public const string StandInPassword = "df2-stand-in";
    public static string StubState => Environment.GetEnvironmentVariable("DF2_STUB_STATE") ?? "/var/lib/df2-stubs";

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A new, empty settings folder. With <paramref name="config"/> a config.json from the shipped
    /// template is written first, pointed at the stand-ins and past first run and changelog.
    /// </summary>
    public static string FreshConfig(bool config = true, Action<JsonObject>? edit = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "df2-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        if (!config) return dir;
        var json = JsonMergeTool.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "config.default.json")))!;
        json["DiscoveryTargets"] = new JsonArray(StandInTargets.Select(t => (JsonNode)t).ToArray());
        json["FtpHost"] = "127.0.0.1";
        json["Username"] = StandInUser;
        json["Password"] = StandInPassword;
        json["LastSeenVersion"] = BuildInfo.Version;
        edit?.Invoke(json);
        AppPaths.EnsureConfigDir();
        File.WriteAllText(AppPaths.ConfigFile, JsonMergeTool.Serialize(json));
        return dir;
    }

    /// <summary>Runs the UI thread's queue until the condition holds or the time is up.</summary>
    public static bool WaitUntil(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            Thread.Sleep(50);
        }
        Dispatcher.UIThread.RunJobs();
        return condition();
    }

    /// <summary>Awaits a task while the UI thread's queue keeps running.</summary>
    public static T Await<T>(Task<T> task, double seconds = 60)
    {
        Assert.True(WaitUntil(() => task.IsCompleted, seconds), "timed out");
        return task.GetAwaiter().GetResult();
    }

    public static void Await(Task task, double seconds = 60)
    {
        Assert.True(WaitUntil(() => task.IsCompleted, seconds), "timed out");
        task.GetAwaiter().GetResult();
    }

    /// <summary>One scan of the stand-in devices, by the program's own discovery service.</summary>
    public static IReadOnlyList<Device> Scan()
    {
        using var discovery = new NetworkDiscoveryService(StandInTargets);
        return discovery.ScanAsync().GetAwaiter().GetResult();
    }

    public static Device StandIn(string name) => Scan().Single(d => d.Name == name);

    /// <summary>A file inside a stand-in device's folder.</summary>
    public static string DeviceFile(string device, string path) => Path.Combine(StubState, "devices", device, path.TrimStart('/'));
}
