using System.Diagnostics;

namespace DeviceFinder2.Services;

/// <summary>
/// Fire-and-forget launchers for external tools/links. Every launch uses
/// <c>UseShellExecute = true</c>, and any failure to start is ignored
/// rather than crashing this app.
/// </summary>
public static class ExternalLauncher
{
    /// <summary>
    /// Open <paramref name="url"/> in the user's default browser.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // The shell picks the handler for the URL's scheme, so any registered scheme, not only
        // http, is opened.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignore: malformed URL or no registered handler */ }
    }

    /// <summary>
    /// Launch <paramref name="exe"/> with the given raw
    /// <paramref name="args"/>.
    /// </summary>
    public static void OpenProcess(string exe, string args)
    {
        // Arguments pass through as one raw string; quoting of paths with spaces is the caller's
        // job.
        try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true }); }
        catch { /* ignore: exe not found */ }
    }
}
