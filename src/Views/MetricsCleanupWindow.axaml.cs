using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.Views.Controls;

namespace DeviceFinder2.Views;

/// <summary>
/// Lists the recorded metrics files in the metrics folder, shows their size, and deletes
/// the ones that are no longer wanted.
///
/// A recording that is running right now is listed but cannot be selected: deleting it
/// while it is still being written would just hand the recorder a dangling file.
/// </summary>
public partial class MetricsCleanupWindow : Window
{
    private readonly ObservableCollection<MetricsFileRow> _rows = new();
    private readonly List<MetricsFileRow> _all = new();
    private readonly Dictionary<string, string> _filters = new(StringComparer.OrdinalIgnoreCase);
    private string _sort = "date:desc";
    /// <summary>
    /// Kept so that a reload after deleting can match devices again without the caller passing the
    /// list once more.
    /// </summary>
    private HashSet<string> _knownMacs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Designer / XAML default.</summary>
    public MetricsCleanupWindow() : this(Array.Empty<Device>())
    {
    }

    /// <param name="knownDevices">
    /// Every device the caller already knows. A recording is matched to a device by its MAC,
    /// compared without regard to case.
    /// </param>
    public MetricsCleanupWindow(IEnumerable<Device> knownDevices)
    {
        InitializeComponent(true);
        FilesGrid.ItemsSource = _rows;
        Load(knownDevices.Select(d => d.Mac).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    private void Load(HashSet<string> knownMacs)
    {
        _knownMacs = knownMacs;
        _all.Clear();
        foreach (var info in MetricsFiles.List())
        {
            // A file without a MAC, or of a device not in the list, has nothing to match it to.
            info.DeviceOnline = info.Mac != null && knownMacs.Contains(info.Mac);
            // Only read here: it is refreshed when the window reloads the list. Only the file the
            // recorder writes to counts, not the device's other files.
            info.IsRecording = MetricsFiles.IsBeingRecorded(info);
            _all.Add(new MetricsFileRow { File = info });
        }
        ApplyView();
    }

    private void ApplyView()
    {
        // Filters combine with AND: a row is shown only if it passes every column that has a
        // pattern. Columns without a pattern pass everything.
        IEnumerable<MetricsFileRow> view = _all
            .Where(r => Matches("file", r.File.FileName))
            .Where(r => Matches("size", r.File.SizeText))
            .Where(r => Matches("date", r.File.LastWriteText))
            .Where(r => Matches("device", r.File.StatusText));

        // The sort key has the form "key:dir", e.g. "size:desc" gives key "size" and descending
        // order. Any direction other than ":desc" sorts ascending.
        bool desc = _sort.EndsWith(":desc", StringComparison.Ordinal);
        string key = _sort.Split(':')[0];
        // An unknown key, including "file", falls back to sorting by file name, so a header with
        // an unexpected SortKey still gives a stable order.
        view = key switch
        {
            "size" => desc ? view.OrderByDescending(r => r.File.SizeBytes) : view.OrderBy(r => r.File.SizeBytes),
            "date" => desc ? view.OrderByDescending(r => r.File.LastWrite) : view.OrderBy(r => r.File.LastWrite),
            "device" => desc ? view.OrderByDescending(r => r.File.StatusText, StringComparer.OrdinalIgnoreCase)
                             : view.OrderBy(r => r.File.StatusText, StringComparer.OrdinalIgnoreCase),
            _ => desc ? view.OrderByDescending(r => r.File.FileName, StringComparer.OrdinalIgnoreCase)
                      : view.OrderBy(r => r.File.FileName, StringComparer.OrdinalIgnoreCase),
        };

        // The bound collection is refilled in place, because the grid keeps its ItemsSource from
        // the constructor.
        _rows.Clear();
        foreach (var row in view)
        {
            _rows.Add(row);
        }

        UpdateSummary();
        UpdateSortMarks();
    }

    private bool Matches(string key, string value) =>
        !_filters.TryGetValue(key, out string? pattern) || FilterMatcher.Matches(pattern, value);

    private void UpdateSummary()
    {
        long shown = _rows.Sum(r => r.File.SizeBytes);
        long total = _all.Sum(r => r.File.SizeBytes);
        // An empty folder gets its own message instead of "0 file(s)", and it names the folder so
        // the user knows where recordings would go.
        if (_all.Count == 0)
        {
            SummaryText.Text = "No recordings yet. They are stored in " + AppPaths.MetricsDir;
            return;
        }

        // When a filter hides rows, both the shown and the total sizes are given, e.g. "3 of 10
        // file(s) shown".
        SummaryText.Text = _rows.Count == _all.Count
            ? $"{_all.Count} file(s), {DeviceMetrics.FormatBytes(total)} in total — {AppPaths.MetricsDir}"
            : $"{_rows.Count} of {_all.Count} file(s) shown, {DeviceMetrics.FormatBytes(shown)} of " +
              $"{DeviceMetrics.FormatBytes(total)} — {AppPaths.MetricsDir}";
    }

    private void UpdateSortMarks()
    {
        foreach (SortFilterHeader header in new[] { FileHeader, SizeHeader, DateHeader, StatusHeader })
        {
            // Every header gets the same active sort, so each one can tell whether it is the
            // sorted column.
            header.ActiveSort = _sort;
        }
    }

    private void OnSortRequested(object? sender, string sort)
    {
        _sort = sort;
        ApplyView();
    }

    private void OnFilterChanged(object? sender, string key)
    {
        if (sender is not SortFilterHeader header)
        {
            return;
        }

        // An empty filter removes the key, so that column stops filtering at all rather than
        // matching against an empty pattern.
        if (string.IsNullOrEmpty(header.Filter))
        {
            _filters.Remove(key);
        }
        else
        {
            _filters[key] = header.Filter;
        }

        ApplyView();
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        // Only rows that are both checked and shown are taken, so a checked row hidden by a filter
        // is not deleted. CanDelete is checked again here because the checkbox state alone does
        // not exclude a running recording.
        List<MetricsFileRow> picked = _rows.Where(r => r.IsChecked && r.File.CanDelete).ToList();
        if (picked.Count == 0)
        {
            return;
        }

        long bytes = picked.Sum(r => r.File.SizeBytes);
        var confirm = new ConfirmDialog("Delete recordings",
            $"Delete {picked.Count} recording file(s), {DeviceMetrics.FormatBytes(bytes)} in total?\n\n" +
            "The measurements they contain cannot be recovered.");
        // Closing the dialog without confirming counts as false, so nothing is deleted.
        if (!await confirm.ShowDialog<bool>(this))
        {
            return;
        }

        foreach (MetricsFileRow row in picked)
        {
            MetricsFiles.Delete(row.File);
        }

        // Re-list rather than just dropping the rows: the online flags and the recording state are
        // only known at load.
        Load(_knownMacs);
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        ExternalLauncher.OpenUrl(AppPaths.MetricsDir);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
