using System.Text.Json;
using DeviceFinder2.Models;

namespace DeviceFinder2.Services;

/// <summary>
/// One entry of families.json: the credentials that override Setup's for this family, whether its
/// devices are read-only, whether they run a VNC server, and the action buttons of the device panel
/// (grouped <see cref="ButtonColumns"/> to a row; a FullWidth button takes a row of its own).
/// </summary>
public sealed class FamilyConfig
{
    public string Family { get; set; } = "";
    public FamilyCredentials? Credentials { get; set; }
    public bool ReadOnly { get; set; }
    public bool SupportsVnc { get; set; }
    public int ButtonColumns { get; set; } = 3;
    public string ActionsHeader { get; set; } = "Actions";
    public List<ButtonConfig> Actions { get; set; } = new();
    public string StatusHeader { get; set; } = "Status";
    public List<ButtonConfig> Status { get; set; } = new();

    /// <summary>families.json, or the shipped default when the user has none.</summary>
    public static List<FamilyConfig> LoadAll()
    {
        var path = File.Exists(AppPaths.FamiliesFile)
            ? AppPaths.FamiliesFile
            : Path.Combine(AppContext.BaseDirectory, "Resources", "families.default.json");
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.GetProperty("Families").Deserialize<List<FamilyConfig>>() ?? new();
        }
        catch (Exception ex)
        {
            DiagLog.Write($"FamilyConfig: lettura di {path} fallita: {ex.Message}");
            return new();
        }
    }
}
