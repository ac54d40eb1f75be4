using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DeviceFinder2.Services;

namespace DeviceFinder2.Models;

/// <summary>The network settings a device reports and accepts back by its MAC.</summary>
public sealed record NetworkConfig(string Interface, string Ip, string Subnet, string Gateway, string Dns, bool Dhcp);

/// <summary>What the "rec" marker of a row shows.</summary>
public enum RecordingState { Off, Recording, Waiting }

/// <summary>
/// One device row: one reply address of one device (a device answering on two networks is two rows,
/// collapsed by <see cref="DeviceIdentity"/> where an action must reach each device once).
/// </summary>
public partial class Device : ObservableObject
{
    [ObservableProperty] private string _name = "";
    /// <summary>The address the device answered from, the one every connection goes to.</summary>
    [ObservableProperty] private string _ip = "";
    [ObservableProperty] private string _mac = "";
    [ObservableProperty] private string _serialNumber = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTcOrPlx))] private DeviceFamily _family;
    [ObservableProperty] private string _os = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RtcText))] private DateTime? _rtc;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiskText), nameof(WriteText), nameof(EmmcText), nameof(RamText))]
    private DeviceMetrics _metrics = DeviceMetrics.Empty;
    [ObservableProperty] private NetworkConfig _network = new("", "", "", "", "", false);
    [ObservableProperty] private bool _dhcpFromDevice = true;
    [ObservableProperty] private bool _dip3Dhcp;
    [ObservableProperty] private bool _ethCheckMode;
    [ObservableProperty] private bool _rebootRequired;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAnomaly))]
    private IReadOnlyList<string> _anomalyMessages = Array.Empty<string>();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RecordingStatus))]
    private bool _isRecording;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RecordingStatus))]
    private RecordingState _recordingState;

    /// <summary>Local time of the last reply; the scan uses it to drop a device that went away.</summary>
    public DateTime LastSeen { get; set; }

    public bool IsTcOrPlx => Family is DeviceFamily.TouchController or DeviceFamily.PLX;
    public bool HasAnomaly => AnomalyMessages.Count > 0;

    public string RtcText => Rtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "–";
    public string DiskText => DeviceMetrics.FormatBytes(Metrics.DiskFreeBytes);
    public string WriteText => DeviceMetrics.FormatRate(Metrics.DiskWriteBytesPerSec);
    public string EmmcText => Metrics.EmmcLifetimePercent is { } p ? p + "%" : "–";
    public string RamText => DeviceMetrics.FormatBytes(Metrics.RamFreeBytes);

    public string RecordingStatus => RecordingState switch
    {
        RecordingState.Recording => "Metrics recording",
        RecordingState.Waiting   => "Metrics recording: waiting for the device to answer",
        _                        => "",
    };

    /// <summary>Copies a fresh reply of the same device into this row.</summary>
    public void UpdateFrom(Device reply)
    {
        Name = reply.Name;
        SerialNumber = reply.SerialNumber;
        Family = reply.Family;
        Os = reply.Os;
        Rtc = reply.Rtc;
        Metrics = reply.Metrics;
        Network = reply.Network;
        DhcpFromDevice = reply.DhcpFromDevice;
        Dip3Dhcp = reply.Dip3Dhcp;
        EthCheckMode = reply.EthCheckMode;
        RebootRequired = reply.RebootRequired;
        AnomalyMessages = reply.AnomalyMessages;
        LastSeen = reply.LastSeen;
    }
}
