using Avalonia.Controls;
using Avalonia.Interactivity;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

/// <summary>
/// One device's metrics: the recording toggle and a chart of disk free, write rate, eMMC wear and
/// free RAM over time. A stretch between two samples wider than
/// <see cref="MetricsRecorder.GapThreshold"/> is shaded grey: the device was not measured then.
/// </summary>
public partial class MetricsView : UserControl
{
    private const double MiB = 1024 * 1024;
    private readonly MetricsViewModel _vm = new();
    private Device? _device;

    public event Action<MetricsView>? DetachRequested;

    public MetricsView()
    {
        InitializeComponent();
        DataContext = _vm;
        _vm.SamplesChanged += Redraw;
    }

    public string? Mac => _vm.Mac;
    public string TabTitle => _device?.Name is { Length: > 0 } name ? name : _device?.Mac ?? "";

    public bool ShowDetach
    {
        get => DetachButton.IsVisible;
        set => DetachButton.IsVisible = value;
    }

    public void SetDevice(Device device)
    {
        _device = device;
        // An earlier recording of this device goes in front of the live samples.
        MetricsRecorder.LoadHistory(device);
        _vm.SetDevice(device);
    }

    /// <summary>Ends the subscription to the recorder; the view is not used again.</summary>
    public void Release()
    {
        _vm.SamplesChanged -= Redraw;
        _vm.Dispose();
    }

    private void OnDetach(object? sender, RoutedEventArgs e) => DetachRequested?.Invoke(this);

    private void Redraw()
    {
        var samples = _vm.Samples();
        var plot = Chart.Plot;
        plot.Clear();
        plot.Axes.DateTimeTicksBottom();
        plot.Axes.Left.Label.Text = "MB";
        plot.Axes.Right.Label.Text = "MB/s · %";

        for (int i = 1; i < samples.Count; i++)
            if (samples[i].Time - samples[i - 1].Time > MetricsRecorder.GapThreshold)
                plot.Add.HorizontalSpan(samples[i - 1].Time.ToOADate(), samples[i].Time.ToOADate(),
                    ScottPlot.Colors.Gray.WithAlpha(0.35));

        Series(samples, "Disk free (MB)", s => s.Metrics.DiskFreeBytes / MiB, right: false);
        Series(samples, "Free RAM (MB)", s => s.Metrics.RamFreeBytes / MiB, right: false);
        Series(samples, "Write (MB/s)", s => s.Metrics.DiskWriteBytesPerSec / MiB, right: true);
        Series(samples, "eMMC wear (%)", s => s.Metrics.EmmcLifetimePercent, right: true);

        plot.ShowLegend();
        plot.Axes.AutoScale();
        Chart.Refresh();
    }

    private void Series(IReadOnlyList<MetricSample> samples, string label, Func<MetricSample, double?> value, bool right)
    {
        var points = samples.Where(s => value(s).HasValue).ToList();
        if (points.Count == 0) return;
        var scatter = Chart.Plot.Add.Scatter(
            points.Select(s => s.Time.ToOADate()).ToArray(),
            points.Select(s => value(s)!.Value).ToArray());
        scatter.LegendText = label;
        scatter.MarkerSize = 3;
        if (right) scatter.Axes.YAxis = Chart.Plot.Axes.Right;
    }
}
