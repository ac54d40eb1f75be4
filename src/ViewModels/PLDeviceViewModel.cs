/*
 * Feeds the device panel for the single selected device. SetDevice moves the PropertyChanged
 * subscription from the old device to the new one, reloads the network form and rebuilds the
 * action and status button rows from the device's family. OnDevicePropertyChanged then keeps the
 * panel in step with later device changes. The network form is compared with the _loadedNetwork
 * snapshot to decide IsIpConfigModified. Wink and network writes go through the discovery service
 * by MAC, while VNC switches and other commands run over SSH on a background task. Every outcome
 * goes to LogHub and to the status line, which is set on the UI thread.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Models;
using DeviceFinder2.Services;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// The device panel: information, Wink, metrics button, network configuration (written back to
/// the device by its MAC), the family's action buttons and VNC switches. Results go to the
/// status bar and the log.
/// </summary>
public partial class PLDeviceViewModel : ViewModelBase
{
    /// <summary>
    /// Shown on the Wink button by default, and restored once a wink request returns.
    /// </summary>
    private const string WinkTip = "Make the device blink; press again to stop";

    private readonly SshSettingsViewModel _settings;
    private readonly NetworkDiscoveryService _discovery;
    /// <summary>
    /// The device network the form was last loaded from or rebased on; edits are measured against
    /// it.
    /// </summary>
    private NetworkConfig _loadedNetwork = new("", "", "", "", "", false);

    /// <summary>A client executable was not found: tool name, download page, bundled installer.</summary>
    public event Action<string, string, string>? ToolNotInstalled;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _busyActionText = WinkTip;
    [ObservableProperty] private bool _rebootRequired;

    /// <summary>
    /// Each form field also raises IsIpConfigModified, so controls bound to it update as the user
    /// types.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private string _interfaceName = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private string _ipAddress = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private string _subnet = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private string _gateway = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private string _dns = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIpConfigModified))] private bool _dhcpEnabled;

    public PLDeviceViewModel(SshSettingsViewModel settings, NetworkDiscoveryService discovery)
    {
        _settings = settings;
        _discovery = discovery;
        // Turning metrics on or off changes CanOpenMetrics and FindRowSpan, so the three metrics
        // properties are re-raised.
        _settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SshSettingsViewModel.MetricsEnabled)) RaiseMetrics();
        };
    }

    public Device? CurrentDevice { get; private set; }

    public string DeviceName => CurrentDevice?.Name ?? "";
    public string DeviceIp => CurrentDevice?.Ip ?? "";
    public string DeviceMac => CurrentDevice?.Mac ?? "";
    public string DeviceSerial => CurrentDevice?.SerialNumber ?? "";

    public bool RebootRequiredBadge => CurrentDevice?.RebootRequired == true;
    public string RebootRequiredText => "Reboot required to apply the network settings";

    public bool CanOpenMetrics => CurrentDevice != null && _settings.MetricsEnabled;
    public string MetricsButtonText => CurrentDevice?.IsRecording == true ? "● Metrics (recording)" : "Metrics";
    /// <summary>
    /// The Find button takes two rows when no Metrics button can be shown, and one row otherwise.
    /// </summary>
    public int FindRowSpan => CanOpenMetrics ? 1 : 2;

    public bool IsEthCheckMode => CurrentDevice?.EthCheckMode == true;
    /// <summary>
    /// With no device this is true, so the text reads "set by the device".
    /// </summary>
    public bool DhcpFromDevice => CurrentDevice?.DhcpFromDevice ?? true;
    public string DhcpSourceText => DhcpFromDevice ? "DHCP set by the device" : "DHCP set by DIP switch 3";
    public bool Dip3Dhcp => CurrentDevice?.Dip3Dhcp == true;

    /// <summary>
    /// Always false with no device; otherwise it compares the trimmed form values from
    /// EditedNetwork with the loaded snapshot.
    /// </summary>
    public bool IsIpConfigModified => CurrentDevice != null && EditedNetwork() != _loadedNetwork;

    public IReadOnlyList<ButtonRow> UiRows { get; private set; } = Array.Empty<ButtonRow>();
    public IReadOnlyList<ButtonRow> StatusRows { get; private set; } = Array.Empty<ButtonRow>();
    public bool HasActionRows => UiRows.Count > 0;
    public bool HasStatusRows => StatusRows.Count > 0;
    public string ActionsHeader => Family?.ActionsHeader ?? "";
    public string StatusHeader => Family?.StatusHeader ?? "";
    public bool IsVncSupported => Family?.SupportsVnc == true;

    public double ButtonHeight => 45;
    public double IconSize => 20;

    /// <summary>The address SSH and the action placeholders use for the current device.</summary>
    public string EffectiveHost => CurrentDevice is { } d ? SshHostResolver.Resolve(d, null, _settings.KnownDevices) : "";

    private FamilyConfig? Family => CurrentDevice is { } d ? SshSettingsViewModel.FamilyFor(d) : null;

    public void SetDevice(Device? device)
    {
        // The old device is unsubscribed first, so its later changes no longer reach this panel.
        if (CurrentDevice != null) CurrentDevice.PropertyChanged -= OnDevicePropertyChanged;
        CurrentDevice = device;
        if (device != null) device.PropertyChanged += OnDevicePropertyChanged;
        LoadNetwork();
        RebootRequired = device?.RebootRequired == true;
        StatusMessage = "";

        // A device whose family families.json does not list has no buttons.
        var family = Family;
        // A factory exists only when both device and family exist, which is why family! below is
        // not null.
        var factory = device is null || family is null ? null : new DeviceActionFactory(this, device);
        UiRows = factory is null ? Array.Empty<ButtonRow>() : Rows(factory, family!.Actions, family.ButtonColumns);
        StatusRows = factory is null ? Array.Empty<ButtonRow>() : Rows(factory, family!.Status, family.ButtonColumns);
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Packs buttons into rows of `columns`. A full-width button first flushes the partial row,
    /// then takes a row of its own. With 3 columns and buttons A, B, F (full width), C, D, E, G,
    /// the rows are [A,B], [F], [C,D,E], [G]. A columns value of 0 or less becomes 1.
    /// </summary>
    private static List<ButtonRow> Rows(DeviceActionFactory factory, List<ButtonConfig> buttons, int buttonColumns)
    {
        var rows = new List<ButtonRow>();
        var pending = new List<DeviceActionButton>();
        int columns = Math.Max(1, buttonColumns);
        void Flush()
        {
            // The list is copied because pending is cleared and reused for the next row.
            if (pending.Count > 0) rows.Add(new NormalButtonRow(pending.ToList(), columns));
            pending.Clear();
        }
        foreach (var cfg in buttons)
        {
            var button = factory.Build(cfg);
            if (button.FullWidth) { Flush(); rows.Add(new FullWidthButtonRow(button)); continue; }
            pending.Add(button);
            if (pending.Count == columns) Flush();
        }
        Flush();
        return rows;
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // When the user has edited the form, the edits stay and only the snapshot moves to the
            // device's new network, so IsIpConfigModified is recomputed against it.
            case nameof(Device.Network):
                // Edits in progress are kept; an untouched form follows the device.
                if (!IsIpConfigModified) LoadNetwork();
                else _loadedNetwork = CurrentDevice!.Network;
                OnPropertyChanged(nameof(IsIpConfigModified));
                break;
            case nameof(Device.RebootRequired):
                RebootRequired = CurrentDevice?.RebootRequired == true;
                OnPropertyChanged(nameof(RebootRequiredBadge));
                break;
            case nameof(Device.IsRecording):
                RaiseMetrics();
                break;
            case nameof(Device.SerialNumber) or nameof(Device.Name) or nameof(Device.EthCheckMode)
                or nameof(Device.DhcpFromDevice) or nameof(Device.Dip3Dhcp):
                OnPropertyChanged(string.Empty);
                break;
        }
    }

    private void RaiseMetrics()
    {
        OnPropertyChanged(nameof(CanOpenMetrics));
        OnPropertyChanged(nameof(MetricsButtonText));
        OnPropertyChanged(nameof(FindRowSpan));
    }

    /// <summary>
    /// With no device the form is blanked and DHCP is off; each assignment raises
    /// IsIpConfigModified.
    /// </summary>
    private void LoadNetwork()
    {
        _loadedNetwork = CurrentDevice?.Network ?? new NetworkConfig("", "", "", "", "", false);
        InterfaceName = _loadedNetwork.Interface;
        IpAddress = _loadedNetwork.Ip;
        Subnet = _loadedNetwork.Subnet;
        Gateway = _loadedNetwork.Gateway;
        Dns = _loadedNetwork.Dns;
        DhcpEnabled = _loadedNetwork.Dhcp;
    }

    private NetworkConfig EditedNetwork() =>
        new(InterfaceName.Trim(), IpAddress.Trim(), Subnet.Trim(), Gateway.Trim(), Dns.Trim(), DhcpEnabled);

    [RelayCommand]
    private async Task ToggleDiscoveryBlinkAsync()
    {
        // The button text shows a waiting message while the request is pending.
        if (CurrentDevice is not { } device) return;
        BusyActionText = "Waiting for the device…";
        var blinking = await _discovery.ToggleBlinkAsync(device.Mac);
        BusyActionText = WinkTip;
        // Null means the device did not answer; otherwise the value is the new blink state.
        if (blinking is null)
            SetStatus($"{device.Name} did not answer the wink.", LogLevel.Warning);
        else
            SetStatus(blinking.Value ? $"{device.Name} is blinking." : $"{device.Name} stopped blinking.", LogLevel.Info);
    }

    [RelayCommand]
    private async Task WriteIpConfigAsync()
    {
        // Does nothing when the form is unchanged. The snapshot is not touched here; it moves only
        // when the device's Network property changes.
        if (CurrentDevice is not { } device || !IsIpConfigModified) return;
        var net = EditedNetwork();
        if (await _discovery.WriteNetworkConfigAsync(device.Mac, net))
            SetStatus($"Network settings written to {device.Name} ({net.Ip}).", LogLevel.Success);
        else
            SetStatus($"{device.Name} did not accept the network settings.", LogLevel.Error);
    }

    [RelayCommand]
    private Task EnableVncAsync() => RunSshCommandPublicAsync("systemctl enable --now vncserver.service");

    [RelayCommand]
    private Task DisableVncAsync() => RunSshCommandPublicAsync("systemctl disable --now vncserver.service");

    public void SetStatusPublic(string message) => SetStatus(message, LogLevel.Warning);

    private void SetStatus(string message, LogLevel level)
    {
        var d = CurrentDevice;
        LogHub.Append("Device", message, level, d is null ? null : $"{d.Name} {d.Ip}");
        // Posted to the UI thread, so this method can be called from any thread.
        Dispatcher.UIThread.Post(() => StatusMessage = message);
    }

    /// <summary>Runs one command on the current device; its output (or the SSH error) goes to the status line and log.</summary>
    public async Task RunSshCommandPublicAsync(string command)
    {
        if (CurrentDevice is not { } device) return;
        // Connecting and running the command happen on the thread pool; any exception becomes a
        // failed result with an "SSH error:" prefix.
        var (ok, output) = await Task.Run(() =>
        {
            try
            {
                using var client = _settings.CreateSshClient(device);
                client.Connect();
                var cmd = client.RunCommand(command);
                client.Disconnect();
                // Standard output is used unless it is blank, in which case standard error is
                // used.
                var text = (string.IsNullOrWhiteSpace(cmd.Result) ? cmd.Error : cmd.Result).Trim();
                return (cmd.ExitStatus == 0, text);
            }
            catch (Exception ex) { return (false, "SSH error: " + ex.Message); }
        });
        // The status line shows only the first line of output, while the log gets all of it. Empty
        // output falls back to "Done." or "Failed." according to the exit status.
        var first = output.Split('\n')[0];
        LogHub.Append("Device", $"$ {command}\n{output}", ok ? LogLevel.Success : LogLevel.Error, $"{device.Name} {device.Ip}");
        Dispatcher.UIThread.Post(() => StatusMessage = first.Length > 0 ? first : ok ? "Done." : "Failed.");
    }

    public void LaunchSshClientForCurrentDevice() => LaunchClient("SSH client", _settings.SshClient, "https://www.openssh.com/");
    public void LaunchSftpClientForCurrentDevice() => LaunchClient("SFTP client", _settings.SftpClient, "https://www.openssh.com/");
    public void LaunchVncClientForCurrentDevice() => LaunchClient("VNC viewer", _settings.VncClient, "https://tigervnc.org/");

    private void LaunchClient(string toolName, SshClientConfig client, string url)
    {
        if (CurrentDevice is not { } device) return;
        // If no executable is found, ToolNotInstalled is raised with the download page and an
        // empty installer path.
        var exe = FindExecutable(client.Executable);
        if (exe is null)
        {
            SetStatus($"{toolName} not found: {client.Executable}", LogLevel.Warning);
            ToolNotInstalled?.Invoke(toolName, url, "");
            return;
        }
        var creds = _settings.ResolveCredentials(SshSettingsViewModel.FamilyFor(device)?.Credentials);
        // Key arguments are used when a key file is set, otherwise password arguments; each
        // placeholder is replaced, and a null credential becomes an empty string.
        var args = (creds.KeyFilePath is null ? client.PasswordArgs : client.KeyArgs)
            .Replace("{user}", creds.Username ?? "")
            .Replace("{host}", EffectiveHost)
            .Replace("{key}", creds.KeyFilePath ?? "")
            .Replace("{password}", creds.Password ?? "");
        ExternalLauncher.OpenProcess(exe, args);
        SetStatus($"{toolName} started for {device.Name}.", LogLevel.Info);
    }

    /// <summary>The configured path, else the bundled tools folder, else PATH; null when none has it.</summary>
    private static string? FindExecutable(string configured)
    {
        // A rooted path is only checked as given. Otherwise each name is tried in the bundled
        // tools folder, then in each PATH entry in order, and the first existing file wins. On
        // Windows, "ssh" checks tools/ssh.exe, then tools/ssh, then each PATH folder the same way.
        if (string.IsNullOrWhiteSpace(configured)) return null;
        if (Path.IsPathRooted(configured)) return File.Exists(configured) ? configured : null;
        var names = OperatingSystem.IsWindows() && !configured.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? new[] { configured + ".exe", configured } : new[] { configured };
        var dirs = new[] { Path.Combine(AppContext.BaseDirectory, "tools") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return dirs.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }
}
