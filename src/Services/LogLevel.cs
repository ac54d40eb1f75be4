namespace DeviceFinder2.Services;

/// <summary>Severity of a log line; Debug is what <see cref="DiagLog"/> writes.</summary>
public enum LogLevel { Debug, Info, Success, Warning, Error }

/// <summary>Diagnostic lines: into the log hub (and its file) under <see cref="LogHub.DiagSource"/>.</summary>
public static class DiagLog
{
    public static void Write(string message) => LogHub.Append(LogHub.DiagSource, message, LogLevel.Debug);
}
