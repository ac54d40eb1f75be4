using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceFinder2.Services;

/// <summary>One step of a locator: a property name, or an array index when Name is null.</summary>
public sealed record JsonPathSeg(string? Name, int Index = -1)
{
    public override string ToString() => Name ?? $"[{Index}]";
}

/// <summary>One setting where the user's file and the template differ, or one key the template added.</summary>
public sealed class JsonDiffEntry
{
    public string Path { get; init; } = "";
    public string OldText { get; init; } = "";
    public string NewText { get; init; } = "";
    /// <summary>The template's value, written at <see cref="Locator"/> by "Use new".</summary>
    public JsonNode? NewValue { get; init; }
    public IReadOnlyList<JsonPathSeg> Locator { get; init; } = Array.Empty<JsonPathSeg>();
}

public sealed record JsonMergeOutcome(JsonObject Merged, List<JsonDiffEntry> Changed, List<JsonDiffEntry> Added);

/// <summary>
/// Recursive merge of a shipped template into a user's settings file: every user value is kept,
/// keys (and array items) only the template has are added, and values that differ are listed with
/// a locator so the user can take the template's value afterwards. "Meta" is left to the caller.
/// </summary>
public static class JsonMergeTool
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The text's root object; null when the root is not an object.</summary>
    public static JsonObject? Parse(string text) => JsonNode.Parse(text) as JsonObject;

    public static string Serialize(JsonObject obj) => obj.ToJsonString(Indented);

    public static JsonMergeOutcome Merge(JsonObject user, JsonObject template)
    {
        var merged = (JsonObject)user.DeepClone();
        var changed = new List<JsonDiffEntry>();
        var added = new List<JsonDiffEntry>();
        MergeObject(merged, template, new List<JsonPathSeg>(), changed, added);
        return new JsonMergeOutcome(merged, changed, added);
    }

    private static void MergeObject(JsonObject target, JsonObject template, List<JsonPathSeg> at,
        List<JsonDiffEntry> changed, List<JsonDiffEntry> added)
    {
        foreach (var (key, tValue) in template)
        {
            if (at.Count == 0 && key == "Meta") continue;
            var here = new List<JsonPathSeg>(at) { new(key) };
            if (!target.ContainsKey(key))
            {
                target[key] = tValue?.DeepClone();
                added.Add(Entry(here, null, tValue));
            }
            else
                MergeValue(target[key], tValue, here, changed, added);
        }
    }

    private static void MergeValue(JsonNode? mine, JsonNode? theirs, List<JsonPathSeg> at,
        List<JsonDiffEntry> changed, List<JsonDiffEntry> added)
    {
        if (mine is JsonObject mo && theirs is JsonObject to)
        {
            MergeObject(mo, to, at, changed, added);
            return;
        }
        if (mine is JsonArray ma && theirs is JsonArray ta)
        {
            for (int i = 0; i < ta.Count; i++)
            {
                var here = new List<JsonPathSeg>(at) { new(null, i) };
                if (i < ma.Count)
                    MergeValue(ma[i], ta[i], here, changed, added);
                else
                {
                    ma.Add(ta[i]?.DeepClone());
                    added.Add(Entry(here, null, ta[i]));
                }
            }
            return;
        }
        if (!JsonNode.DeepEquals(mine, theirs))
            changed.Add(Entry(at, mine, theirs));
    }

    private static JsonDiffEntry Entry(List<JsonPathSeg> at, JsonNode? old, JsonNode? value) => new()
    {
        Path = PathText(at),
        OldText = old?.ToJsonString() ?? "",
        NewText = value?.ToJsonString() ?? "null",
        NewValue = value?.DeepClone(),
        Locator = at.ToArray(),
    };

    private static string PathText(IEnumerable<JsonPathSeg> at) =>
        string.Concat(at.Select((s, i) => s.Name is null ? s.ToString() : (i == 0 ? s.Name : "." + s.Name)));

    /// <summary>Writes a copy of <paramref name="value"/> at the locator; false when the path is gone.</summary>
    public static bool SetAtLocator(JsonObject root, IReadOnlyList<JsonPathSeg> locator, JsonNode? value)
    {
        if (locator.Count == 0) return false;
        JsonNode? node = root;
        for (int i = 0; i < locator.Count - 1; i++)
        {
            node = locator[i].Name is { } name ? (node as JsonObject)?[name] : At(node as JsonArray, locator[i].Index);
            if (node is null) return false;
        }
        var last = locator[^1];
        if (last.Name is { } key && node is JsonObject obj)
            obj[key] = value?.DeepClone();
        else if (node is JsonArray arr && last.Index >= 0 && last.Index < arr.Count)
            arr[last.Index] = value?.DeepClone();
        else
            return false;
        return true;
    }

    private static JsonNode? At(JsonArray? arr, int index) =>
        arr is not null && index >= 0 && index < arr.Count ? arr[index] : null;
}
