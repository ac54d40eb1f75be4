using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DeviceFinder2.Models;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>
/// One changed setting in a config diff. <see cref="UseNew"/> drives the
/// choice between "Keep mine" and "Use new value"; <see cref="KeepMine"/>
/// is its inverse.
/// </summary>
public sealed partial class ConfigDiffRow : ObservableObject
{
    public string FilePath { get; init; } = "";
    public string FileName  { get; init; } = "";
    public string Path      { get; init; } = "";
    public string OldText   { get; init; } = "";
    public string NewText   { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<JsonPathSeg> Locator { get; init; } = System.Array.Empty<JsonPathSeg>();

    /// <summary>
    /// JSON node that should be written when <see cref="UseNew"/> is true.
    /// </summary>
    public JsonNode NewValue { get; init; } = null!;

    /// <summary>
    /// Stable identity for a row: which file, which path.
    /// </summary>
    public string GroupId => FilePath + "|" + Path;

    /// <summary>
    /// The toolkit generates the UseNew property from this field; NotifyPropertyChangedFor also
    /// raises a change for KeepMine, so both bound controls refresh when either is set. Defaults to
    /// taking the new value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeepMine))]
    private bool _useNew = true;

    /// <summary>
    /// Inverse of <see cref="UseNew"/>.
    /// </summary>
    public bool KeepMine
    {
        get => !UseNew;
        // Setting KeepMine false sets UseNew true, so the two always stay opposite.
        set => UseNew = !value;
    }
}

/// <summary>
/// One file's worth of diff rows.
/// </summary>
public sealed class ConfigDiffGroup
{
    public string FileName { get; init; } = "";
    public List<ConfigDiffRow> Rows { get; init; } = new();
}
