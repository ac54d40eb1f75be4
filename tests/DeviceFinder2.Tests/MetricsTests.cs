/*
 * Checks metrics recording as it is fed by MainViewModel.MergeScan. It covers the CSV each device
 * writes, the history a MetricsView loads, the single resume question for devices with earlier
 * recordings, Setup's metrics switch, the clean-up window, and moving charts between the hub
 * window and their own windows. Earlier recordings are written straight to the metrics directory
 * as CSV files. MetricsFiles' cache is invalidated after each write so it sees them. Each device
 * gets a fresh random MAC, so a test does not pick up another device's file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;
using DeviceFinder2.Views;

namespace DeviceFinder2.Tests;

/// <summary>Metrics: recording fed by the scans, the CSV history, the resume question, Setup's switch, the clean-up.</summary>
public class MetricsTests
{
    /// <summary>
    /// The default status parses to 1.5 GB disk free, 12 MB/s written, 7% eMMC wear and 300 MB free
    /// RAM. The assertions below check each field in the CSV.
    /// </summary>
    private static Device NewDevice(string status = "D=1.5GB:12MB/s LT=7% R=300MB") => new()
    {
        Name = "lab", Ip = "127.0.0.2", Mac = "AA:BB:CC:" + Random.Shared.Next(0x100000, 0xFFFFFF).ToString("X6"),
        Metrics = DeviceMetrics.Parse(status), LastSeen = DateTime.Now,
    };

    /// <summary>A recording an earlier run of the program left on disk.</summary>
    private static string EarlierRecording(Device d, params DateTime[] times)
    {
        // EarlierRecording writes the CSV header and one row per given time, all rows with the
        // same values. Invalidating the cache makes MetricsFiles list the new file.
        AppPaths.EnsureMetricsDir();
        var path = MetricsRecorder.BuildCsvPath(d);
        File.WriteAllLines(path, new[] { "timestamp;disk_bytes;write_bytes_per_s;emmc_percent;ram_bytes;raw" }
            .Concat(times.Select(t => $"{t:yyyy-MM-ddTHH:mm:ss};1000;5;6;2000;D=1000B")));
        MetricsFiles.InvalidateCache();
        return path;
    }

    [AvaloniaFact]
    public void Scans_feed_a_recording_into_its_CSV_and_the_chart_puts_the_earlier_CSV_in_front()
    {
        TestEnv.FreshConfig();
        using var vm = new MainViewModel();
        var d = NewDevice();
        var earlier = DateTime.Now.AddHours(-1);
        // Two samples two seconds apart, an hour ago, then "no" to the resume question. So
        // recording starts only when the view's toggle is used.
        var csv = EarlierRecording(d, earlier, earlier.AddSeconds(2));
        vm.MergeScan(new[] { d }, DateTime.Now);
        vm.SetResumeRecordings(false);

        var view = new MetricsView();
        view.SetDevice(d);
        // SetDevice loads the earlier CSV, so the chart starts with those two samples before any
        // live one.
        Assert.Equal(2, ((MetricsViewModel)view.DataContext!).SampleCount);
        ((MetricsViewModel)view.DataContext!).ToggleRecordingCommand.Execute(null);
        // After the toggle, one more scan of the same MAC appends one live sample.
        vm.MergeScan(new[] { NewDeviceLike(d) }, DateTime.Now);
        TestEnv.WaitUntil(() => false, 0.2);

        Assert.True(d.IsRecording);
        Assert.Equal(RecordingState.Recording, d.RecordingState);
        var lines = File.ReadAllLines(csv);
        // Header, two earlier rows and the new one make four lines.
        Assert.Equal(4, lines.Length);
        // The CSV stores whole bytes: 1.5 GiB is 1610612736, 12 MiB/s is 12582912, 300 MiB is
        // 314572800. The raw status string is kept last.
        Assert.EndsWith($";{1.5 * 1024 * 1024 * 1024};{12 * 1024 * 1024};7;{300 * 1024 * 1024};D=1.5GB:12MB/s LT=7% R=300MB", lines[3]);
        var samples = MetricsRecorder.Samples(d.Mac);
        Assert.Equal(new[] { earlier.AddSeconds(0).ToString("s"), earlier.AddSeconds(2).ToString("s") },
            samples.Take(2).Select(s => s.Time.ToString("s")));
        // The two earlier samples come first and the live one follows, three in all, and the view
        // shows the same count.
        Assert.Equal(3, samples.Count);
        Assert.Equal(3, ((MetricsViewModel)view.DataContext!).SampleCount);
        // The hour between the earlier recording and now is a grey band on the chart.
        Assert.Single(view.Chart.Plot.GetPlottables().OfType<ScottPlot.Plottables.HorizontalSpan>());
        MetricsRecorder.Stop(d);
        view.Release();
    }

    private static Device NewDeviceLike(Device d) => new()
    {
        Name = d.Name, Ip = d.Ip, Mac = d.Mac, Metrics = d.Metrics, LastSeen = DateTime.Now,
    };

    [AvaloniaFact]
    public void Devices_with_an_earlier_recording_ask_once_and_the_answer_applies_to_the_others()
    {
        TestEnv.FreshConfig();
        using var vm = new MainViewModel();
        var (a, b, c) = (NewDevice(), NewDevice(), NewDevice());
        // All three devices have a day-old recording, but only the first one scanned triggers the
        // question.
        foreach (var d in new[] { a, b, c }) EarlierRecording(d, DateTime.Now.AddDays(-1));
        var asked = new List<Device>();
        vm.ResumeRecordingsAsked += asked.Add;

        vm.MergeScan(new[] { a }, DateTime.Now);
        // While the question is pending, a second device with a recording is not asked about and
        // does not start.
        vm.MergeScan(new[] { a, b }, DateTime.Now);
        Assert.Equal(new[] { a }, asked);
        Assert.False(MetricsRecorder.IsRecording(a.Mac));

        // Answering yes resumes every device seen so far. The later device c starts on its first
        // scan without a new question.
        vm.SetResumeRecordings(true);
        Assert.True(MetricsRecorder.IsRecording(a.Mac));
        Assert.True(MetricsRecorder.IsRecording(b.Mac));
        vm.MergeScan(new[] { a, b, c }, DateTime.Now);
        Assert.True(MetricsRecorder.IsRecording(c.Mac));
        Assert.Single(asked);
        TestEnv.WaitUntil(() => c.IsRecording);
        Assert.True(c.IsRecording);

        // Turning metrics off in Setup stops every recording and hides the metrics button.
        vm.SelectedDevice = a;
        Assert.True(vm.PLDevice.CanOpenMetrics);
        // Turning the switch off empties the recorder's MAC list, clears every device's flag and
        // hides PLDevice's metrics button.
        vm.SshSettings.MetricsEnabled = false;
        Assert.Empty(MetricsRecorder.RecordingMacs);
        TestEnv.WaitUntil(() => !a.IsRecording);
        Assert.False(a.IsRecording || b.IsRecording || c.IsRecording);
        Assert.False(vm.PLDevice.CanOpenMetrics);
    }

    private static void Click(Window window, string text)
    {
        // Click pauses for layout, then raises Click on the first visible button with exactly that
        // text. A missing button throws.
        TestEnv.WaitUntil(() => false, 0.2);
        window.GetVisualDescendants().OfType<Button>().First(b => b.IsVisible && b.Content as string == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public void The_clean_up_window_deletes_the_ticked_files_but_never_the_one_being_recorded()
    {
        TestEnv.FreshConfig();
        var (recording, old) = (NewDevice(), NewDevice());
        // Both files are five months old. The one of the device being recorded cannot be ticked,
        // so after ticking every row only the other path is checked.
        var oldPath = EarlierRecording(old, DateTime.Now.AddMonths(-5));
        var recPath = EarlierRecording(recording, DateTime.Now.AddMonths(-5));
        MetricsRecorder.Start(recording);
        try
        {
            var window = new MetricsCleanupWindow(new[] { recording, old });
            window.Show();
            var rows = (IEnumerable<MetricsFileRow>)window.FindControl<DataGrid>("FilesGrid")!.ItemsSource!;
            foreach (var row in rows) row.IsChecked = true;
            Assert.Equal(new[] { oldPath }, rows.Where(r => r.IsChecked).Select(r => r.File.Path));

            // Delete opens a ConfirmDialog owned by the clean-up window, and nothing is deleted
            // until Continue is clicked in it.
            Click(window, "Delete selected");
            TestEnv.WaitUntil(() => window.OwnedWindows.Count > 0);
            Click(Assert.IsType<ConfirmDialog>(Assert.Single(window.OwnedWindows)), "Continue");
            TestEnv.WaitUntil(() => false, 0.3);

            Assert.False(File.Exists(oldPath));
            Assert.True(File.Exists(recPath));
            // The list refreshes after the delete and keeps only the file still being recorded.
            Assert.Equal(new[] { recPath }, rows.Select(r => r.File.Path));
            window.Close();
        }
        finally
        {
            // Stopping in finally ends the recording even when an assertion fails.
            MetricsRecorder.Stop(recording);
        }
    }

    [AvaloniaFact]
    public void Two_charts_open_as_tabs_of_one_hub_Detach_and_Merge_move_a_tab_and_Split_leaves_two_windows()
    {
        TestEnv.FreshConfig();
        var (window, vm) = MainWindowTests.Open();
        // Opening two charts from the same window puts both as tabs of one hub window.
        MetricsViews.Open(window, NewDevice());
        MetricsViews.Open(window, NewDevice());
        MetricsHubWindow? Hub() => window.OwnedWindows.OfType<MetricsHubWindow>().SingleOrDefault();
        int OwnWindows() => window.OwnedWindows.OfType<MetricsWindow>().Count();
        Assert.Equal(2, Hub()!.TabCount);

        // Detach moves one tab out into its own MetricsWindow, and Merge charts brings it back
        // into the hub.
        Click(Hub()!, "Detach");
        Assert.Equal((1, 1), (Hub()!.TabCount, OwnWindows()));
        Click(window, "Merge charts");
        Assert.Equal((2, 0), (Hub()!.TabCount, OwnWindows()));
        // Split charts closes the hub and leaves each chart in its own window, two in all.
        Click(window, "Split charts");
        Assert.Null(Hub());
        Assert.Equal(2, OwnWindows());

        foreach (var w in window.OwnedWindows.ToList()) w.Close();
        window.Close();
        vm.Dispose();
    }
}
