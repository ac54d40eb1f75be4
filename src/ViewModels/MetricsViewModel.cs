using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Services;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// Drives the Metrics tab: a recording toggle and a start/end eMMC wear summary. The samples
/// are written to a CSV under the app folder by <see cref="MetricsRecorder"/>, so closing the
/// inspector, switching tabs or deselecting the device does not stop the recording — the device
/// list keeps measuring.
/// </summary>
public partial class MetricsViewModel : ObservableObject, IDisposable
{
    private Models.Device? _device;

    [ObservableProperty]
    private string _deviceTitle = "No device";

    [ObservableProperty]
    private bool _isRecording;

    /// <summary>Samples recorded so far this session, for the header count.</summary>
    [ObservableProperty]
    private int _sampleCount;

    /// <summary>
    /// Start → now wear change. The value only moves between process power-downs, so a short
    /// recording often shows no change and that is worth stating plainly rather than hiding.
    /// </summary>
    [ObservableProperty]
    private string _emmcSummary = "eMMC –";

    /// <summary>True once the wear value moved during the recording.</summary>
    [ObservableProperty]
    private bool _emmcChanged;

    public string ToggleLabel => IsRecording ? "Stop recording" : "Start recording";

    public MetricsViewModel()
    {
        // Changed is a static event that holds this instance until Dispose unsubscribes it.
        MetricsRecorder.Changed += OnRecorderChanged;
    }

    public string? Mac => _device?.Mac;

    /// <summary>
    /// Raised whenever the recorded samples change — start, stop, a new sample, or a switch to
    /// another device. The inspector uses it to redraw the chart without the recorder having to
    /// know charts exist.
    /// </summary>
    public event Action? SamplesChanged;

    /// <summary>
    /// ToggleLabel is computed, so bindings only see the new text when the change is raised here by
    /// hand.
    /// </summary>
    partial void OnIsRecordingChanged(bool value) => OnPropertyChanged(nameof(ToggleLabel));

    public void SetDevice(Models.Device? device)
    {
        _device = device;
        DeviceTitle = device == null ? "No device" : $"{device.Name}   {device.Ip}   {device.Mac}";
        Refresh();
    }

    [RelayCommand]
    private void ToggleRecording()
    {
        if (_device == null) return;
        if (MetricsRecorder.IsRecording(_device.Mac))
            MetricsRecorder.Stop(_device);
        else
            MetricsRecorder.Start(_device);
        // Refresh runs right away rather than waiting for the recorder's Changed event, so the
        // toggle updates immediately.
        Refresh();
    }

    [RelayCommand]
    private void OpenCsv()
    {
        // Opens the metrics folder when there is no device or no file yet.
        var path = MetricsRecorder.CsvPathFor(_device?.Mac);
        if (!string.IsNullOrEmpty(path))
            ExternalLauncher.OpenUrl(path);
        else
            ExternalLauncher.OpenUrl(AppPaths.MetricsDir);
    }

    /// <summary>Recorded samples for the current device, oldest first, for the chart.</summary>
    public IReadOnlyList<MetricSample> Samples() => MetricsRecorder.Samples(_device?.Mac);

    private void OnRecorderChanged(string mac)
    {
        // The recorder raises Changed for every device it records, so other MACs are ignored. The
        // comparison ignores case, so "AA:BB" and "aa:bb" count as the same device.
        if (_device == null || !string.Equals(mac, _device.Mac, StringComparison.OrdinalIgnoreCase)) return;
        // Changed can fire off the UI thread, and Refresh sets bound properties, so the call is
        // posted to the dispatcher.
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        IsRecording = MetricsRecorder.IsRecording(_device?.Mac);
        var samples = Samples();
        SampleCount = samples.Count;
        UpdateEmmc(samples);
        SamplesChanged?.Invoke();
    }

    private void UpdateEmmc(IReadOnlyList<MetricSample> samples)
    {
        var now = _device?.Metrics.EmmcLifetimePercent;

        // Values come out sorted ascending and deduplicated, not in recording order. A reading
        // that went 3, 4, 3 shows as "3 → 4". A single repeated value leaves one entry.
        var seen = samples
            .Select(s => s.Metrics.EmmcLifetimePercent)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();

        // With no samples, or none that carry a wear value, the summary falls back to the device's
        // current value. If that is also missing it shows "eMMC –".
        EmmcChanged = seen.Length > 1;
        EmmcSummary = EmmcChanged
            ? $"eMMC {string.Join(" → ", seen)}%  — changed during this recording"
            : now is int value ? $"eMMC {value}%" : "eMMC –";
    }

    public void Dispose()
    {
        MetricsRecorder.Changed -= OnRecorderChanged;
    }
}
