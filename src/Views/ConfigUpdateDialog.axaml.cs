/*
 * Shows the configuration entries that changed in an update, grouped by file, and lets the user
 * choose for each one whether to adopt the new value or keep their own. The constructor builds one
 * row per changed entry and subscribes to each row so the summary counts stay current. Added keys
 * are only listed. On apply, rows marked to use the new value are grouped by file path and passed
 * to ConfigUpdater.ApplyUseNew. The dialog closes with true after apply, or false when dismissed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

public partial class ConfigUpdateDialog : Window
{
    private readonly List<ConfigDiffRow> _rows = new();

    /// <summary>
    /// Set only when ApplyUseNew succeeds for the main config file, so the caller can tell after
    /// the dialog closes whether that file was rewritten.
    /// </summary>
    public bool ConfigJsonChanged { get; private set; }

    public ConfigUpdateDialog()
    {
        InitializeComponent();
    }

    public ConfigUpdateDialog(ConfigUpdateResult result) : this()
    {
        HeaderText.Text =
            "The configuration files were updated to a new revision. Your settings were preserved; the original files were archived.";
        ArchiveText.Text = "Backups folder: " + AppPaths.BackupsDir;

        foreach (var f in result.Files)
        {
            foreach (var e in f.Changed)
            {
                var row = new ConfigDiffRow
                {
                    FilePath = f.FilePath,
                    FileName = f.DisplayName,
                    Path = e.Path,
                    OldText = e.OldText,
                    NewText = e.NewText,
                    NewValue = e.NewValue,
                    Locator = e.Locator
                };
                // Both the per-row toggles and the bulk buttons change UseNew, so this one
                // subscription keeps the summary in step with either.
                row.PropertyChanged += OnRowChanged;
                _rows.Add(row);
            }
        }

        // Rows are grouped by display name for showing, while applying groups them by file path.
        var groups = _rows.GroupBy(r => r.FileName).Select(g =>
            new ConfigDiffGroup { FileName = g.Key, Rows = g.ToList() }).ToList();
        GroupsList.ItemsSource = groups;
        ChangedEmpty.IsVisible = _rows.Count == 0;
        BulkBar.IsVisible = _rows.Count > 0;

        // Newly added keys (with their current file values) are applied
        // automatically on confirm; this list is informational.
        var added = result.Files.SelectMany(f => f.Added
            .Select(a => $"{f.DisplayName}: {a.Path} = {a.NewText}")).ToList();
        if (added.Count > 0)
        {
            AddedList.ItemsSource = added;
            AddedSection.IsVisible = true;
        }

        FamiliesNote.IsVisible = result.FamiliesChanged;
        UpdateSummary();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConfigDiffRow.UseNew)) UpdateSummary();
    }

    private void UpdateSummary()
    {
        int taking = _rows.Count(r => r.UseNew);
        // For example, 5 rows with 2 marked UseNew gives "Keeping 3 … adopting 2 defaults", and a
        // count of exactly 1 drops the plural s.
        int keeping = _rows.Count - taking;
        SummaryText.Text =
            $"Keeping {keeping} of your settings · adopting {taking} default{(taking == 1 ? "" : "s")}";
    }

    private void OnKeepAllMine(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.UseNew = false;
    }

    private void OnUseAllDefaults(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.UseNew = true;
    }

    private void OnApply(object? sender, RoutedEventArgs e)
    {
        // Rows left on false are not sent, so their values stay as they are, and each file gets
        // one ApplyUseNew call.
        foreach (var group in _rows.Where(r => r.UseNew).GroupBy(r => r.FilePath))
        {
            var entries = group.Select(r => new JsonDiffEntry
            {
                Path = r.Path,
                NewValue = r.NewValue,
                Locator = r.Locator
            }).ToList();

            bool ok = ConfigUpdater.ApplyUseNew(group.Key, entries);
            if (ok && group.Key == AppPaths.ConfigFile) ConfigJsonChanged = true;
        }

        // The dialog returns true even if some ApplyUseNew calls returned false.
        Close(true);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close(false);
}
