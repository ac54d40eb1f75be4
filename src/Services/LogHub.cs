using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DeviceFinder2.Services;

/// <summary>
/// The persistent text log — one file, <see cref="CurrentPath"/> (see
/// <see cref="AppPaths.LogsDir"/>). Unlike a logging framework it rotates
/// by SIZE, not by date: a debug log that grew faster than the disk would
/// be worse than one that stopped. When the live file passes
/// <see cref="MaxBytes"/> it is shifted to <c>.1</c> … up to
/// <see cref="KeptFiles"/>, the oldest being dropped. So the most the app
/// can hold is roughly (KeptFiles + 1) × MaxBytes: on the order of 6 MB.
///
/// Writes here are called from any thread — and with debug logging on
/// they are frequent — so everything holds a lock, and a write that fails
/// is swallowed: logging must never throw, or going through a logging
/// path inside an exception handler could turn one error into two.
/// </summary>
public static class LogFile
{
    /// <summary>Rotation threshold. 1 MB is a couple of thousand diagnostic
    /// lines — plenty for any one sequence of events, small enough that
    /// opening the file in a text editor is still instant.</summary>
    private const long MaxBytes = 1024 * 1024;

    /// <summary>How many rotated copies to keep ("devicefinder2.log.1" …
    /// ".5"), on top of the live file.</summary>
    private const int KeptFiles = 5;

    private const string FileName = "devicefinder2.log";

    private static readonly object _gate = new();

    /// <summary>Set once the logs directory is known to exist, so the
    /// per-line write does not probe for it on every append.</summary>
    private static bool _dirReady;

    /// <summary>Full path of the file currently being written.</summary>
    public static string CurrentPath => Path.Combine(AppPaths.LogsDir, FileName);

    /// <summary>Appends one line. Thread-safe, never throws.</summary>
    public static void Write(string line)
    {
        lock (_gate)
        {
            try
            {
                if (!_dirReady)
                {
                    // Only set after the directory call returns; if it throws, the flag stays
                    // false and the next write probes again.
                    AppPaths.EnsureLogsDir();
                    _dirReady = true;
                }
                // Rotation runs before the append, so the line that crosses the threshold lands in
                // the old file and the next line starts a fresh one. With 1,048,576 bytes as the
                // limit, a file can exceed it by at most one line.
                RotateIfNeeded();
                File.AppendAllText(CurrentPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Deliberately ignored — see the class comment.
            }
        }
    }

    /// <summary>
    /// Rolls the live file over once it has reached <see cref="MaxBytes"/>.
    /// Called with the lock held. Nothing is read back into memory; this is
    /// plain file moves.
    /// </summary>
    private static void RotateIfNeeded()
    {
        string live = CurrentPath;
        if (!File.Exists(live)) return;
        // A file exactly at MaxBytes is rotated; anything smaller is left alone.
        if (new FileInfo(live).Length < MaxBytes) return;

        // Drop the oldest first so the numbering below never collides.
        try { File.Delete(Archived(KeptFiles)); } catch { }

        // Walks from the highest index down so each target slot has already been vacated: .4 goes
        // to .5 before .3 goes to .4.
        for (int i = KeptFiles - 1; i >= 1; i--)
        {
            string older = Archived(i);
            if (!File.Exists(older)) continue;
            try { File.Move(older, Archived(i + 1), overwrite: true); } catch { }
        }

        // Every move swallows its own failure, so a locked or missing archive never stops the live
        // file from being rolled, and the next append recreates it.
        try { File.Move(live, Archived(1), overwrite: true); } catch { }
    }

    private static string Archived(int index) => $"{CurrentPath}.{index}";
}

/// <summary>One line in the correlated text log.</summary>
/// <param name="Source">Where the line came from: Console, Device, Diag.</param>
/// <param name="Device">The device a line is about, or null when it is not
/// device-specific. Stamped on the file line, because logs are opened in
/// text editors where the Console / Device panes are not available.</param>
public sealed record LogEntry(
    DateTime Time,
    string Source,
    string Text,
    LogLevel Level = LogLevel.Info,
    string? Device = null);

/// <summary>
/// The one journal of the diagnostic text log. Each line is a
/// <see cref="LogEntry"/> with a time, a source and a level; every line is
/// kept in memory and also written to the persistent file through
/// <see cref="LogFile"/>.
///
/// Bounded: only the most recent <see cref="MaxEntries"/> lines are kept, so a
/// chatty producer cannot grow memory without limit.
/// </summary>
public static class LogHub
{
    /// <summary>Source tag for DiagLog-sourced entries (live / error / debug lines).</summary>
    public const string DiagSource = "Diag";

    private const int MaxEntries = 2000;

    private static readonly object _gate = new();
    private static readonly List<LogEntry> _entries = new();

    /// <summary>A new line was recorded.</summary>
    public static event Action<LogEntry>? Appended;

    /// <summary>The whole text log was cleared.</summary>
    public static event Action? Cleared;

    /// <summary>
    /// Records a new entry: stores it, writes it to the persistent file
    /// (via <see cref="LogFile"/>), then raises <see cref="Appended"/>.
    /// Blank text is ignored.
    /// </summary>
    public static void Append(string source, string text, LogLevel level = LogLevel.Info, string? device = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The timestamp is taken before the lock, so under contention two entries can be stored
        // slightly out of time order.
        LogEntry entry = new(DateTime.Now, source, text.Trim(), level, device);
        lock (_gate)
        {
            _entries.Add(entry);
            // Trims from the front so the oldest lines go first. With 2000 kept, adding the 2001st
            // entry removes one.
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }
        // The file write and the event happen outside the in-memory lock, so a slow disk or a
        // handler never blocks another thread's append. Handlers may therefore see entries in a
        // different order than the list holds them.
        LogFile.Write(FormatForFile(entry));
        Appended?.Invoke(entry);
    }

    /// <summary>Clears the stored text log.</summary>
    public static void Clear()
    {
        lock (_gate) _entries.Clear();
        // Clearing does not touch the persistent file; only the in-memory list is emptied.
        Cleared?.Invoke();
    }

    /// <summary>Formats one line for the text screen.</summary>
    public static string Format(LogEntry e) => $"── {e.Time:HH:mm:ss} · {e.Source} ──{Environment.NewLine}{e.Text}";

    /// <summary>Formats one line for the persistent file: a single, greppable line.</summary>
    private static string FormatForFile(LogEntry e)
    {
        string device = string.IsNullOrEmpty(e.Device) ? "" : "[" + e.Device + "] ";
        // Level and source are padded so the columns stay aligned.
        string head = $"{e.Time:yyyy-MM-dd HH:mm:ss.fff}  {e.Level,-7}  {e.Source,-8}  {device}";

        // The text is indented under the line's own fields, on its first line
        // and on every continuation.
        string[] lines = e.Text.Replace("\r\n", "\n").Split('\n');
        // Continuation lines are indented by the width of the header, so multi-line text stays
        // under its own column.
        string pad = new string(' ', head.Length);
        var sb = new StringBuilder();
        sb.Append(head).Append(lines[0]);
        for (int i = 1; i < lines.Length; i++)
            sb.Append(Environment.NewLine).Append(pad).Append(lines[i]);
        return sb.ToString();
    }

    /// <summary>Whole text log joined, for Copy-all / Save-as.</summary>
    public static string FullText()
    {
        lock (_gate)
        {
            var sb = new StringBuilder();
            foreach (LogEntry e in _entries)
            {
                sb.Append(Format(e));
                sb.Append(Environment.NewLine).Append(Environment.NewLine);
            }
            // Removes the blank-line separator after the last entry; an empty log yields an empty
            // string.
            return sb.ToString().TrimEnd();
        }
    }

    public static IReadOnlyList<LogEntry> Snapshot()
    {
        // Returns a copy, so callers can enumerate while other threads append.
        lock (_gate) return _entries.ToArray();
    }
}
