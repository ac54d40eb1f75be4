using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceFinder2.Services;

/// <summary>
/// Enumeration and deletion of the metrics CSV files. The tab asks for a fresh
/// listing when it is opened and after a delete, it is never pushed updates. The
/// directory is written by <see cref="MetricsRecorder"/>. A lazily built set of
/// the MACs that have a recording is kept, and dropped whenever a file is deleted.
/// </summary>
public static class MetricsFiles
{
    private static readonly object _cacheGate = new();

    /// <summary>MACs with at least one recording on disk; null until first asked for.</summary>
    private static HashSet<string>? _recordedMacs;

    /// <summary>Whether any recording exists for this device.</summary>
    public static bool HasRecording(string mac)
    {
        if (string.IsNullOrEmpty(mac)) return false;
        lock (_cacheGate)
        {
            // Built on first use under the lock, so concurrent first queries list the directory
            // only once.
            _recordedMacs ??= BuildMacCache();
            // Matching ignores case, because the set uses an ordinal case-insensitive comparer.
            return _recordedMacs.Contains(mac);
        }
    }

    /// <summary>How many distinct devices have a recording.</summary>
    public static int RecordedCount
    {
        get
        {
            lock (_cacheGate)
            {
                _recordedMacs ??= BuildMacCache();
                return _recordedMacs.Count;
            }
        }
    }

    /// <summary>Adds a device to the set once a recording for it has been started.</summary>
    public static void NoteRecorded(string mac)
    {
        if (string.IsNullOrEmpty(mac)) return;
        lock (_cacheGate)
        {
            // The set is built before adding, so it stays complete rather than holding just this
            // one MAC; a null set is rebuilt from disk on the next query.
            _recordedMacs ??= BuildMacCache();
            _recordedMacs.Add(mac);
        }
    }

    /// <summary>Forgets the set, so the next query lists the directory again.</summary>
    public static void InvalidateCache()
    {
        lock (_cacheGate) _recordedMacs = null;
    }

    private static HashSet<string> BuildMacCache()
    {
        var macs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MetricsFileInfo file in List())
        {
            // Files whose name yields no MAC are listed but not counted as a recorded device.
            if (!string.IsNullOrEmpty(file.Mac))
                macs.Add(file.Mac);
        }
        return macs;
    }

    /// <summary>
    /// Every CSV currently in <see cref="AppPaths.MetricsDir"/>, newest first.
    /// A missing directory is an empty listing, not an error — no recordings yet
    /// is the normal first-run state.
    /// </summary>
    public static List<MetricsFileInfo> List()
    {
        var files = new List<MetricsFileInfo>();
        try
        {
            if (!Directory.Exists(AppPaths.MetricsDir)) return files;
            foreach (string path in Directory.EnumerateFiles(AppPaths.MetricsDir, "*.csv"))
            {
                var info = new FileInfo(path);
                string name = info.Name;
                files.Add(new MetricsFileInfo
                {
                    Path      = path,
                    FileName  = name,
                    Mac       = MetricsRecorder.MacFromFileName(name),
                    SizeBytes = info.Length,
                    LastWrite = info.LastWriteTime,
                });
            }
        }
        catch (Exception ex)
        {
            // A failure part-way through keeps the files already gathered, so the listing can be
            // partial rather than empty.
            DiagLog.Write("MetricsFiles: lettura di " + AppPaths.MetricsDir + " fallita: " + ex.Message);
        }
        // Sorting happens after the try block, so partial results are still ordered newest first.
        return files.OrderByDescending(f => f.LastWrite).ToList();
    }

    /// <summary>
    /// Deletes one file and says so in the text log. Refuses a file that is being
    /// recorded: the recorder holds it open, the delete would fail underneath it,
    /// and the button is disabled for exactly that reason. Returns false on any
    /// failure.
    /// </summary>
    public static bool Delete(MetricsFileInfo file)
    {
        if (file.IsRecording) return false;
        try
        {
            File.Delete(file.Path);
            // The whole set is dropped rather than one MAC removed, because the same device may
            // still have other recordings.
            InvalidateCache();
            LogHub.Append("Device",
                $"Deleted metrics recording {file.FileName} ({file.SizeText}).");
            return true;
        }
        catch (Exception ex)
        {
            LogHub.Append("Device", $"Could not delete {file.FileName}: {ex.Message}", LogLevel.Error);
            return false;
        }
    }

    /// <summary>Whether the recorder is writing this very file, not another file of its device.</summary>
    public static bool IsBeingRecorded(MetricsFileInfo file) =>
        MetricsRecorder.IsRecording(file.Mac)
        && string.Equals(MetricsRecorder.CsvPathFor(file.Mac), file.Path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes every recording whose write time is older than <paramref name="months"/>
    /// months, skipping any file the recorder is still writing. Returns how many
    /// were removed.
    /// </summary>
    public static int PurgeOlderThan(int months)
    {
        // Zero or negative months removes nothing, rather than purging everything up to now.
        if (months <= 0) return 0;
        DateTime cutoff = DateTime.Now.AddMonths(-months);
        int removed = 0;
        foreach (MetricsFileInfo file in List())
        {
            // A file written exactly at the cutoff is kept. With months = 3 on the 15th, anything
            // written before the 15th three months earlier is removed.
            if (file.LastWrite >= cutoff) continue;
            // The recorder keeps an open handle on the file it is writing —
            // that one must survive every run, however old its write time
            // says it ought to be. The device's other, older files are purged.
            if (IsBeingRecorded(file)) continue;
            // Cleared so Delete does not refuse; the recorder check above has already decided the
            // file is not in use.
            file.IsRecording = false;
            if (Delete(file)) removed++;
        }
        if (removed > 0)
            LogHub.Append("Device",
                $"Metrics housekeeping: removed {removed} recording(s) older than {months} months.");
        return removed;
    }
}
