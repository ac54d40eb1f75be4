using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Services;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// One source toggle in the log panel's filter box — a known scan source with a tick,
/// reusing the CONTEXT.md §18 search/filter vocabulary. Disabled tags hide existing
/// rows as well as future ones.
/// </summary>
public partial class LogTag : ObservableObject
{
    /// <summary>
    /// Called on every IsEnabled change, so the body is rebuilt and state saved per toggle.
    /// </summary>
    private readonly Action _onToggled;

    public string Name { get; }

    [ObservableProperty] private bool _isEnabled = true;

    public LogTag(string name, bool enabled, Action onToggled)
    {
        Name = name;
        // Writes the field directly so the constructor does not fire the toggle callback before
        // the panel is built.
        _isEnabled = enabled;
        _onToggled = onToggled;
    }

    partial void OnIsEnabledChanged(bool value) => _onToggled();
}

/// <summary>
/// The app's bottom log panel (CONTEXT.md §29): collapsed it shows the last
/// log line and a warning/error marker; expanded via the ▲ toggle it shows the
/// full filterable body (tag toggles, live search, clear / open-file /
/// auto-scroll). Search uses the shared matcher (<see cref="FilterMatcher"/>).
/// </summary>
public partial class LogPanelViewModel : ObservableObject, IDisposable
{
    private static readonly string[] KnownTags = ["Device", "Advanced", "Jalvinex", "Diag"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandGlyph))]
    private bool _isExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblems))]
    private int _problemCount;

    /// <summary>Scroll the log body pane to its end.</summary>
    public event Action? ScrollToEndRequested;

    /// <summary>Panel state changed (expanded, height or hidden tags).</summary>
    public event Action? StateChanged;

    /// <summary>The user-visible entries (filtered) — the body list.</summary>
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public ObservableCollection<LogTag> Tags { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _autoScroll = true;
    [ObservableProperty] private string _lastLine = "";

    /// <summary>The expanded body's height — restored from and written back to settings.</summary>
    [ObservableProperty] private double _panelHeight = 180;

    // Suppresses the state-changed hook while Apply() writes settings back in.
    private bool _suppressState;

    public bool HasProblems => ProblemCount > 0;
    public string ExpandGlyph => IsExpanded ? "▼" : "▲";

    public LogPanelViewModel()
    {
        foreach (var name in KnownTags) Tags.Add(new LogTag(name, enabled: true, OnTagToggled));
        LogHub.Appended += OnAppended;
        LogHub.Cleared += OnCleared;
    }

    /// <summary>Restore panel state (expanded, height, hidden tags) from settings.</summary>
    public void Apply(AppSettings s)
    {
        // Setting IsExpanded, PanelHeight and tag states below would each raise StateChanged;
        // suppression keeps a restore from being reported as a user change.
        _suppressState = true;
        IsExpanded = s.LogPanelExpanded;
        // A zero or negative stored height falls back to the 180 default.
        PanelHeight = s.LogPanelHeight > 0 ? s.LogPanelHeight : 180;
        // Hidden tag names match case-insensitively; null stored list means every tag is shown.
        var hidden = new HashSet<string>(s.LogHiddenTags ?? new(), StringComparer.OrdinalIgnoreCase);
        foreach (var tag in Tags) tag.IsEnabled = !hidden.Contains(tag.Name);
        _suppressState = false;
        // Rebuild runs once after all tags are set, after the per-tag rebuilds fired during the
        // loop.
        Rebuild();
    }

    /// <summary>Copy the panel state back into settings.</summary>
    public void WriteTo(AppSettings s)
    {
        s.LogPanelExpanded = IsExpanded;
        s.LogPanelHeight = PanelHeight;
        s.LogHiddenTags = Tags.Where(t => !t.IsEnabled).Select(t => t.Name).ToList();
    }

    private void OnTagToggled()
    {
        Rebuild();
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        if (!_suppressState) StateChanged?.Invoke();
    }

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private void ClearLog()
    {
        LogHub.Clear();
        // Reset here as well as in OnCleared so the marker clears immediately rather than after
        // the posted callback.
        ProblemCount = 0;
        LastLine = "";
    }

    [RelayCommand]
    private void OpenLogFile() => ExternalLauncher.OpenUrl(LogFile.CurrentPath);

    /// <summary>The visible body text — the Copy button's clipboard payload.</summary>
    public string VisibleText() => string.Join(Environment.NewLine, Entries.Select(LogHub.Format));

    // ── core events ──────────────────────────────────────────────────────────

    private void OnAppended(LogEntry e) => Dispatcher.UIThread.Post(() =>
    {
        // Problems and the last line are counted before filtering, so the collapsed marker
        // reflects hidden sources too.
        if (e.Level is LogLevel.Warning or LogLevel.Error) ProblemCount++;
        var where = string.IsNullOrEmpty(e.Device) ? "" : $"{e.Device}  ";
        // For example a multi-line text "Timeout\nretry 2" shows as "Timeout …".
        LastLine = $"{e.Time:HH:mm:ss}  {e.Source}  {where}{FirstLine(e.Text)}";

        // Filtered-out entries stay in LogHub and reappear on the next Rebuild.
        if (!Matches(e)) return;
        Entries.Add(e);
        if (AutoScroll && IsExpanded) ScrollToEndRequested?.Invoke();
    });

    private void OnCleared() => Dispatcher.UIThread.Post(() =>
    {
        Entries.Clear();
        ProblemCount = 0;
        LastLine = "";
    });

    partial void OnSearchTextChanged(string value) => Rebuild();
    partial void OnIsExpandedChanged(bool value)
    {
        // Expanding always jumps to the end, regardless of AutoScroll.
        if (value) ScrollToEndRequested?.Invoke();
        RaiseStateChanged();
    }
    partial void OnPanelHeightChanged(double value) => RaiseStateChanged();

    private void Rebuild()
    {
        Entries.Clear();
        foreach (var e in LogHub.Snapshot()) if (Matches(e)) Entries.Add(e);
        if (AutoScroll && IsExpanded) ScrollToEndRequested?.Invoke();
    }

    private bool Matches(LogEntry e)
    {
        // A source not in KnownTags has no toggle and is never hidden by tags, only by the search.
        var tag = Tags.FirstOrDefault(t => string.Equals(t.Name, e.Source, StringComparison.OrdinalIgnoreCase));
        if (tag != null && !tag.IsEnabled) return false;
        // Search runs over source, device and text joined by spaces, so a query can match any of
        // them.
        return FilterMatcher.Matches(SearchText, $"{e.Source} {e.Device} {e.Text}");
    }

    private static string FirstLine(string text)
    {
        var nl = text.IndexOfAny(['\r', '\n']);
        return nl < 0 ? text : text[..nl] + " …";
    }

    public void Dispose()
    {
        // LogHub events are static; without unsubscribing, the hub keeps this panel alive.
        LogHub.Appended -= OnAppended;
        LogHub.Cleared -= OnCleared;
    }
}
