using System.Reflection;

namespace DeviceFinder2.Services;

/// <summary>The program's version (the project's Version) and the window title built from it.</summary>
public static class BuildInfo
{
    public static string Version { get; } =
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.0.0";

    public static string WindowTitle => "DeviceFinder2 " + Version;
}
