using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Models;
using DeviceFinder2.Services;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// The main window: settings and start-up state (first run, config migration, changelog), the
/// device list fed by the scans with its sorted and filtered view, the selection that drives the
/// device panel and the Jalvinex tab, the metrics recordings and the hidden unlock.
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    private const int TapsToUnlock = 5;
    private static readonly TimeSpan TapWindow = TimeSpan.FromSeconds(1);
    /// <summary>A device silent for longer than this leaves the list.</summary>
    private static readonly TimeSpan DropAfter = TimeSpan.FromSeconds(30);
    /// <summary>Empty scans, with no reply ever, before the firewall warning.</summary>
    private const int FirewallAfterScans = 3;

    private readonly NetworkDiscoveryService _discovery;
    private readonly Dictionary<string, string> _filters = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Device> _pendingResume = new();
    private bool? _resumeAnswer;
    private bool _everAnswered, _firewallRaised, _rebuildingRows;
    private int _emptyScans, _taps;
    private DateTime _lastTap;

    public AppSettings Settings { get; private set; }
    public SshSettingsViewModel SshSettings { get; } = new();
    public JalvinexViewModel Jalvinex { get; } = new();
    public PLDeviceViewModel PLDevice { get; }
    public LogPanelViewModel LogPanel { get; } = new();

    /// <summary>Every device the scans found.</summary>
    public ObservableCollection<Device> Devices { get; } = new();
    /// <summary>The rows the grid shows: <see cref="Devices"/> filtered and sorted by the column headers.</summary>
    public ObservableCollection<Device> VisibleDevices { get; } = new();

    [ObservableProperty] private Device? _selectedDevice;

    /// <summary>"key:asc" or "key:desc", as the column headers send it.</summary>
    public string ActiveSort { get; private set; } = "name:asc";

    public bool NeedsFirstRunSetup { get; }
    public ConfigUpdateResult? ConfigUpdate { get; }
    public IReadOnlyList<ChangelogSection> ChangelogToShow { get; }

    public event Action<Device, IReadOnlyList<string>>? AnomalyDetected;
    public event Action? FirewallBlockDetected;
    public event Action<Device>? ResumeRecordingsAsked;

    public MainViewModel()
    {
        NeedsFirstRunSetup = !File.Exists(AppPaths.ConfigFile);
        CopyTemplateIfMissing(AppPaths.ConfigFile, AppPaths.DefaultConfigResourceFile);
        CopyTemplateIfMissing(AppPaths.FamiliesFile, "families.default.json");
        ConfigUpdate = ConfigUpdater.CheckAndUpdate();
        Settings = AppSettings.Load();
        ApplySettings();
        ChangelogToShow = ChangelogService.SectionsToShow(Settings.LastSeenVersion, BuildInfo.Version);

        SshSettings.KnownDevices = Devices;
        SshSettings.PropertyChanged += OnSshSettingsChanged;
        LogPanel.StateChanged += () => LogPanel.WriteTo(Settings);
        _discovery = new NetworkDiscoveryService(Settings.DiscoveryTargets);
        _discovery.ScanCompleted += found => Dispatcher.UIThread.Post(() => MergeScan(found, DateTime.Now));
        PLDevice = new PLDeviceViewModel(SshSettings, _discovery);
        Jalvinex.SshSettings = SshSettings;
        Jalvinex.LockRequested += () => _taps = 0;
        Jalvinex.AttachDevices(Devices, VisibleDevices, Settings.BatchPresets);
        MetricsRecorder.Changed += OnRecorderChanged;
    }

    /// <summary>Starts the periodic scans.</summary>
    public void StartDiscovery() => _discovery.Start();

    private static void CopyTemplateIfMissing(string file, string template)
    {
        try
        {
            if (File.Exists(file)) return;
            AppPaths.EnsureConfigDir();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", template), file);
        }
        catch (Exception ex) { DiagLog.Write($"Copia di {template} fallita: {ex.Message}"); }
    }

    private void ApplySettings()
    {
        SshSettings.Load(Settings);
        LogPanel.Apply(Settings);
        JalvinexFtpRepo.Host = Settings.FtpHost;
    }

    public void ReloadSettingsFromDisk()
    {
        Settings = AppSettings.Load();
        ApplySettings();
    }

    public void SaveSettings()
    {
        SshSettings.Store(Settings);
        LogPanel.WriteTo(Settings);
        Settings.Save();
    }

    public void PersistSshConfig()
    {
        SshSettings.Store(Settings);
        Settings.Save();
    }

    public void MarkChangelogSeen()
    {
        Settings.LastSeenVersion = BuildInfo.Version;
        Settings.Save();
    }

    /// <summary>Backs up config.json and families.json and puts the shipped defaults in their place.</summary>
    public void ResetConfigToDefault()
    {
        AppPaths.EnsureBackupsDir();
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (var (file, template) in new[] { (AppPaths.ConfigFile, AppPaths.DefaultConfigResourceFile),
                     (AppPaths.FamiliesFile, "families.default.json") })
        {
            try
            {
                if (File.Exists(file))
                    File.Copy(file, Path.Combine(AppPaths.BackupsDir, $"{Path.GetFileName(file)}.reset-{stamp}.bak"), true);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", template), file, true);
            }
            catch (Exception ex) { DiagLog.Write($"Reset di {Path.GetFileName(file)} fallito: {ex.Message}"); }
        }
        ReloadSettingsFromDisk();
        LogHub.Append(LogHub.DiagSource, "Configuration reset to defaults; the old files are in " + AppPaths.BackupsDir, LogLevel.Warning);
    }

    [RelayCommand]
    private void UnlockTap()
    {
        var now = DateTime.UtcNow;
        _taps = now - _lastTap <= TapWindow ? _taps + 1 : 1;
        _lastTap = now;
        if (_taps < TapsToUnlock) return;
        _taps = 0;
        Jalvinex.IsUnlocked = true;
    }

    partial void OnSelectedDeviceChanged(Device? value)
    {
        // While the rows are rebuilt the selection leaves and comes back: not a new selection.
        if (_rebuildingRows) return;
        PLDevice.SetDevice(value);
        if (value is null) { Jalvinex.ClearDevice(); return; }
        Jalvinex.SetDevice(value, _discovery);
        if (value.HasAnomaly) AnomalyDetected?.Invoke(value, value.AnomalyMessages);
    }

    private void OnSshSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SshSettingsViewModel.MetricsEnabled) && !SshSettings.MetricsEnabled)
            MetricsRecorder.StopAll();
    }

    /// <summary>Folds one scan's replies into the list: new rows, updated rows, silent rows dropped.</summary>
    internal void MergeScan(IReadOnlyList<Device> found, DateTime now)
    {
        var answered = new List<Device>();
        foreach (var reply in found)
        {
            var row = Devices.FirstOrDefault(d => SameRow(d, reply));
            if (row is not null) row.UpdateFrom(reply);
            else
            {
                Devices.Add(row = reply);
                OnDeviceAppeared(reply);
            }
            answered.Add(row);
        }
        foreach (var gone in Devices.Where(d => now - d.LastSeen > DropAfter).ToList())
        {
            Devices.Remove(gone);
            if (ReferenceEquals(gone, SelectedDevice)) SelectedDevice = null;
        }
        // Only a device that answered is sampled: a silent one leaves a gap in its recording.
        foreach (var d in answered) MetricsRecorder.Observe(d);
        foreach (var d in Devices) UpdateRecording(d, now);
        RefreshVisible();

        if (found.Count > 0) _everAnswered = true;
        else if (!_everAnswered && !_firewallRaised && ++_emptyScans >= FirewallAfterScans)
        {
            _firewallRaised = true;
            FirewallBlockDetected?.Invoke();
        }
    }

    private static bool SameRow(Device a, Device b) =>
        string.Equals(a.Mac, b.Mac, StringComparison.OrdinalIgnoreCase) && a.Ip == b.Ip;

    private void OnDeviceAppeared(Device d)
    {
        if (MetricsRecorder.IsRecording(d.Mac) || !SshSettings.MetricsEnabled || !MetricsFiles.HasRecording(d.Mac)) return;
        // One question for all devices with an earlier recording; its answer applies to the rest.
        switch (_resumeAnswer)
        {
            case true: MetricsRecorder.ResumeIfRecorded(d); break;
            case null:
                _pendingResume.Add(d);
                if (_pendingResume.Count == 1) ResumeRecordingsAsked?.Invoke(d);
                break;
        }
    }

    public void SetResumeRecordings(bool resume)
    {
        _resumeAnswer = resume;
        if (resume)
            foreach (var d in _pendingResume.Where(Devices.Contains)) MetricsRecorder.ResumeIfRecorded(d);
        _pendingResume.Clear();
    }

    private void OnRecorderChanged(string mac) => Dispatcher.UIThread.Post(() =>
    {
        foreach (var d in Devices.Where(d => string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase)))
            UpdateRecording(d, DateTime.Now);
    });

    private static void UpdateRecording(Device d, DateTime now)
    {
        d.IsRecording = MetricsRecorder.IsRecording(d.Mac);
        d.RecordingState = !d.IsRecording ? RecordingState.Off
            : now - d.LastSeen > MetricsRecorder.GapThreshold ? RecordingState.Waiting : RecordingState.Recording;
    }

    // ── sort and filter (SortFilterHeader + FilterMatcher per column) ─────────

    public void SetSort(string sort)
    {
        ActiveSort = sort;
        RefreshVisible();
    }

    public void SetFilter(string key, string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) _filters.Remove(key);
        else _filters[key] = pattern;
        RefreshVisible();
    }

    /// <summary>Rebuilds the rows from scratch, so the grid re-creates them (new fonts).</summary>
    public void ForceTableRefresh()
    {
        var selected = SelectedDevice;
        _rebuildingRows = true;
        VisibleDevices.Clear();
        RefreshVisible();
        SelectedDevice = selected;
        _rebuildingRows = false;
    }

    private void RefreshVisible()
    {
        var key = ActiveSort.Split(':')[0];
        IEnumerable<Device> rows = Devices.Where(d => _filters.All(f => FilterMatcher.Matches(f.Value, CellText(d, f.Key))));
        rows = ActiveSort.EndsWith(":desc", StringComparison.Ordinal)
            ? rows.OrderByDescending(d => SortValue(d, key), Comparer<object>.Default)
            : rows.OrderBy(d => SortValue(d, key), Comparer<object>.Default);
        var wanted = rows.ToList();

        // Moved in place, so an unchanged list raises no change and the selection stays. The grid
        // follows no Move: a row goes out and back in. A row going out (moved or hidden) makes the grid
        // select a neighbour: the selection is put back without a new one. The flag goes back to
        // what it was, so a rebuild around this one (ForceTableRefresh) stays guarded to its end.
        var selected = SelectedDevice;
        var rebuilding = _rebuildingRows;
        _rebuildingRows = true;
        for (int i = 0; i < wanted.Count; i++)
        {
            int at = VisibleDevices.IndexOf(wanted[i]);
            if (at == i) continue;
            if (at < 0) { VisibleDevices.Insert(i, wanted[i]); continue; }
            VisibleDevices.RemoveAt(at);
            VisibleDevices.Insert(i, wanted[i]);
        }
        while (VisibleDevices.Count > wanted.Count) VisibleDevices.RemoveAt(VisibleDevices.Count - 1);
        SelectedDevice = selected;
        _rebuildingRows = rebuilding;
    }

    /// <summary>The text a column shows, which its filter matches.</summary>
    internal static string CellText(Device d, string key) => key switch
    {
        "rec"   => d.IsRecording ? "rec" : "",
        "name"  => d.Name,
        "ip"    => d.Ip,
        "mac"   => d.Mac,
        "os"    => d.Os,
        "rtc"   => d.RtcText,
        "disk"  => d.DiskText,
        "write" => d.WriteText,
        "emmc"  => d.EmmcText,
        "ram"   => d.RamText,
        _       => "",
    };

    /// <summary>Numbers sort as numbers (sizes, rates, addresses), text without case.</summary>
    private static IComparable SortValue(Device d, string key) => key switch
    {
        "rec"   => d.IsRecording ? 1 : 0,
        "ip"    => IPAddress.TryParse(d.Ip, out var a) ? (IComparable)new Version(string.Join('.', a.GetAddressBytes().Take(4))) : new Version(),
        "rtc"   => d.Rtc ?? DateTime.MinValue,
        "disk"  => d.Metrics.DiskFreeBytes ?? -1L,
        "write" => d.Metrics.DiskWriteBytesPerSec ?? -1d,
        "emmc"  => d.Metrics.EmmcLifetimePercent ?? -1,
        "ram"   => d.Metrics.RamFreeBytes ?? -1L,
        _       => CellText(d, key).ToLowerInvariant(),
    };

    public void Dispose()
    {
        _discovery.Dispose();
        MetricsRecorder.Changed -= OnRecorderChanged;
        LogPanel.Dispose();
    }
}
