/*
 * Drives a real MainWindow in the headless Avalonia host. It checks that closing writes column
 * widths, window size and log panel state to config.json and that the next window reads them back.
 * It also covers the five-tap unlock and Lock, the reset that backs up both config files, and the
 * grid's sorting and filtering. Most steps are followed by a timed wait so that layout and
 * bindings settle before controls are inspected. Each test closes its window and disposes its view
 * model.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;
using DeviceFinder2.Views;

namespace DeviceFinder2.Tests;

/// <summary>The main window's own jobs: layout kept across starts, reset, the hidden Jalvinex tab, the grid's sort and filter.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Open shows a window on a fresh view model and pauses 0.3 s for the first layout. The caller
    /// owns both and must close the window and dispose the view model.
    /// </summary>
    internal static (MainWindow Window, MainViewModel Vm) Open()
    {
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // WaitUntil with a condition that is never true works as a pause of the given seconds.
        TestEnv.WaitUntil(() => false, 0.3);
        return (window, vm);
    }

    [AvaloniaFact]
    public void Closing_saves_column_widths_geometry_and_log_panel_and_the_next_start_restores_them()
    {
        TestEnv.FreshConfig();
        var (window, vm) = Open();
        var grid = window.FindControl<DataGrid>("DeviceGrid")!;
        Assert.Equal(11, grid.Columns.Count);
        // Column index 2 is the Name column, saved under the key "name".
        grid.Columns[2].Width = new DataGridLength(222);   // "name"
        window.Width = 1111;
        vm.LogPanel.IsExpanded = true;
        vm.LogPanel.PanelHeight = 250;
        vm.LogPanel.Tags.Single(t => t.Name == "Diag").IsEnabled = false;
        TestEnv.WaitUntil(() => false, 0.3);
        // The window is closed and the view model disposed before config.json is read, so the read
        // sees what closing wrote.
        window.Close();
        vm.Dispose();

        var saved = JsonNode.Parse(File.ReadAllText(AppPaths.ConfigFile))!;
        Assert.Equal(222, saved["ColumnWidths"]!["name"]!.GetValue<double>());
        Assert.Equal(1111, saved["WindowWidth"]!.GetValue<double>());
        Assert.True(saved["LogPanelExpanded"]!.GetValue<bool>());
        Assert.Equal("Diag", saved["LogHiddenTags"]![0]!.GetValue<string>());

        // A second window on the same config file must restore the width, the size, the panel
        // height and the hidden Diag tag.
        var (again, vm2) = Open();
        Assert.Equal(222, again.FindControl<DataGrid>("DeviceGrid")!.Columns[2].Width.Value);
        Assert.Equal(1111, again.Width);
        Assert.Equal(250, vm2.LogPanel.PanelHeight);
        Assert.False(vm2.LogPanel.Tags.Single(t => t.Name == "Diag").IsEnabled);
        again.Close();
        vm2.Dispose();
    }

    [AvaloniaFact]
    public void A_run_of_taps_on_the_header_button_shows_the_Sel_column_and_Blocca_hides_it()
    {
        TestEnv.FreshConfig();
        var (window, vm) = Open();
        var sel = window.FindControl<DataGrid>("DeviceGrid")!.Columns[0];
        Assert.False(sel.IsVisible);

        // Four taps leave the tab locked and the fifth unlocks it, which also shows the Sel column
        // at index 0.
        for (int i = 0; i < 4; i++) vm.UnlockTapCommand.Execute(null);
        Assert.False(vm.Jalvinex.IsUnlocked);
        vm.UnlockTapCommand.Execute(null);
        Assert.True(vm.Jalvinex.IsUnlocked);
        Assert.True(sel.IsVisible);
        var tab = window.FindControl<TabItem>("JalvinexTab")!;
        tab.IsSelected = true;
        TestEnv.WaitUntil(() => false, 0.3);
        // With metrics off the Rec column is hidden too, which sets up the double-click check
        // below.
        vm.SshSettings.MetricsEnabled = false;
        TestEnv.WaitUntil(() => false, 0.3);

        vm.Jalvinex.LockCommand.Execute(null);
        Assert.False(sel.IsVisible);
        // After Lock, the tab control's selected item must be a visible tab, so the hidden
        // Jalvinex tab does not stay selected.
        var panel = (TabControl)tab.Parent!;
        Assert.True(((TabItem)panel.SelectedItem!).IsVisible);

        // With the Sel and Rec columns hidden, a double-click on the Name header's right edge
        // fits the Name column, not a hidden one.
        var grid = window.FindControl<DataGrid>("DeviceGrid")!;
        TestEnv.WaitUntil(() => false, 0.3);
        // The header whose content is a DockPanel is the Name header. The point taken is 3 px
        // inside its right edge, in window coordinates.
        var name = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => h.Content is DockPanel);
        var edge = name.TranslatePoint(new Point(name.Bounds.Width - 3, 10), window)!.Value;
        PointerPressedEventArgs? press = null;
        // A tunnelling handler with handledEventsToo catches the press even if a control marks it
        // handled. Its Source is the element under the pointer, which then receives a synthetic
        // double-tap.
        window.AddHandler(InputElement.PointerPressedEvent, (_, e) => press = e, RoutingStrategies.Tunnel, true);
        window.MouseDown(edge, MouseButton.Left);
        window.MouseUp(edge, MouseButton.Left);
        ((Interactive)press!.Source!).RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, press));
        TestEnv.WaitUntil(() => false, 0.3);
        // The hidden column at index 1 keeps its 40 px, and the Name column's width has changed,
        // so the fit went to the visible column.
        Assert.Equal(40, grid.Columns[1].Width.Value);
        Assert.NotEqual(170, grid.Columns[2].Width.Value);
        // After a lock a new run starts from the beginning.
        for (int i = 0; i < 4; i++) vm.UnlockTapCommand.Execute(null);
        Assert.False(vm.Jalvinex.IsUnlocked);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Reset_configuration_backs_up_both_files_and_restores_the_shipped_defaults()
    {
        // The config starts with TableFontSize 20 and families.json is replaced with an empty
        // family list, so both files differ from the defaults before the reset.
        TestEnv.FreshConfig(edit: j => j["TableFontSize"] = 20);
        using var vm = new MainViewModel();
        File.WriteAllText(AppPaths.FamiliesFile, "{\"Families\":[]}");
        Assert.Equal(20, vm.SshSettings.TableFontSize);

        vm.ResetConfigToDefault();

        Assert.Equal(12, vm.SshSettings.TableFontSize);
        // families.json must again equal the families.default.json shipped in Resources next to
        // the binaries.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "families.default.json")),
            File.ReadAllText(AppPaths.FamiliesFile));
        var backups = Directory.GetFiles(AppPaths.BackupsDir).Select(Path.GetFileName).ToList();
        Assert.Contains(backups, b => b!.StartsWith("config.json.reset-"));
        Assert.Contains(backups, b => b!.StartsWith("families.json.reset-"));
        // The backup is the config as it was before the reset, written with indented JSON, hence
        // the space after the colon.
        Assert.Contains("\"TableFontSize\": 20", File.ReadAllText(Directory.GetFiles(AppPaths.BackupsDir, "config.json.*")[0]));
    }

    [AvaloniaFact]
    public void The_grid_shows_rows_sorted_numbers_as_numbers_and_filtered_with_FilterMatcher_keeping_the_selection()
    {
        TestEnv.FreshConfig();
        var (window, vm) = Open();
        var grid = window.FindControl<DataGrid>("DeviceGrid")!;
        string[] Shown()
        {
            TestEnv.WaitUntil(() => false, 0.2);
            return grid.GetVisualDescendants().OfType<DataGridRow>().Where(r => r.IsVisible)
                .OrderBy(r => r.Bounds.Top).Select(r => ((Device)r.DataContext!).Name).ToArray();
        }
        // Make builds a device whose metrics come from a status string. Its MAC is unique per
        // name, so the three rows stay distinct in the merge.
        Device Make(string name, string ip, string status) => new()
        {
            Name = name, Ip = ip, Mac = "AA:" + name, Metrics = DeviceMetrics.Parse(status), LastSeen = DateTime.Now,
        };
        vm.MergeScan(new[]
        {
            Make("beta", "127.0.0.10", "D=900MB"), Make("alpha", "127.0.0.9", "D=50MB"), Make("gamma", "127.0.0.100", "D=2GB"),
        }, DateTime.Now);
        Assert.Equal(new[] { "alpha", "beta", "gamma" }, Shown());
        vm.SelectedDevice = vm.Devices.Single(d => d.Name == "beta");

        // The IPs sort as numbers: descending gives .100, .10, .9. As text the order would be .9,
        // .100, .10, that is alpha, gamma, beta.
        vm.SetSort("ip:desc");
        Assert.Equal(new[] { "gamma", "beta", "alpha" }, Shown());
        // Disk sorts by byte count: 50 MB, 900 MB, 2 GB. As text, "2GB" would come first.
        vm.SetSort("disk:asc");
        Assert.Equal(new[] { "alpha", "beta", "gamma" }, Shown());
        // A new sort keeps beta selected in the grid and in PLDevice.
        Assert.Equal("beta", ((Device)grid.SelectedItem!).Name);
        Assert.Equal("beta", vm.PLDevice.CurrentDevice!.Name);

        // a*a matches anywhere in the name: alpha and the "amma" in gamma both match, and beta,
        // with one a, does not. The negation leaves only beta.
        vm.SetFilter("name", "!a*a");
        Assert.Equal(new[] { "beta" }, Shown());
        // A filter that hides the selected row selects no other row (its anomaly would be shown).
        var anomalies = 0;
        vm.AnomalyDetected += (_, _) => anomalies++;
        vm.Devices.Single(d => d.Name == "gamma").AnomalyMessages = new[] { "clock" };
        // Filtering the selected beta away must not select gamma. Otherwise gamma's anomaly would
        // raise the event and the count would no longer be 0.
        vm.SetFilter("name", "gam");
        Assert.Equal(new[] { "gamma" }, Shown());
        Assert.Equal(0, anomalies);
        Assert.NotEqual("gamma", vm.SelectedDevice?.Name);
        vm.SetFilter("name", null);
        // The regex keeps IPs that end in a dot, a 1 and more digits: .10 and .100 match, .9 does
        // not. The rows stay in disk order.
        vm.SetFilter("ip", "re:\\.1\\d*$");
        Assert.Equal(new[] { "beta", "gamma" }, Shown());
        // A font change rebuilds the rows (the window's debounce calls ForceTableRefresh): the
        // selected row stays selected and its anomaly is not shown again.
        vm.SelectedDevice = vm.Devices.Single(d => d.Name == "gamma");
        vm.ForceTableRefresh();
        TestEnv.WaitUntil(() => false, 0.3);
        Assert.Equal(1, anomalies);
        Assert.Equal("gamma", ((Device)grid.SelectedItem!).Name);
        window.Close();
        vm.Dispose();
    }
}
