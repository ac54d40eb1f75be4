using DeviceFinder2.Services;

namespace DeviceFinder2.Models;

/// <summary>One package in the FTP repository: name, size in bytes and last change.</summary>
public sealed record RemoteArtifact(string Name, long Size, DateTime? Modified)
{
    public string Details => Modified is { } m
        ? $"{DeviceMetrics.FormatBytes(Size)} · {m:yyyy-MM-dd HH:mm}"
        : DeviceMetrics.FormatBytes(Size);
}
