using System;

namespace DeviceFinder2.Services;

/// <summary>
/// One CSV recording on disk, as the clean-up tab lists it. It is a VIEW over a
/// file — nothing here is persisted.
/// </summary>
public sealed class MetricsFileInfo
{
    /// <summary>Full path of the .csv.</summary>
    public required string Path { get; init; }

    /// <summary>File name alone, for the list.</summary>
    public required string FileName { get; init; }

    /// <summary>Device MAC read back out of the file name, normalised.</summary>
    public required string Mac { get; init; }

    /// <summary>Size in bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Last write time.</summary>
    public required DateTime LastWrite { get; init; }

    /// <summary>Kept current by the owning list — whether the device is on-screen right now.</summary>
    public bool DeviceOnline { get; set; }

    /// <summary>Kept current by the owning list — whether the file is being written right now.</summary>
    public bool IsRecording { get; set; }

    /// <summary>Human size, through the same helper the metrics page uses.</summary>
    public string SizeText => DeviceMetrics.FormatBytes(SizeBytes);

    /// <summary>Date and time of last write, locale-free.</summary>
    public string LastWriteText => LastWrite.ToString("yyyy-MM-dd HH:mm");

    /// <summary>What the file is doing right now.</summary>
    public string StatusText => IsRecording ? "recording" : DeviceOnline ? "on the network" : "not seen";

    /// <summary>
    /// A recording is never deletable while it is being written: the recorder
    /// keeps the handle open and the delete would throw under it. The button is
    /// disabled, not errored, because the situation is expected.
    /// </summary>
    public bool CanDelete => !IsRecording;
}
