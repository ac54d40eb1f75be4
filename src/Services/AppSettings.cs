using System.Text.Json;
using System.Text.Json.Serialization;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Services;

/// <summary>
/// config.json: window and grid layout, log panel, SSH settings, table fonts and colours,
/// metrics switch, Batch SSH presets and the addresses the program talks to.
/// A missing file gives the shipped template (Resources/config.default.json).
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ConfigMeta? Meta { get; set; }

    public Dictionary<string, double> ColumnWidths { get; set; } = new();
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public bool WindowMaximized { get; set; }

    public bool LogPanelExpanded { get; set; }
    public double LogPanelHeight { get; set; } = 180;
    public List<string>? LogHiddenTags { get; set; }

    /// <summary>The release whose changelog was last shown.</summary>
    public string? LastSeenVersion { get; set; }

    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string KeyFilePath { get; set; } = "";
    public bool UseKey { get; set; }
    public SshClientConfig SshClient { get; set; } = SshClientConfig.DefaultSsh();
    public SshClientConfig SftpClient { get; set; } = SshClientConfig.DefaultSftp();
    public SshClientConfig VncClient { get; set; } = new() { Executable = "vncviewer", PasswordArgs = "{host}", KeyArgs = "{host}" };

    public string TableFontFamily { get; set; } = "";
    public double TableFontSize { get; set; } = 12;
    public bool TableFontBold { get; set; }
    public bool TableFontItalic { get; set; }
    public string TableMacFontFamily { get; set; } = "";
    public double TableMacFontSize { get; set; } = 11;
    public bool TableMacFontBold { get; set; }
    public bool TableMacFontItalic { get; set; }

    public string AnomalyRowColorLight { get; set; } = "#FFFF80";
    public string AnomalyRowSelectedColorLight { get; set; } = "#E6E600";
    public string AnomalyRowColorDark { get; set; } = "#7A6300";
    public string AnomalyRowSelectedColorDark { get; set; } = "#9C8000";

    public bool MetricsEnabled { get; set; } = true;

    public List<BatchCommandDto> BatchPresets { get; set; } = new();

    /// <summary>Where the discovery messages go (UDP port 12346): the broadcast address by default.</summary>
    public List<string> DiscoveryTargets { get; set; } = new() { "255.255.255.255" };

    /// <summary>The host of the Jalvinex FTP repository.</summary>
    public string FtpHost { get; set; } = "downloads.example";

    /// <summary>Where UpdateChecker asks for the newest version; empty means no check.</summary>
    public string UpdateUrl { get; set; } = "";

    /// <summary>Keys this version does not know, kept as they are.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Other { get; set; }

    public static AppSettings Load()
    {
        var path = File.Exists(AppPaths.ConfigFile)
            ? AppPaths.ConfigFile
            : Path.Combine(AppContext.BaseDirectory, "Resources", AppPaths.DefaultConfigResourceFile);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            DiagLog.Write($"AppSettings: lettura di {path} fallita: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            AppPaths.EnsureConfigDir();
            File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex)
        {
            DiagLog.Write($"AppSettings: scrittura di {AppPaths.ConfigFile} fallita: {ex.Message}");
        }
    }
}

/// <summary>The schema stamp ConfigUpdater writes into each settings file.</summary>
public sealed class ConfigMeta
{
    public int Revision { get; set; }
    public string UpdatedOn { get; set; } = "";
}
