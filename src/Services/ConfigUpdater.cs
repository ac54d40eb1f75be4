namespace DeviceFinder2.Services;

/// <summary>One config file's migration result. config.json and families.json migrate independently.</summary>
public sealed class ConfigFileDiff
{
    public string DisplayName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string BackupPath { get; init; } = "";
    public bool IsFamilies { get; init; }
    public List<JsonDiffEntry> Changed { get; init; } = new();
    public List<JsonDiffEntry> Added { get; init; } = new();
}

/// <summary>Pending schema migrations across config.json / families.json (shown in the update dialog).</summary>
public sealed class ConfigUpdateResult
{
    public List<ConfigFileDiff> Files { get; } = new();
    public bool HasAny => Files.Count > 0;
    public bool FamiliesChanged => Files.Any(f => f.IsFamilies);
}

/// <summary>
/// Startup schema migration: if a user config's Meta.Revision differs from the current schema,
/// recursively merge the shipped template into the user's file (preserving every value),
/// back it up first, rewrite, and return the diff so the UI can offer "Keep" vs "Use new".
/// Files without a tracked Revision only get the current Meta stamped in, without merging.
/// </summary>
public static class ConfigUpdater
{
    public static ConfigUpdateResult? CheckAndUpdate()
    {
        var result = new ConfigUpdateResult();
        TryUpdate(AppPaths.ConfigFile, AppPaths.DefaultConfigResourceFile, "config.json",
            false, ConfigSchema.Config, result);
        TryUpdate(AppPaths.FamiliesFile, "families.default.json", "families.json",
            true, ConfigSchema.Families, result);
        // Null means nothing was merged, so there are no diffs to show.
        return result.HasAny ? result : null;
    }

    private static void TryUpdate(string path, string templateResource, string display,
        bool isFamilies, ConfigRev target, ConfigUpdateResult result)
    {
        // Every failure is logged and swallowed, so a broken config.json does not stop
        // families.json from migrating.
        try
        {
            if (!File.Exists(path)) return;
            var user = JsonMergeTool.Parse(File.ReadAllText(path));
            if (user is null) return;                 // not an object

            // Only an integer JSON value counts as a revision. A missing Meta, or a Revision
            // stored as a string or object, gives null and goes down the stamp-only path.
            int? rev = user["Meta"]?["Revision"] is System.Text.Json.Nodes.JsonValue revValue
                       && revValue.TryGetValue<int>(out var revNumber)
                ? revNumber
                : null;
            // Any other revision, higher or lower than the target, takes the merge path.
            if (rev == target.Revision) return;       // up to date
            if (rev is null)
            {   // untracked config: adopt into versioning without merging anything
                StampMeta(user, target);
                File.WriteAllText(path, JsonMergeTool.Serialize(user));
                return;
            }

            var tmpl = Path.Combine(AppContext.BaseDirectory, "Resources", templateResource);
            // Returning here leaves the file unstamped, so the next startup tries again.
            if (!File.Exists(tmpl)) { DiagLog.Write($"ConfigUpdater: template mancante {tmpl}"); return; }

            var template = JsonMergeTool.Parse(File.ReadAllText(tmpl));
            if (template is null) return;

            AppPaths.EnsureBackupsDir();
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backup = Path.Combine(AppPaths.BackupsDir, $"{Path.GetFileName(path)}.rev{rev}-{stamp}.bak");
            // The backup is taken before anything is rewritten, so the backup always holds the
            // pre-merge file. With overwrite off, a second run in the same second with the same
            // rev throws. The catch below then leaves the file unmigrated.
            File.Copy(path, backup, overwrite: false);

            var outcome = JsonMergeTool.Merge(user, template);
            // Stamping after the merge makes the current revision win over whatever Meta the user
            // or template carried.
            StampMeta(outcome.Merged, target);
            File.WriteAllText(path, JsonMergeTool.Serialize(outcome.Merged));

            DiagLog.Write($"ConfigUpdater: {display} rev {rev} → {target.Revision} (backup {backup}); "
                          + $"{outcome.Changed.Count} changed, {outcome.Added.Count} added");
            foreach (var c in outcome.Changed)
                DiagLog.Write($"  changed {c.Path}: {c.OldText} -> {c.NewText}");
            foreach (var a in outcome.Added)
                DiagLog.Write($"  added   {a.Path} = {a.NewText}");

            result.Files.Add(new ConfigFileDiff
            {
                DisplayName = display, FilePath = path, BackupPath = backup,
                IsFamilies = isFamilies, Changed = outcome.Changed, Added = outcome.Added
            });
        }
        catch (Exception ex)
        {
            DiagLog.Write($"ConfigUpdater {display} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// "Use new": rewrite the file with the user's selected template VALUES applied at the entries'
    /// locators (hand additions elsewhere are preserved). Not backed up (the original automatic
    /// backup from the merge already exists; this is an explicit discard choice).
    /// </summary>
    public static bool ApplyUseNew(string filePath, IEnumerable<JsonDiffEntry> entries)
    {
        try
        {
            var list = entries.ToList();
            // An empty selection leaves the file untouched.
            if (list.Count == 0) return false;
            var user = JsonMergeTool.Parse(File.ReadAllText(filePath));
            if (user is null) return false;
            foreach (var e in list)
                JsonMergeTool.SetAtLocator(user, e.Locator, e.NewValue);
            StampMeta(user, RevFor(filePath));
            File.WriteAllText(filePath, JsonMergeTool.Serialize(user));
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Write($"ConfigUpdater.ApplyUseNew failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Any path other than the families file, compared case-insensitively, gets the Config
    /// revision.
    /// </summary>
    private static ConfigRev RevFor(string filePath) =>
        string.Equals(filePath, AppPaths.FamiliesFile, StringComparison.OrdinalIgnoreCase)
            ? ConfigSchema.Families : ConfigSchema.Config;

    private static void StampMeta(System.Text.Json.Nodes.JsonObject obj, ConfigRev rev)
    {
        // This replaces the whole Meta object, so any other keys under Meta are dropped.
        obj["Meta"] = new System.Text.Json.Nodes.JsonObject
        {
            ["Revision"] = rev.Revision,
            ["UpdatedOn"] = rev.UpdatedOn
        };
    }
}
