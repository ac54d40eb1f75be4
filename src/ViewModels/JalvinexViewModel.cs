/*
 * Backs the Jalvinex tab with two kinds of work: single SSH commands against one focused device
 * set by SetDevice, and multi-select actions on the device list that AttachDevices shares with the
 * main window. Multi-select actions act on the selected visible rows, collapsed through
 * DeviceIdentity.Collapse, and selection-based actions find no targets until AttachDevices has
 * supplied the collections. Changes to a device's IsSelected, or to either collection, funnel into
 * NotifySelectionChanged, which re-raises every derived count and Can* flag and keeps the tool
 * family in step with the selection. Long jobs share IsBusy, except the batch run, which has its
 * own IsBatchRunning flag. Parallel work is throttled with SemaphoreSlim, results are merged under
 * a lock, and bound properties are written back through the Avalonia dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using Renci.SshNet;

namespace DeviceFinder2.ViewModels;

public partial class JalvinexViewModel : ViewModelBase
{
    /// <summary>
    /// Read by ProgramSerialNumberAsync, which shell-quotes it before it reaches the remote
    /// command; SetDevice and ClearDevice reset it to empty.
    /// </summary>
    [ObservableProperty] private string _serialNumber = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _systemOutput = "";
    [ObservableProperty] private bool _isUnlocked;
    /// <summary>
    /// Guards every long job except RunBatchAsync; OnIsBusyChanged re-raises the Can* flags that
    /// read it.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Supplies CreateSshClient for every SSH path. While it is null, RunBatchAsync returns
    /// silently, the install paths report that SSH is not configured, and RunSshAsync returns a
    /// warning.
    /// </summary>
    public SshSettingsViewModel? SshSettings { get; set; }
    public event Action? LockRequested;
    /// <summary>
    /// Target of the single-device commands in RunSshAsync and source of DeviceLabel; it has no
    /// link to the multi-select state.
    /// </summary>
    private Device? _device;
    /// <summary>
    /// Full list and filtered list from AttachDevices; both fields hold the caller's collection
    /// references, so later filtering and row changes are seen here, and this class only reads them
    /// or toggles IsSelected.
    /// </summary>
    private ObservableCollection<Device>? _allDevices;
    private ObservableCollection<Device>? _visibleDevices;

    // Instrumentation presets (dynamic)
    [ObservableProperty] private BatchCommandDto? _selectedPreset;
    /// <summary>
    /// Replaced wholesale by AttachDevices; choosing one of these sets SelectedPreset, whose change
    /// hook copies its command into BatchCommand.
    /// </summary>
    public IReadOnlyList<BatchCommandDto> BatchPresets { get; private set; } = Array.Empty<BatchCommandDto>();

    // Batch (multi-select) state.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRunBatch))]
    private string _batchCommand = "";
    /// <summary>
    /// Separate from IsBusy, so a batch run neither blocks nor is blocked by installs or probes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanRunBatch))]
    private bool _isBatchRunning;
    /// <summary>
    /// Cleared at the start of each RunBatchAsync and refilled with one row per collapsed target,
    /// in target order.
    /// </summary>
    public ObservableCollection<BatchResult> BatchResults { get; } = new();

    // TestKit HTTPS port on Jalvinex devices.
    private const int TestKitPort = 9453;
    /// <summary>
    /// Per-probe limit in DetectTestKitDevicesAsync; if each silent probe stops at this limit, 32
    /// unanswering rows at 16 in flight take about 4 seconds.
    /// </summary>
    private static readonly TimeSpan TestKitProbeTimeout = TimeSpan.FromSeconds(2);

    public JalvinexViewModel()
    {
    }

    public bool HasDevice => _device != null;

    /// <summary>
    /// Switches the single-device target and wipes serial, status and output so nothing from the
    /// previous device shows against the new one. HasDevice is computed from _device, so it is
    /// raised by hand.
    /// </summary>
    public void SetDevice(Device device, NetworkDiscoveryService discovery)
    {
        _device = device;
        SerialNumber = "";
        StatusMessage = "";
        SystemOutput = "";
        OnPropertyChanged(nameof(HasDevice));
    }

    public void ClearDevice()
    {
        _device = null;
        SerialNumber = "";
        StatusMessage = "";
        SystemOutput = "";
        OnPropertyChanged(nameof(HasDevice));
    }

    /// <summary>
    /// Only clears the unlock flag and raises LockRequested; whatever listens decides what locking
    /// means.
    /// </summary>
    [RelayCommand] private void Lock() { IsUnlocked = false; LockRequested?.Invoke(); }

    /// <summary>
    /// Counts selected visible rows before any collapsing, so a device whose IP row and MAC row are
    /// both selected adds 2 here; the CanRunBatch, CanOpenTestKit and CanInstallTestKit flags use
    /// this row count, not TargetCount.
    /// </summary>
    public int SelectedCount => _visibleDevices?.Count(d => d.IsSelected) ?? 0;
    /// <summary>Selected devices hidden by the current filters (the "don't let a filter fool me" metric).</summary>
    public int HiddenSelectedCount =>
        _allDevices == null || _visibleDevices == null
            ? 0
            : _allDevices.Count(d => d.IsSelected) - _visibleDevices.Count(d => d.IsSelected);

    /// <summary>
    /// With 3 visible and 2 hidden selected rows, this shows both numbers; with no hidden ones,
    /// only the visible count.
    /// </summary>
    public string SelectionSummary =>
        HiddenSelectedCount > 0
            ? $"Selezionati: {SelectedCount} ({HiddenSelectedCount} nascosti dai filtri)"
            : $"Selezionati: {SelectedCount}";

    /// <summary>
    /// Actual number of devices an action will hit: the selected visible rows,
    /// collapsed so each physical device counts once.
    /// </summary>
    public int TargetCount => SelectedTargets().Count;

    /// <summary>
    /// Builds a new list on each call, so every property that reads it re-runs the collapse; it is
    /// empty while no visible collection is attached.
    /// </summary>
    private List<Device> SelectedTargets() =>
        _visibleDevices == null
            ? new List<Device>()
            : DeviceIdentity.Collapse(_visibleDevices.Where(d => d.IsSelected));

    /// <summary>
    /// Re-raised by the NotifyPropertyChangedFor attributes when BatchCommand or IsBatchRunning
    /// change, and by NotifySelectionChanged when the selection does.
    /// </summary>
    public bool CanRunBatch => !IsBatchRunning && SelectedCount > 0 && !string.IsNullOrWhiteSpace(BatchCommand);
    public bool CanOpenTestKit => SelectedCount > 0;
    public bool CanInstallTestKit => !IsBusy && SelectedCount > 0;

    /// <summary>Wires up the shared selection. Called by MainWindow after construction.</summary>
    public void AttachDevices(ObservableCollection<Device> devices, ObservableCollection<Device> visible,
        IReadOnlyList<BatchCommandDto> presets)
    {
        // Presets are stored without a change notification for BatchPresets, so they should be in
        // place before the view binds to them.
        _allDevices = devices;
        _visibleDevices = visible;
        BatchPresets = presets;

        // Selection state changes on the Device items themselves (IsSelected).
        devices.CollectionChanged += OnDevicesCollectionChanged;
        // Hooks the rows present now; rows added later are hooked in OnDevicesCollectionChanged.
        foreach (var d in devices) d.PropertyChanged += OnDevicePropertyChanged;
        // Filtering changes which selected rows are visible without touching any IsSelected, so
        // the counts must be refreshed here as well.
        visible.CollectionChanged += (_, _) => NotifySelectionChanged();
        // Publishes the counts for whatever is already selected at attach time.
        NotifySelectionChanged();
    }

    /// <summary>
    /// Keeps the IsSelected subscriptions in step with the full list's membership, adding handlers
    /// for new rows and removing them for rows that leave.
    /// </summary>
    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (Device d in e.OldItems) d.PropertyChanged -= OnDevicePropertyChanged;
        if (e.NewItems != null)
            foreach (Device d in e.NewItems) d.PropertyChanged += OnDevicePropertyChanged;
        NotifySelectionChanged();
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property change on a device is ignored; only selection affects the derived
        // counts.
        if (e.PropertyName == nameof(Device.IsSelected)) NotifySelectionChanged();
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HiddenSelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(TargetCount));
        OnPropertyChanged(nameof(CanRunBatch));
        OnPropertyChanged(nameof(CanOpenTestKit));
        OnPropertyChanged(nameof(CanInstallTestKit));
        OnPropertyChanged(nameof(TcSelectedCount));
        OnPropertyChanged(nameof(PlxSelectedCount));
        // SyncToolFamilyWithSelection may flip ToolFamilyIsPlx, which clears the tool list. The
        // raises after it let bindings read values for the family that ends up chosen.
        SyncToolFamilyWithSelection();
        OnPropertyChanged(nameof(CanChooseTc));
        OnPropertyChanged(nameof(CanChoosePlx));
        OnPropertyChanged(nameof(ToolTargetCount));
        OnPropertyChanged(nameof(ToolSelectionSummary));
        OnPropertyChanged(nameof(CanInstallTool));
    }

    [RelayCommand]
    private void SelectAllDevices()
    {
        // Touches only visible rows; rows hidden by filters keep their state, which
        // HiddenSelectedCount then reports.
        if (_visibleDevices == null) return;
        foreach (var d in _visibleDevices) d.IsSelected = true;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        if (_visibleDevices == null) return;
        foreach (var d in _visibleDevices) d.IsSelected = false;
    }

    /// <summary>
    /// "Seleziona apparecchi": every recognised device in the list is probed for SSH
    /// reachability, and exactly one reachable entry is kept per physical device.
    /// </summary>
    [RelayCommand]
    private async Task SelectAllUniqueAsync()
    {
        // Snapshot of the visible rows, so a filter change during the awaits cannot alter which
        // rows are probed or deselected.
        if (_visibleDevices == null || IsBusy) return;
        var visible = _visibleDevices.ToList();
        if (visible.Count == 0) { SetStatus("Nessun device in lista.", LogLevel.Info); return; }

        IsBusy = true;
        try
        {
            // The whole list is handed to SshHostResolver.Reachable with each probed device; it is
            // null when nothing is attached.
            var known = _allDevices?.ToList();
            // Unknown family means the fingerprint/protocols say nothing; don't waste probes on it.
            var eligible = visible.Where(d => d.Family != DeviceFamily.Unknown).ToList();
            // Example: 12 visible rows with 2 of Unknown family leave 10 eligible and unknown = 2.
            int unknown = visible.Count - eligible.Count;

            SetStatus($"Verifica raggiungibilità di {eligible.Count} dispositivi…", LogLevel.Info);
            var reachable = new HashSet<Device>();
            // At most 16 probes run at once; Reachable is synchronous, so each call runs through
            // Task.Run, and any non-null result counts as reachable.
            using (var sem = new SemaphoreSlim(16))
                await Task.WhenAll(eligible.Select(async d =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        // HashSet is not thread-safe, and probes can finish concurrently, so
                        // additions go through a lock.
                        if (await Task.Run(() => SshHostResolver.Reachable(d, known)) != null)
                            lock (reachable) reachable.Add(d);
                    }
                    finally { sem.Release(); }
                }));

            // Filters the eligible list rather than the set, so the order of the rows passed to
            // the collapse matches the visible order.
            var eligibleSet = eligible.Where(reachable.Contains).ToList();
            int unreachable = eligible.Count - eligibleSet.Count;

            // Logical devices only.
            var targets = DeviceIdentity.Collapse(eligibleSet);
            // Example: 8 reachable rows collapsing to 6 devices gives duplicates = 2.
            int duplicates = eligibleSet.Count - targets.Count;
            var winners = targets.ToHashSet();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Every visible row is reassigned, so Unknown, unreachable and duplicate rows are
                // deselected; rows hidden by filters are left as they were.
                foreach (var d in visible) d.IsSelected = winners.Contains(d);
            });

            // Only non-zero exclusion counts are named. With 6 selected, 2 duplicates, 1
            // unreachable and 2 unknown, the message lists all three, joined by commas.
            var parts = new List<string>();
            if (duplicates > 0) parts.Add($"{duplicates} righe dello stesso apparecchio");
            if (unreachable > 0) parts.Add($"{unreachable} non raggiungibili");
            if (unknown > 0) parts.Add($"{unknown} non riconosciuti");
            string msg = parts.Count == 0
                ? $"Selezionati {targets.Count} apparecchi."
                : $"Selezionati {targets.Count} apparecchi (esclusi: {string.Join(", ", parts)}).";
            SetStatus(msg);
            LogHub.Append("Jalvinex", msg);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DetectTestKitDevicesAsync()
    {
        // Unlike SelectAllUniqueAsync, this probes every visible row, Unknown family included, on
        // its own Ip at the Test-Kit port.
        if (_visibleDevices == null || IsBusy)
            return;
        var devices = _visibleDevices.ToList();
        if (devices.Count == 0)
        {
            SetStatus("Nessun device in lista.", LogLevel.Info);
            return;
        }

        IsBusy = true;
        try
        {
            using var sem = new SemaphoreSlim(16);
            var results = new Dictionary<Device, bool>();
            await Task.WhenAll(devices.Select(async d =>
            {
                await sem.WaitAsync();
                try
                {
                    bool open = await TcpProbe.IsPortOpenAsync(d.Ip, TestKitPort, TestKitProbeTimeout);
                    // Results arrive concurrently, so the shared dictionary is written under a
                    // lock.
                    lock (results) results[d] = open;
                }
                finally { sem.Release(); }
            }));

            // Counts answering rows, which can exceed the device count when one device answers on
            // several addresses.
            int addressesHit = results.Count(kv => kv.Value);
            // A device can answer the probe on several of its addresses; collapse so the count is devices.
            var keep = DeviceIdentity
                .Collapse(devices.Where(d => results.TryGetValue(d, out bool open) && open))
                .ToHashSet();
            // Example: 3 answering rows that collapse to 2 devices switch to the wording that
            // reports 2 devices and 3 answering addresses.
            string summary = keep.Count == addressesHit
                ? $"Test-Kit attivo su {keep.Count} device su {devices.Count}."
                : $"Test-Kit attivo su {keep.Count} apparecchi ({addressesHit} indirizzi che rispondono) su {devices.Count} righe.";
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The selection is replaced, not extended: every snapshot row that did not survive
                // the collapse is deselected.
                foreach (var d in devices)
                    d.IsSelected = keep.Contains(d);
                StatusMessage = summary;
            });
            LogHub.Append("Jalvinex", summary);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Apre una scheda del browser su https://&lt;hostname&gt;.local:9453 per OGNI apparecchio
    /// selezionato. Fire-and-forget; non tocca IsBusy.
    /// </summary>
    public void OpenTestKitForSelected()
    {
        // Works on collapsed targets, so each device opens one tab even when several of its rows
        // are selected.
        if (_visibleDevices == null)
            return;
        var selected = SelectedTargets();
        int opened = 0, skipped = 0;
        foreach (var d in selected)
        {
            // Name is the host part of the URL, with ".local" appended; rows with a blank or
            // missing name are counted as skipped.
            string host = d.Name?.Trim() ?? "";
            if (string.IsNullOrEmpty(host)) { skipped++; continue; }
            ExternalLauncher.OpenUrl($"https://{host}.local:{TestKitPort}");
            opened++;
        }
        string msg = skipped > 0
            ? $"Aperte {opened} schede Test-Kit ({skipped} device senza nome saltati)."
            : $"Aperte {opened} schede Test-Kit.";
        StatusMessage = msg;
        LogHub.Append("Jalvinex", msg);
    }

    /// <summary>
    /// Runs <see cref="BatchCommand"/> over SSH on EVERY selected device in
    /// parallel (capped at 8 in flight), filling <see cref="BatchResults"/>
    /// as each finishes. One failure never aborts the others.
    /// </summary>
    public async Task RunBatchAsync()
    {
        // Settings and command are read once, so every device in this run uses the same values
        // even if the fields change mid-run.
        SshSettingsViewModel? settings = SshSettings;
        if (settings == null || _visibleDevices == null)
            return;
        // Collapse to one entry per physical device: a user clicking a cell often
        // selects both the IP and the MAC row of the same device.
        List<Device> targets = SelectedTargets();
        string command = BatchCommand;
        // Returns with no status message when there is nothing to run.
        if (targets.Count == 0 || string.IsNullOrWhiteSpace(command))
            return;

        // Each row exists as Pending before any connection starts, so the grid lists every target
        // at once; the map lets each task find its own row.
        BatchResults.Clear();
        var map = new Dictionary<Device, BatchResult>();
        foreach (var d in targets)
        {
            var r = new BatchResult { DeviceName = d.Name, Ip = d.Ip, Status = BatchStatus.Pending };
            map[d] = r;
            BatchResults.Add(r);
        }

        IsBatchRunning = true;
        try
        {
            // At most 8 SSH sessions are in flight.
            using var sem = new SemaphoreSlim(8);
            await Task.WhenAll(targets.Select(async d =>
            {
                BatchResult r = map[d];
                await sem.WaitAsync();
                // Running is set only after the semaphore is acquired, so queued devices stay
                // Pending until their turn.
                await Dispatcher.UIThread.InvokeAsync(() => r.Status = BatchStatus.Running);
                try
                {
                    (bool ok, string output) = await Task.Run(() => RunOne(settings, d, command));
                    // RunOne blocks on SSH, so it runs through Task.Run; the result row is updated
                    // on the UI thread because BatchResults is bound.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        r.Output = output;
                        r.Status = ok ? BatchStatus.Ok : BatchStatus.Error;
                    });
                }
                finally { sem.Release(); }
            }));
        }
        finally { IsBatchRunning = false; }
    }

    /// <summary>
    /// Never throws: connect, auth or command failures come back as (false, message). One device's
    /// failure therefore cannot fault Task.WhenAll and stop the others.
    /// </summary>
    private static (bool Ok, string Output) RunOne(SshSettingsViewModel settings, Device device, string command)
    {
        try
        {
            using var client = settings.CreateSshClient(device);
            // Caps the connection attempt at 8 seconds, so an unreachable host does not hold one
            // of the 8 batch slots for long.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
            client.Connect();
            var result = client.RunCommand(command);
            // Standard output is preferred; stderr is reported only when stdout is blank.
            string output = string.IsNullOrWhiteSpace(result.Result) ? result.Error : result.Result;
            // Success is judged by exit status alone, so a command that prints errors but exits 0
            // still counts as Ok.
            bool ok = result.ExitStatus == 0;
            client.Disconnect();
            return (ok, output.Trim());
        }
        catch (Exception ex)
        {
            return (false, "SSH error: " + ex.Message);
        }
    }

    /// <summary>
    /// Deploys the Test-Kit to each selected target (four at a time) and
    /// collects every device's output into the System tab and the log hub.
    /// </summary>
    public async Task InstallTestKitForSelectedAsync()
    {
        // Unlike RunBatchAsync, missing settings or an empty selection are reported in the status
        // bar.
        if (_visibleDevices == null || IsBusy)
            return;
        SshSettingsViewModel? settings = SshSettings;
        if (settings == null)
        {
            SetStatus("SSH non configurato.");
            return;
        }
        List<Device> targets = SelectedTargets();
        if (targets.Count == 0)
        {
            SetStatus("Nessun device selezionato.");
            return;
        }

        IsBusy = true;
        string startMsg = $"Installazione Test-Kit su {targets.Count} device… (può richiedere alcuni minuti)";
        StatusMessage = startMsg;
        LogHub.Append("Jalvinex", startMsg);
        // Cleared before the run, so the System tab never mixes output from two installs.
        SystemOutput = "";
        try
        {
            var sb = new StringBuilder();
            int okCount = 0;
            // Per-device progress goes to the status bar; results are collected under
            // a lock: with 4 parallel deploys the per-device outputs would interleave.
            // The full per-device output is in the System tab's console and the log
            // hub afterwards.
            var gate = new object();
            // Four deploys run at once.
            using var sem = new SemaphoreSlim(4);
            await Task.WhenAll(targets.Select(async d =>
            {
                // Each deploy's progress callback posts to the UI thread with the device name as
                // prefix; with parallel deploys the status bar shows whichever device reported
                // last.
                await sem.WaitAsync();
                try
                {
                    (bool ok, string log) = await TestKitDeployer.DeployAsync(d, settings,
                        msg => Dispatcher.UIThread.Post(() => StatusMessage = $"[{d.Name}] {msg}"));
                    // okCount and the builder are shared across the parallel tasks; the lock also
                    // keeps each device's header, log and blank line together as one block.
                    lock (gate)
                    {
                        if (ok) okCount++;
                        sb.AppendLine($"=== {d.Name} ({d.Ip}) — {(ok ? "OK" : "FALLITO")} ===");
                        sb.AppendLine(log);
                        sb.AppendLine();
                    }
                }
                finally { sem.Release(); }
            }));
            // TrimEnd drops the blank line after the last block; the summary reads like 3/4 when
            // one of four devices failed.
            string aggregated = sb.ToString().TrimEnd();
            string summary = $"Test-Kit installato su {okCount}/{targets.Count} device.";
            // Both fields are set once, after every deploy has finished.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SystemOutput = aggregated;
                StatusMessage = summary;
            });
            // Aggregated detail + move-on summary.
            LogHub.Append("Jalvinex", aggregated);
            LogHub.Append("Jalvinex", summary);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ProgramSerialNumberAsync()
    {
        // A blank serial, or another job still running, does nothing, and no status message is
        // shown: RunSshAsync would clear that job's IsBusy.
        if (string.IsNullOrWhiteSpace(SerialNumber) || IsBusy) return;
        (string result, LogLevel level) = await RunSshAsync($"set-serial-number {ShellQuote(SerialNumber)}");
        // The level comes from RunSshAsync: a warning when no device or settings exist, an error
        // only when SSH threw.
        SetStatus(result, level);
    }

    [RelayCommand]
    private async Task ActivateJalvinexPortalAsync()
    {
        // The two systemctl commands are joined with ';', so start runs even if enable fails, and
        // only the combined output is reported.
        if (IsBusy) return;
        (string result, LogLevel level) = await RunSshAsync("systemctl enable jalvinex-portal; systemctl start jalvinex-portal");
        SetStatus(result, level);
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so ab'c becomes 'ab'\''c' and the shell receives it as one literal argument.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>Returns (output, level): warning when nothing was selected, error on SSH failure.</summary>
    private async Task<(string Output, LogLevel Level)> RunSshAsync(string command)
    {
        // Acts on the focused device, not on the selection; both warning returns happen before
        // IsBusy is set.
        if (_device == null) return ("No device selected.", LogLevel.Warning);
        SshSettingsViewModel? settings = SshSettings;
        if (settings == null) return ("SSH not configured.", LogLevel.Warning);
        // Local copy, so a ClearDevice during the await cannot change the device the background
        // task uses.
        Device device = _device;

        IsBusy = true;
        string result = "";
        bool failed = false;
        await Task.Run(() =>
        {
            try
            {
                // Unlike RunOne, no connection timeout is set here, so the client's own default
                // applies.
                using var client = settings.CreateSshClient(device);
                client.Connect();
                var cmd = client.RunCommand(command);
                // Same stdout-then-stderr fallback as RunOne, but the exit status is not read, so
                // a failing command still returns LogLevel.Info.
                result = string.IsNullOrWhiteSpace(cmd.Result) ? cmd.Error : cmd.Result;
                client.Disconnect();
            }
            catch (Exception ex) { result = "SSH error: " + ex.Message; failed = true; }
        });
        // Exceptions are caught inside the task, so this line is reached after both success and
        // failure.
        IsBusy = false;
        return (result.Trim(), failed ? LogLevel.Error : LogLevel.Info);
    }

    /// <summary>
    /// Attached to log entries from SetStatus; null while no device is focused.
    /// </summary>
    private string? DeviceLabel => _device == null ? null : $"{_device.Name} {_device.Ip}";
    /// <summary>
    /// Logs at once and posts the status to the UI thread, so worker-thread code can call it.
    /// </summary>
    private void SetStatus(string msg, LogLevel level = LogLevel.Info)
    {
        LogHub.Append("Jalvinex", msg, level, DeviceLabel);
        Dispatcher.UIThread.InvokeAsync(() => StatusMessage = msg);
    }

    /// <summary>
    /// Generated hook for IsBusy; these flags are computed properties that read it, so nothing else
    /// would tell the view they changed.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInstallTestKit));
        OnPropertyChanged(nameof(CanRefreshToolList));
        OnPropertyChanged(nameof(CanDownloadTool));
        OnPropertyChanged(nameof(CanInstallTool));
        OnPropertyChanged(nameof(CanChooseTc));
        OnPropertyChanged(nameof(CanChoosePlx));
    }

    /// <summary>
    /// A preset with an empty command leaves BatchCommand as it is; later edits to BatchCommand do
    /// not clear the chosen preset.
    /// </summary>
    partial void OnSelectedPresetChanged(BatchCommandDto? value)
    {
        if (value != null && !string.IsNullOrEmpty(value.Command))
            BatchCommand = value.Command;
    }

    // --- Software bag (Jalvinex tab) ---

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ToolRemoteDir), nameof(ToolFamilyName),
         nameof(ToolSelectionSummary), nameof(ToolTargetCount), nameof(CanInstallTool))]
    private bool _toolFamilyIsPlx;

    /// <summary>
    /// false selects the TC folder and name, true the PLX ones; the path is the folder listed and
    /// downloaded from on the repository.
    /// </summary>
    public string ToolRemoteDir => ToolFamilyIsPlx ? "/Linux/PLXxxx/Tools/" : "/Linux/TCxxx-A-Px/Tools/";
    public string ToolFamilyName => ToolFamilyIsPlx ? "PLX" : "TC";

    /// <summary>
    /// Keeps only collapsed targets of the chosen family, so devices of any other family, Unknown
    /// included, never receive a tool.
    /// </summary>
    private List<Device> ToolTargets() =>
        SelectedTargets().Where(d => ToolFamilyIsPlx
            ? d.Family == DeviceFamily.PLX
            : d.Family == DeviceFamily.TouchController).ToList();

    public int ToolTargetCount => ToolTargets().Count;

    public string ToolSelectionSummary
    {
        get
        {
            // Example: 5 targets of which 3 are PLX, with PLX chosen, reports 3 of 5 and says the
            // other 2 are ignored.
            int selected = TargetCount;
            int matching = ToolTargetCount;
            if (selected == 0) return "Nessun apparecchio selezionato.";
            if (matching != selected)
                return $"{matching} di {selected} apparecchi selezionati sono {ToolFamilyName}: gli altri {selected - matching} vengono ignorati.";
            return $"{matching} apparecchi {ToolFamilyName} selezionati.";
        }
    }

    public int TcSelectedCount => SelectedTargets().Count(d => d.Family == DeviceFamily.TouchController);
    public int PlxSelectedCount => SelectedTargets().Count(d => d.Family == DeviceFamily.PLX);
    /// <summary>
    /// These gate the family toggles; a family with no selected devices cannot be chosen.
    /// </summary>
    public bool CanChooseTc => !IsBusy && TcSelectedCount > 0;
    public bool CanChoosePlx => !IsBusy && PlxSelectedCount > 0;

    /// <summary>
    /// Example: TC chosen with 0 TC and 2 PLX selected switches to PLX. With devices of both
    /// families selected, or none, the current family stays.
    /// </summary>
    private void SyncToolFamilyWithSelection()
    {
        // Follow the selection, but only switch away from the current family
        // when it has no selected devices and the other family has some.
        if (!ToolFamilyIsPlx && TcSelectedCount == 0 && PlxSelectedCount > 0)
            ToolFamilyIsPlx = true;
        else if (ToolFamilyIsPlx && PlxSelectedCount == 0 && TcSelectedCount > 0)
            ToolFamilyIsPlx = false;
    }

    /// <summary>
    /// The listed packages belong to the old family's folder, so they are dropped and the user must
    /// refresh the list for the new folder.
    /// </summary>
    partial void OnToolFamilyIsPlxChanged(bool value)
    {
        ToolArtifacts.Clear();
        SelectedToolArtifact = null;
        ToolStatus = "Premi «Aggiorna elenco».";
    }

    public ObservableCollection<RemoteArtifact> ToolArtifacts { get; } = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanInstallTool), nameof(CanDownloadTool))]
    private RemoteArtifact? _selectedToolArtifact;
    [ObservableProperty] private string _toolStatus = "Premi «Aggiorna elenco».";

    public bool CanRefreshToolList => !IsBusy;
    public bool CanDownloadTool => !IsBusy && SelectedToolArtifact != null;
    /// <summary>
    /// Needs a picked package and at least one selected device of the chosen family, not just any
    /// selection.
    /// </summary>
    public bool CanInstallTool => !IsBusy && SelectedToolArtifact != null && ToolTargetCount > 0;

    [RelayCommand]
    private async Task RefreshToolListAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            ToolStatus = "Lettura di " + ToolRemoteDir + "…";
            // Captured before the await, so the result can be checked against the family that is
            // current when the listing returns.
            string dir = ToolRemoteDir;
            (bool ok, var artifacts, string error) =
                await JalvinexFtpRepo.ListAsync(dir);
            // The family changed while the folder was read: its list was already cleared, and the
            // old folder's packages are not shown under the new family.
            if (dir != ToolRemoteDir) return;
            // The old list goes before the outcome is known, so a failed read leaves an empty list
            // and no selection.
            ToolArtifacts.Clear();
            SelectedToolArtifact = null;
            if (!ok)
            {
                ToolStatus = "Elenco non disponibile.";
                SetStatus("Repository non raggiungibile: " + error, LogLevel.Error);
                return;
            }
            foreach (var a in artifacts) ToolArtifacts.Add(a);
            // Picks the first package, or null when the folder is empty.
            SelectedToolArtifact = ToolArtifacts.FirstOrDefault();
            ToolStatus = artifacts.Count == 0
                ? "Nessun pacchetto pubblicato in questa cartella."
                : $"{artifacts.Count} pacchetti disponibili.";
            LogHub.Append("Jalvinex", $"{dir}: {artifacts.Count} pacchetti.");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DownloadToolAsync()
    {
        // Captured before the await, so the download and its messages refer to the package picked
        // when the command started.
        RemoteArtifact? art = SelectedToolArtifact;
        if (art == null || IsBusy) return;
        IsBusy = true;
        try
        {
            (bool ok, string localPath, bool cached, string error) =
                await JalvinexFtpRepo.EnsureLocalAsync(ToolRemoteDir, art,
                    m => Dispatcher.UIThread.Post(() => ToolStatus = m));
            // Download progress goes to ToolStatus through the dispatcher; cached reports that a
            // local copy already existed.
            if (!ok)
            {
                ToolStatus = "Download non riuscito.";
                SetStatus($"Download di {art.Name} non riuscito: {error}", LogLevel.Error);
                return;
            }
            ToolStatus = cached ? "Già presente in cache." : "Scaricato in cache.";
            SetStatus($"{art.Name}: {(cached ? "già in cache" : "scaricato")} in {localPath}", LogLevel.Success);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Ensures the picked package is cached locally (progress on the status
    /// bar), then pushes it to the selected targets that match the family
    /// (others are skipped). Bounded parallelism; one failure never stops the
    /// rest — every remote output is kept in the activity log.
    /// </summary>
    public async Task InstallToolForSelectedAsync()
    {
        // Checks run in this order: busy, settings, package, targets. A missing package returns
        // without any message.
        if (IsBusy) return;
        SshSettingsViewModel? settings = SshSettings;
        if (settings == null)
        {
            SetStatus("SSH non configurato.", LogLevel.Error);
            return;
        }
        RemoteArtifact? art = SelectedToolArtifact;
        if (art == null) return;
        // Only selected devices of the chosen family are targets; the rest are left out.
        List<Device> targets = ToolTargets();
        if (targets.Count == 0)
        {
            SetStatus($"Nessun apparecchio {ToolFamilyName} selezionato.", LogLevel.Warning);
            return;
        }

        IsBusy = true;
        SystemOutput = "";
        try
        {
            (bool ok, string localPath, bool cached, string error) =
                await JalvinexFtpRepo.EnsureLocalAsync(ToolRemoteDir, art,
                    m => Dispatcher.UIThread.Post(() => StatusMessage = m));
            // The package is cached before any device is contacted, so a failed download stops the
            // install with no device touched.
            if (!ok)
            {
                SetStatus($"Download di {art.Name} non riuscito: {error}", LogLevel.Error);
                return;
            }
            LogHub.Append("Jalvinex", $"{art.Name}: {(cached ? "già in cache" : "scaricato")} ({localPath}).");

            string startMsg = $"Installazione di {art.Name} su {targets.Count} apparecchi {ToolFamilyName}…";
            StatusMessage = startMsg;
            LogHub.Append("Jalvinex", startMsg);

            // Same streaming pattern as the Test-Kit install: per-device progress
            // goes to the status bar, results are collected under a lock; the full
            // per-device output is in the System tab's console.
            var sb = new StringBuilder();
            int okCount = 0;
            var gate = new object();
            // Four deploys run at once; each gets the local path from the caching step.
            using var sem = new SemaphoreSlim(4);
            await Task.WhenAll(targets.Select(async d =>
            {
                // Each task waits its turn, then passes a progress callback that prefixes device
                // messages with the device name.
                await sem.WaitAsync();
                try
                {
                    (bool deployOk, string log) = await TcToolsDeployer.DeployAsync(
                        d, settings, localPath,
                        msg => Dispatcher.UIThread.Post(() => StatusMessage = $"[{d.Name}] {msg}"));
                    // okCount and the builder are shared, so each device's result block is
                    // appended under the lock.
                    lock (gate)
                    {
                        if (deployOk) okCount++;
                        sb.AppendLine($"=== {d.Name} ({d.Ip}) — {(deployOk ? "OK" : "FALLITO")} ===");
                        sb.AppendLine(log);
                        sb.AppendLine();
                    }
                }
                finally { sem.Release(); }
            }));
            string aggregated = sb.ToString().TrimEnd();
            // The targets reboot after the install.
            string summary = $"{art.Name}: installato su {okCount}/{targets.Count} apparecchi, in riavvio.";
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SystemOutput = aggregated;
                StatusMessage = summary;
            });
            LogHub.Append("Jalvinex", aggregated);
            // Logged as Success only when every target succeeded; 3/4 is logged as Error.
            LogHub.Append("Jalvinex", summary, okCount == targets.Count ? LogLevel.Success : LogLevel.Error);
        }
        finally { IsBusy = false; }
    }
}
