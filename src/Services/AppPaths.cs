namespace DeviceFinder2.Services;

/// <summary>
/// Where the program keeps its files: one folder per user (the system's application-data folder,
/// e.g. ~/.config/DeviceFinder2) with config.json, families.json and the keys, logs, metrics,
/// backups and downloads folders.
/// </summary>
public static class AppPaths
{
    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "DeviceFinder2");

    public static string ConfigFile   => Path.Combine(ConfigDir, "config.json");
    public static string FamiliesFile => Path.Combine(ConfigDir, "families.json");
    public static string KeysDir      => Path.Combine(ConfigDir, "keys");
    public static string LogsDir      => Path.Combine(ConfigDir, "logs");
    public static string MetricsDir   => Path.Combine(ConfigDir, "metrics");
    public static string BackupsDir   => Path.Combine(ConfigDir, "backups");
    public static string DownloadsDir => Path.Combine(ConfigDir, "downloads");

    /// <summary>The shipped config template, under Resources beside the program.</summary>
    public const string DefaultConfigResourceFile = "config.default.json";

    /// <summary>The config folder and its keys folder.</summary>
    public static void EnsureConfigDir() => Directory.CreateDirectory(KeysDir);
    public static void EnsureLogsDir() => Directory.CreateDirectory(LogsDir);
    public static void EnsureMetricsDir() => Directory.CreateDirectory(MetricsDir);
    public static void EnsureBackupsDir() => Directory.CreateDirectory(BackupsDir);
}
