using System;

namespace DeviceFinder2.Services;

/// <summary>
/// One reading of a device's metrics, with the local time it was taken.
/// </summary>
public sealed record MetricSample(DateTime Time, DeviceMetrics Metrics);
