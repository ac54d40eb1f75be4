using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class MainWindow : Window
{
    // Must match the column order in MainWindow.axaml.
    private static readonly string[] ColumnKeys =
        { "rec", "name", "ip", "mac", "os", "rtc", "disk", "write", "emmc", "ram" };

    private const int MacColumnIndex = 3; // Index of the mac column within ColumnKeys.
    private const int DataColOffset = 1;  // The unlock column occupies Columns[0].
    private const int RecColumnIndex = 1; // Grid column index of the metrics "rec" column.

    private SshSettingsViewModel? _settingsSubscribed;
    private JalvinexViewModel? _jalvinexSubscribed;
    private readonly DispatcherTimer _fontRefreshDebounce;
    private bool _startupDialogsDone;
    private Device? _pendingResumeAsk;

    public MainWindow()
    {
        InitializeComponent();
        Title = BuildInfo.WindowTitle;
        Opened                 += OnOpened;
        Closing                += OnClosing;

        DeviceGrid.AddHandler(InputElement.DoubleTappedEvent, OnHeaderDoubleTapped,
            RoutingStrategies.Bubble, handledEventsToo: false);

        _fontRefreshDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _fontRefreshDebounce.Tick += (_, _) =>
        {
            // The timer is stopped first so the refresh runs once per burst and does not repeat
            // every 250 ms.
            _fontRefreshDebounce.Stop();
            (DataContext as MainViewModel)?.ForceTableRefresh();
        };
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Column widths.
        var widths = vm.Settings.ColumnWidths;
        // Both bounds are checked, so a grid with fewer columns than keys skips the extra keys.
        // Stored widths of zero or less are ignored and the column keeps its XAML width.
        for (var i = 0; i < ColumnKeys.Length && i + DataColOffset < DeviceGrid.Columns.Count; i++)
            if (widths.TryGetValue(ColumnKeys[i], out var w) && w > 0)
                DeviceGrid.Columns[i + DataColOffset].Width = new DataGridLength(w);

        // Window size/position.
        ApplyWindowGeometry(vm.Settings);

        // Per-column fonts and the highlighted-row colours the user set up in Settings.
        ApplyTableFonts(vm.SshSettings);
        vm.SshSettings.PropertyChanged += OnSshSettingsPropertyChanged;
        _settingsSubscribed = vm.SshSettings;
        ApplyHighlightColors(vm.SshSettings);
        ActualThemeVariantChanged += OnActualThemeVariantChanged;

        // Anomaly detection.
        vm.AnomalyDetected    += OnAnomalyDetected;
        vm.FirewallBlockDetected += OnFirewallBlockDetected;
        vm.PLDevice.ToolNotInstalled += OnToolNotInstalled;
        vm.ResumeRecordingsAsked += OnResumeRecordingsAsked;

        // The unlock column starts hidden unless already unlocked, and OnJalvinexPropertyChanged
        // keeps it in step after that.
        DeviceGrid.Columns[0].IsVisible = vm.Jalvinex.IsUnlocked;
        ApplyMetricsVisibility(vm.SshSettings);
        vm.Jalvinex.PropertyChanged += OnJalvinexPropertyChanged;
        _jalvinexSubscribed = vm.Jalvinex;

        // Check for a newer release in the background.
        UpdateChecker.RunAsync(new AvaloniaUpdatePrompter(this));

        // Startup dialogs run in sequence after the window is up: the first-run setup
        // dialog, the config schema update, then the version changelog.
        Dispatcher.UIThread.Post(() => _ = ShowStartupDialogsAsync(vm));
    }

    /// <summary>
    /// Plays the startup dialogs in order, then asks any resume question that was
    /// queued while they were up.
    /// </summary>
    private async System.Threading.Tasks.Task ShowStartupDialogsAsync(MainViewModel vm)
    {
        if (vm.NeedsFirstRunSetup)
            await ShowSshConfigDialog(vm);

        if (vm.ConfigUpdate != null)
            await ShowConfigUpdateDialog(vm);

        // The changelog is told whether first-run setup ran in this start.
        if (vm.ChangelogToShow.Count > 0)
            await new ChangelogDialog(vm.ChangelogToShow,
                isFirstRun: vm.NeedsFirstRunSetup).ShowDialog(this);

        // Remember the release even when no changelog was shown.
        vm.MarkChangelogSeen();

        // A metrics resume question queued while the dialogs above were up.
        _startupDialogsDone = true;
        // The flag is set before reading the queue, so a request posted from now on goes straight
        // to the dialog and is never stranded in the field.
        var pending = _pendingResumeAsk;
        if (pending != null)
        {
            // Cleared before awaiting, so the same device is not asked twice.
            _pendingResumeAsk = null;
            await AskResumeRecordings(vm, pending);
        }
    }

    /// <summary>
    /// A device with an earlier metrics recording is back — ask whether to continue
    /// that recording. Deferred to the end of the startup dialogs when necessary.
    /// </summary>
    private void OnResumeRecordingsAsked(Device device)
    {
        // The view model may raise this off the UI thread, so the work is marshalled to the
        // dispatcher.
        Dispatcher.UIThread.Post(async () =>
        {
            if (DataContext is not MainViewModel vm) return;
            // Until the startup dialogs finish, only the latest device is kept; an earlier queued
            // device is overwritten. The one answer then applies to the others.
            if (!_startupDialogsDone)
            {
                _pendingResumeAsk = device;
                return;
            }
            await AskResumeRecordings(vm, device);
        });
    }

    private async System.Threading.Tasks.Task AskResumeRecordings(MainViewModel vm, Device device)
    {
        // With metrics off, no question is shown and SetResumeRecordings is never called.
        if (!vm.SshSettings.MetricsEnabled) return;

        var resume = await new ConfirmDialog("Resume metrics recording",
            device.Name
            + " has an earlier metrics recording and is back on the network.\n\n"
            + "Resume recording? Its samples are appended to the file it already has, so the "
            + "interruption stays visible as a grey band in the chart. The same answer applies "
            + "to the other devices with earlier recordings, as they answer on the network."
        ).ShowDialog<bool>(this);

        vm.SetResumeRecordings(resume);
    }

    private async System.Threading.Tasks.Task ShowConfigUpdateDialog(MainViewModel vm)
    {
        var dlg = new ConfigUpdateDialog(vm.ConfigUpdate!);
        var accepted = await dlg.ShowDialog<bool>(this);
        // Settings are reloaded only when the dialog was accepted and the config file really
        // changed.
        if (accepted && dlg.ConfigJsonChanged)
            vm.ReloadSettingsFromDisk();
    }

    private async System.Threading.Tasks.Task ShowSshConfigDialog(MainViewModel vm)
    {
        var dlg = new SshConfigDialog(vm.SshSettings);
        if (await dlg.ShowDialog<bool>(this))
            vm.PersistSshConfig();
    }

    private void OnToolNotInstalled(string toolName, string url, string installerPath)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = new InstallToolDialog(toolName, url, installerPath);
            dialog.ShowDialog(this);
        });
    }

    private void OnFirewallBlockDetected()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = new FirewallDialog();
            dialog.ShowDialog(this);
        });
    }

    private void OnAnomalyDetected(Device device, IReadOnlyList<string> messages)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = new AnomalyDialog(device.Name, messages);
            dialog.ShowDialog(this);
        });
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Save per-column widths.
        for (var i = 0; i < ColumnKeys.Length && i + DataColOffset < DeviceGrid.Columns.Count; i++)
        {
            // An ActualWidth of 0, for a column that was never laid out or is hidden, does not
            // overwrite the stored width.
            var w = DeviceGrid.Columns[i + DataColOffset].ActualWidth;
            if (w > 0) vm.Settings.ColumnWidths[ColumnKeys[i]] = w;
        }

        SaveWindowGeometry(vm.Settings);
        vm.SaveSettings();

        // Detaching these handlers keeps the view model from holding on to the closed window.
        vm.AnomalyDetected    -= OnAnomalyDetected;
        vm.FirewallBlockDetected -= OnFirewallBlockDetected;
        vm.PLDevice.ToolNotInstalled -= OnToolNotInstalled;
        vm.ResumeRecordingsAsked -= OnResumeRecordingsAsked;

        if (_settingsSubscribed is not null)
        {
            _settingsSubscribed.PropertyChanged -= OnSshSettingsPropertyChanged;
            _settingsSubscribed = null;
        }

        if (_jalvinexSubscribed is not null)
        {
            _jalvinexSubscribed.PropertyChanged -= OnJalvinexPropertyChanged;
            _jalvinexSubscribed = null;
        }

        ActualThemeVariantChanged -= OnActualThemeVariantChanged;
    }

    private void OnShowLog(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.LogPanel.IsExpanded = !vm.LogPanel.IsExpanded;
    }

    private void OnMergeMetrics(object? sender, RoutedEventArgs e)
        => MetricsViews.MergeAll(this);

    private void OnSplitMetrics(object? sender, RoutedEventArgs e)
        => MetricsViews.SplitAll(this);

    private void OnOpenAllRecordings(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            MetricsViews.OpenAllRecording(this, vm.Devices);
    }

    private void OnManageRecordings(object? sender, RoutedEventArgs e)
    {
        var devices = DataContext is MainViewModel vm ? vm.Devices.ToList() : new List<Device>();
        new MetricsCleanupWindow(devices).ShowDialog(this);
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
            ApplyHighlightColors(vm.SshSettings);
    }

    /// <summary>
    /// The Rec column is shown only while metrics are enabled.
    /// </summary>
    private void ApplyMetricsVisibility(SshSettingsViewModel s)
    {
        if (DeviceGrid.Columns.Count > RecColumnIndex)
            DeviceGrid.Columns[RecColumnIndex].IsVisible = s.MetricsEnabled;
    }

    private void OnJalvinexPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(JalvinexViewModel.IsUnlocked)
            && sender is JalvinexViewModel jalvinex
            && DeviceGrid.Columns.Count > 0)
        {
            DeviceGrid.Columns[0].IsVisible = jalvinex.IsUnlocked;
            // A hidden tab stays selected in the TabControl: the panel goes back to the Device tab.
            if (!jalvinex.IsUnlocked && JalvinexTab.IsSelected) DeviceTab.IsSelected = true;
        }
    }

    private void OnSshSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SshSettingsViewModel s) return;
        switch (e.PropertyName)
        {
            case nameof(SshSettingsViewModel.TableFontFamily)
              or nameof(SshSettingsViewModel.TableFontItalic)
              or nameof(SshSettingsViewModel.TableMacFontFamily)
              or nameof(SshSettingsViewModel.TableMacFontItalic)
              or nameof(SshSettingsViewModel.TableFontSize)
              or nameof(SshSettingsViewModel.TableFontBold)
              or nameof(SshSettingsViewModel.TableMacFontSize)
              or nameof(SshSettingsViewModel.TableMacFontBold):
                ApplyTableFonts(s);
                // Debounced table refresh.
                _fontRefreshDebounce.Stop();
                // Each change restarts the 250 ms timer. A burst of edits, such as dragging the
                // size, therefore ends in one table refresh 250 ms after the last change.
                _fontRefreshDebounce.Start();
                break;
            case nameof(SshSettingsViewModel.AnomalyRowColorLight)
              or nameof(SshSettingsViewModel.AnomalyRowSelectedColorLight)
              or nameof(SshSettingsViewModel.AnomalyRowColorDark)
              or nameof(SshSettingsViewModel.AnomalyRowSelectedColorDark):
                ApplyHighlightColors(s);
                break;
            case nameof(SshSettingsViewModel.MetricsEnabled):
                ApplyMetricsVisibility(s);
                break;
        }
    }

    /// <summary>
    /// Swaps the warning-row brushes for the colours chosen in Settings.
    /// </summary>
    private void ApplyHighlightColors(SshSettingsViewModel s)
    {
        // Highlight colours are kept per theme, which is why the theme-change handler calls this
        // again.
        var dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        var normal   = dark ? s.AnomalyRowColorDark         : s.AnomalyRowColorLight;
        var selected = dark ? s.AnomalyRowSelectedColorDark : s.AnomalyRowSelectedColorLight;

        // Falls back to the built-in default when the stored colour is missing or unparseable.
        var defaultNormal   = dark ? "#7A6300" : "#FFFF80";
        var defaultSelected = dark ? "#9C8000" : "#E6E600";

        Resources["AnomalyRowBrush"]         = BrushFromHex(normal,   defaultNormal);
        Resources["AnomalyRowSelectedBrush"] = BrushFromHex(selected, defaultSelected);
    }

    private static IBrush BrushFromHex(string? hex, string fallback)
    {
        // A colour that is blank or fails to parse falls back to the built-in default for the
        // current theme.
        if (!string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex.Trim(), out var c))
            return new SolidColorBrush(c);
        return new SolidColorBrush(Color.Parse(fallback));
    }

    private void ApplyTableFonts(SshSettingsViewModel s)
    {
        // Columns[0] is the Jalvinex unlock column, which carries no text — skip it.
        for (var i = 0; i < ColumnKeys.Length && i + DataColOffset < DeviceGrid.Columns.Count; i++)
        {
            // Columns that are not text columns keep their own font settings.
            if (DeviceGrid.Columns[i + DataColOffset] is not DataGridTextColumn col) continue;

            // i indexes ColumnKeys, not the grid columns, so it is compared with MacColumnIndex
            // without the offset.
            var isMac        = i == MacColumnIndex;
            var family       = ParseFontFamily(isMac ? s.TableMacFontFamily : s.TableFontFamily);
            // A missing or unparseable family resets the column to the default font.
            col.FontFamily   = family ?? FontFamily.Default;
            var size         = isMac ? s.TableMacFontSize : s.TableFontSize;
            // A size of zero or less falls back to 11 for the MAC column and 12 for the others.
            col.FontSize     = size > 0 ? size : (isMac ? 11.0 : 12.0);
            var bold         = isMac ? s.TableMacFontBold : s.TableFontBold;
            var italic       = isMac ? s.TableMacFontItalic : s.TableFontItalic;
            col.FontWeight   = bold   ? FontWeight.Bold  : FontWeight.Normal;
            col.FontStyle    = italic  ? FontStyle.Italic : FontStyle.Normal;
        }
    }

    // Parses a stored font family name. Avalonia throws for a malformed family name, so
    // a failure is logged and treated as no font set.
    private static FontFamily? ParseFontFamily(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            return new FontFamily(raw);
        }
        catch (Exception ex)
        {
            DiagLog.Write($"ParseFontFamily('{raw}') failed: {ex.Message}");
            return null;
        }
    }

    private void ApplyWindowGeometry(AppSettings s)
    {
        if (s.WindowWidth is { } w && s.WindowHeight is { } h)
        {
            // Stored sizes are clamped to at least the window's minimum size.
            Width  = Math.Max(w, MinWidth);
            Height = Math.Max(h, MinHeight);
        }
        if (s.WindowX is { } x && s.WindowY is { } y)
        {
            // Only restore a position that is still on a connected screen.
            var pos = new PixelPoint(x, y);
            // Only the stored top-left point is tested, so a window whose corner is on a screen
            // may still reach past it.
            if (IsPositionOnAnyScreen(pos))
                Position = pos;
        }
        // Maximizing comes after size and position, so the normal geometry is already in place
        // when the user restores the window.
        if (s.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    private void SaveWindowGeometry(AppSettings s)
    {
        // Size and position are saved only in the Normal state. When the window is maximized or
        // minimized, the previous normal geometry stays on disk, so a restore after maximizing
        // returns to the old size.
        s.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            s.WindowWidth  = Width;
            s.WindowHeight = Height;
            s.WindowX = Position.X;
            s.WindowY = Position.Y;
        }
    }

    private bool IsPositionOnAnyScreen(PixelPoint pos)
    {
        var screens = Screens?.All;
        // With no screen information available, the stored position is accepted as is.
        if (screens is null) return true;
        foreach (var screen in screens)
            if (screen.WorkingArea.Contains(pos))
                return true;
        return false;
    }

    private void UnlockTap_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.UnlockTapCommand.Execute(null);
    }

    private void DeviceGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // RowAnomaly.IsActive follows the row item's HasAnomaly, driving the row highlight.
        e.Row.Bind(RowAnomaly.IsActiveProperty, new Avalonia.Data.Binding("HasAnomaly"));
        // Rows are recycled, so UnloadingRow detaches this handler to avoid stacking several on
        // one row.
        e.Row.DoubleTapped += Row_DoubleTapped;
    }

    private void DeviceGrid_UnloadingRow(object? sender, DataGridRowEventArgs e)
        => e.Row.DoubleTapped -= Row_DoubleTapped;

    private void Row_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The blink command acts on the selection. A double-click that leaves nothing selected
        // does nothing.
        var device = vm.SelectedDevice;
        if (device is null) return;
        var cmd = vm.PLDevice.ToggleDiscoveryBlinkCommand;
        if (cmd.CanExecute(null)) cmd.Execute(null);
    }

    // ── Column header double-click → auto-fit column width ───────────────
    // Only a double-click near a header's edge counts. The column is set to Auto and, once
    // layout has run (DispatcherPriority.Loaded), its measured width is fixed in place.
    private void OnHeaderDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Avalonia.Visual visual) return;
        var header = visual.FindAncestorOfType<DataGridColumnHeader>(includeSelf: true);
        if (header is null) return;
        // A double-click on the unlock button inside a header is not a resize gesture.
        if (visual.FindAncestorOfType<Avalonia.Controls.Button>(includeSelf: true) is not null) return;   // the Jalvinex unlock button

        var tapX = e.GetPosition(header).X;
        var displayIndex = HeaderDisplayIndex(header);
        if (displayIndex < 0) return;

        // Near the header's own edge → the column the divider belongs to (its left edge, for
        // the gap between two columns — WPF/Excel convention); anywhere else → nothing.
        DataGridColumn? col = null;
        // Taps within 8 px of the right edge pick this header's column; within 8 px of the left
        // edge they pick the column before it. With a 120 px header, X of 112 or more selects this
        // column and X of 8 or less selects the previous one.
        if (tapX >= header.Bounds.Width - 8)
            col = ColumnAt(displayIndex);
        else if (tapX <= 8)
            col = ColumnAt(displayIndex - 1);
        // A tap at the left edge of the first header yields index -1, which ColumnAt turns into
        // null.
        if (col is null) return;

        AutoFitColumn(col);
        // The event is marked handled only when a column was actually auto-fitted.
        e.Handled = true;
    }

    // Index of a header among the grid's rendered headers, ordered by their position
    // left to right.
    private int HeaderDisplayIndex(DataGridColumnHeader header)
    {
        // Hidden headers (which keep their last width) and zero-width ones are dropped, so hidden
        // columns such as the unlock or Rec column are not counted. Headers that cannot be
        // translated sort last through double.MaxValue.
        var headers = DeviceGrid.GetVisualDescendants()
            .OfType<DataGridColumnHeader>()
            .Where(h => h.IsVisible && h.Bounds.Width > 0)
            .OrderBy(GetHeaderX)
            .ToList();
        // Returns -1 when the tapped header is not among the rendered headers.
        return headers.IndexOf(header);

        double GetHeaderX(DataGridColumnHeader h)
            => h.TranslatePoint(default, DeviceGrid)?.X ?? double.MaxValue;
    }

    // The index counts visible headers only, so it is looked up among the visible columns.
    private DataGridColumn? ColumnAt(int index)
    {
        var visible = DeviceGrid.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex).ToList();
        if (index < 0 || index >= visible.Count) return null;
        return visible[index];
    }

    private static void AutoFitColumn(DataGridColumn col)
    {
        var minWidth = col.MinWidth;
        col.Width = DataGridLength.Auto;
        // Once layout has measured the column, fix its width at no less than its minimum.
        Dispatcher.UIThread.Post(() =>
        {
            // The minimum is captured before the switch to Auto, so the fixed width never drops
            // below it. A measured width of 0 means layout has not sized the column, and the Auto
            // width is left in place.
            var measured = col.ActualWidth;
            if (measured > 0)
                col.Width = new DataGridLength(Math.Max(measured, minWidth));
        }, DispatcherPriority.Loaded);
    }
}
