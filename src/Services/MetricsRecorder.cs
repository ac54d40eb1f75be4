using System.Globalization;
using System.Text;
using DeviceFinder2.Models;

namespace DeviceFinder2.Services;

/// <summary>
/// "Metrics REC" — a rolling, CSV-backed recording of one device's metrics held in
/// memory. Turned on from the Metrics badge: while <see cref="IsRecording"/> is true
/// each observed poll yields at most one sample every <see cref="MinInterval"/>, keeping
/// the values we already poll (disk free/write, eMMC wear, RAM free).
/// The on-screen series is bounded by <see cref="MaxSamplesInMemory"/> samples: past
/// the cap the oldest ones are discarded as new ones arrive. The CSV on disk is NOT
/// capped: it keeps EVERY sample, so the history lives there.
/// </summary>
public static class MetricsRecorder
{
    // ~20-30 MB of samples: 1,000,000 samples at ~24-28 bytes each ≈ 24-28 MB. The
    // on-screen series never grows past this through live sampling.
    private const int MaxSamplesInMemory = 1_000_000;

    /// <summary>
    /// The column order must match both AppendCsv and the p[0]..p[5] indexes in ReadCsvAll.
    /// </summary>
    private const string CsvHeader = "timestamp;disk_bytes;write_bytes_per_s;emmc_percent;ram_bytes;raw";

    // Sample interval while recording.
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(2);

    // A gap between two consecutive kept samples WIDER than this usually means the
    // device was offline or the app was not polling at all — NOT that nothing
    // changed. A gap narrower than this is a normal flat stretch.
    public static readonly TimeSpan GapThreshold = TimeSpan.FromSeconds(10);

    static readonly object _gate = new();

    // Keyed by device MAC. The recorder is used from threads that are not the view's,
    // so reads must snapshot under _gate.
    static readonly Dictionary<string, Series> _series =
        new(StringComparer.OrdinalIgnoreCase);

    // MACs the user switched OFF via <see cref="Stop"/>. A device that is hidden and
    // shown again can't tell "never recorded" from "switched off" by its CSV alone.
    // This set remembers the explicit stops so a re-showing device whose CSV still
    // carries the recording switch doesn't come back recording (issue #34).
    static readonly HashSet<string> _stoppedByUser =
        new(StringComparer.OrdinalIgnoreCase);

    sealed class Series
    {
        public required string CsvPath { get; set; }
        public bool IsRecording { get; set; }

        /// <summary>The on-disk CSV's history has been loaded into Samples.</summary>
        public bool HistoryLoaded { get; set; }

        /// <summary>
        /// MinValue guarantees that now - LastSampleAt exceeds MinInterval on the first
        /// observation.
        /// </summary>
        public DateTime LastSampleAt { get; set; } = DateTime.MinValue;

        /// <summary>The on-screen series.</summary>
        public List<MetricSample> Samples { get; } = [];
    }

    /// <summary>A recording started, stopped or gained a sample. The argument is the MAC.</summary>
    public static event Action<string>? Changed;

    /// <summary>MACs with recording currently on.</summary>
    public static IReadOnlyList<string> RecordingMacs
    {
        get
        {
            // ToArray copies the keys under the lock, so callers can enumerate without holding it.
            lock (_gate)
                return _series.Where(kv => kv.Value.IsRecording).Select(kv => kv.Key).ToArray();
        }
    }

    public static bool IsRecording(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return false;
        lock (_gate)
            return _series.TryGetValue(mac, out var s) && s.IsRecording;
    }

    /// <summary>
    /// Turns recording on for the device and makes sure its CSV file exists with a
    /// header. An existing file is appended to, never overwritten.
    /// </summary>
    public static void Start(Device device)
    {
        if (string.IsNullOrEmpty(device.Mac)) return;
        string path;
        lock (_gate)
        {
            var s = GetOrCreate(device.Mac, device);
            // An already-running recording returns before the header, log and event, so repeated
            // Start calls are harmless.
            if (s.IsRecording) return;
            s.IsRecording = true;
            // The user explicitly starting recording again clears any remembered
            // explicit-stop for this device — see ResumeIfRecorded (issue #34).
            _stoppedByUser.Remove(device.Mac);
            path = s.CsvPath;
        }
        EnsureCsvHeader(path);
        MetricsFiles.NoteRecorded(device.Mac);
        LogHub.Append("Device", "Metrics recording started → " + Path.GetFileName(path),
            LogLevel.Info, $"{device.Name} {device.Ip}");
        Changed?.Invoke(device.Mac);
    }

    /// <summary>
    /// Turns recording off. The samples already taken stay in the series, so the graph
    /// freezes on the captured stretch instead of going blank; the CSV file is closed
    /// as-is and nothing is lost.
    /// </summary>
    public static void Stop(Device device)
    {
        if (string.IsNullOrEmpty(device.Mac)) return;
        int kept;
        lock (_gate)
        {
            // Stopping a device that has no series, or is not recording, logs nothing and raises
            // no event.
            if (!_series.TryGetValue(device.Mac, out var s) || !s.IsRecording) return;
            s.IsRecording = false;
            kept = s.Samples.Count;
            // Remember this explicit OFF so a device that gets hidden and re-shown
            // later, whose CSV still carries the switch, doesn't resume recording
            // behind the user's back (issue #34).
            _stoppedByUser.Add(device.Mac);
        }
        LogHub.Append("Device", $"Metrics recording stopped ({kept} samples kept on screen).",
            LogLevel.Info, $"{device.Name} {device.Ip}");
        Changed?.Invoke(device.Mac);
    }

    /// <summary>
    /// A device just (re)appeared in the device list after being hidden. If its
    /// recorded files say recording was on and the user hasn't explicitly switched it
    /// off via <see cref="Stop"/>, recording is started again now (issue #34). A no-op
    /// when recording is already on or the user explicitly stopped it.
    /// </summary>
    /// <returns>True when recording was (re)started here.</returns>
    public static bool ResumeIfRecorded(Device device)
    {
        if (string.IsNullOrEmpty(device.Mac)) return false;
        // These checks take the lock separately. Start re-checks IsRecording under its own lock,
        // so a concurrent start still records only once.
        if (IsRecording(device.Mac)) return false;

        if (!MetricsFiles.HasRecording(device.Mac)) return false;

        lock (_gate)
        {
            if (_stoppedByUser.Contains(device.Mac)) return false;
        }

        Start(device);
        return true;
    }

    /// <summary>
    /// Turns recording off for EVERY device at once. The samples already taken stay on
    /// screen and in their CSV files, exactly as <see cref="Stop"/> does for one device.
    /// </summary>
    /// <returns>The number of devices whose recording was stopped.</returns>
    public static int StopAll()
    {
        string[] stopped;
        lock (_gate)
        {
            // Unlike Stop, these MACs are not added to _stoppedByUser, so ResumeIfRecorded can
            // start them again later.
            stopped = _series.Where(kv => kv.Value.IsRecording).Select(kv => kv.Key).ToArray();
            foreach (var mac in stopped)
                _series[mac].IsRecording = false;
        }
        // Events are raised outside the lock so handlers can call back into the recorder without
        // deadlocking.
        foreach (var mac in stopped)
            Changed?.Invoke(mac);
        if (stopped.Length > 0)
            LogHub.Append("Device", $"Metrics recording stopped for {stopped.Length} device(s): "
                + "recording was turned off in Setup.", LogLevel.Info);
        return stopped.Length;
    }

    /// <summary>
    /// Takes one sample, at most once per <see cref="MinInterval"/>, when recording is
    /// on for the device; otherwise does nothing.
    /// Cost: one list append under a lock; the CSV append is one short write.
    /// </summary>
    public static void Observe(Device device)
    {
        if (string.IsNullOrEmpty(device.Mac)) return;
        MetricSample? sample = null;
        string? path = null;
        lock (_gate)
        {
            if (!_series.TryGetValue(device.Mac, out var s) || !s.IsRecording) return;
            var now = DateTime.Now;
            // LastSampleAt starts at DateTime.MinValue, so the first Observe after Start always
            // samples. With samples kept at 0 s and 2 s, a poll at 3.5 s is skipped and the next
            // poll at or after 4 s is kept. A clock set back (end of daylight saving time) samples
            // at once instead of waiting until it is past the last sample again.
            if (now >= s.LastSampleAt && now - s.LastSampleAt < MinInterval) return;
            s.LastSampleAt = now;
            sample = new MetricSample(now, device.Metrics);
            s.Samples.Add(sample);
            // Past the cap the OLDEST samples drop off the front of the series.
            // This only runs once per MinInterval, so it is rare on the hot path.
            if (s.Samples.Count > MaxSamplesInMemory)
                s.Samples.RemoveRange(0, s.Samples.Count - MaxSamplesInMemory);
            path = s.CsvPath;
        }
        // The file write and the event run after the lock is released, so disk I/O never blocks
        // readers of the series. A null sample cannot reach this line, because every early exit
        // returns.
        AppendCsv(path, sample);
        Changed?.Invoke(device.Mac);
    }

    /// <summary>Snapshot of the device's on-screen series — a copy, safe to hold.</summary>
    public static IReadOnlyList<MetricSample> Samples(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return [];
        lock (_gate)
            return _series.TryGetValue(mac, out var s) ? s.Samples.ToArray() : [];
    }

    /// <summary>
    /// Reads the device's metric CSV into the series, once, keeping only the rows
    /// older than the first sample already in it — the later ones are live samples
    /// this recorder already took. Cutting at that boundary puts the on-disk history
    /// in front of the series without ever duplicating it.
    /// Allowed to fail silently: a malformed row is dropped, and a failed read is
    /// logged, never thrown.
    /// </summary>
    public static void LoadHistory(Device device)
    {
        if (string.IsNullOrEmpty(device.Mac)) return;
        string path;
        lock (_gate)
        {
            var s = GetOrCreate(device.Mac, device);
            if (s.HistoryLoaded) return;
            // The flag is set before the read and outside the read's lock, so a second caller
            // returns at once instead of loading the same file twice. It stays set even when the
            // read fails or finds nothing, so history is read at most once per series.
            s.HistoryLoaded = true;
            path = s.CsvPath;
        }
        var all = ReadCsvAll(path);
        if (all.Count == 0) return;
        int n;
        lock (_gate)
        {
            // The lock was released during the file read, so the series is looked up again here.
            if (!_series.TryGetValue(device.Mac, out var s)) return;
            // With no live samples yet the cutoff is DateTime.MaxValue, so every CSV row is kept.
            // Otherwise only rows older than the first live sample's whole second go in front. For
            // example, if the series starts at 10:00:04.5 and the file holds 09:59:58, 10:00:00 and
            // 10:00:04, the first two are inserted and the 10:00:04 row, already live, is not: the
            // CSV keeps whole seconds, so the cutoff drops the live sample's fraction of a second.
            var cutoff = s.Samples.Count > 0
                ? s.Samples[0].Time.AddTicks(-(s.Samples[0].Time.Ticks % TimeSpan.TicksPerSecond))
                : DateTime.MaxValue;
            var head = all.Where(x => x.Time < cutoff).ToList();
            // The insert does not apply MaxSamplesInMemory, so a long file can push the series
            // past the cap. Only Observe trims it.
            s.Samples.InsertRange(0, head);
            n = head.Count;
        }
        if (n == 0) return;
        DiagLog.Write($"MetricsRecorder: {n} campioni storici caricati (letti {all.Count}) da {Path.GetFileName(path)}");
        Changed?.Invoke(device.Mac);
    }

    /// <summary>The file a device's series writes to; null when the device has no series yet.</summary>
    public static string? CsvPathFor(string? mac)
    {
        if (string.IsNullOrEmpty(mac)) return null;
        lock (_gate)
            return _series.TryGetValue(mac, out var s) ? s.CsvPath : null;
    }

    static Series GetOrCreate(string mac, Device device)
    {
        if (!_series.TryGetValue(mac, out var s))
            _series[mac] = s = new Series { CsvPath = BuildCsvPath(device) };
        return s;
    }

    /// <summary>
    /// The file this device should own: name_MAC.csv in the metrics folder. The NAME
    /// prefix is for browsing, the MAC decides which file. An existing file for the
    /// same MAC, whatever name it was created under, wins, so a renamed device keeps
    /// its recording rather than getting an empty one under the new name.
    /// </summary>
    public static string BuildCsvPath(Device device)
    {
        var id = Sanitize(device.Mac);
        var name = Sanitize(string.IsNullOrWhiteSpace(device.Name) ? "device" : device.Name);
        // One file per MAC: an existing file under that MAC is reused, otherwise a
        // new name_MAC.csv is used.
        var fixedNew = Path.Combine(AppPaths.MetricsDir, name + "_" + id + ".csv");
        // An empty id would turn the search pattern into "*_.csv" and could match another device's
        // file, so the new path is returned without searching.
        if (string.IsNullOrEmpty(id)) return fixedNew;
        try
        {
            if (File.Exists(fixedNew)) return fixedNew;
            if (Directory.Exists(AppPaths.MetricsDir))
            {
                // If several files end in the same MAC, whichever the enumeration yields first is
                // used.
                var existing = Directory.EnumerateFiles(AppPaths.MetricsDir, "*_" + id + ".csv")
                    .FirstOrDefault();
                if (existing is not null) return existing;
            }
        }
        catch (Exception ex) { DiagLog.Write("MetricsRecorder: ricerca del file di " + id + " fallita: " + ex.Message); }
        return fixedNew;
    }

    /// <summary>
    /// The device MAC is the tail of a metric CSV file name, after its last "_", as
    /// BuildCsvPath writes it. Null when the name has no tail of 6 to 20 characters.
    /// </summary>
    public static string? MacFromFileName(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var sep = stem.LastIndexOf('_');
        // A name with no '_' or ending in '_' has no tail. For example, "lab_0011223344AA.csv"
        // yields the 12-character tail "0011223344AA".
        if (sep < 0 || sep == stem.Length - 1) return null;
        var tail = stem.Substring(sep + 1);
        return tail.Length is >= 6 and <= 20 ? tail : null;
    }

    // Makes a name or MAC safe for a file name: invalid characters become '_'.
    static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // Trim runs after the replacement, so only surrounding whitespace is removed, never the
        // '_' substitutes.
        return s.Trim();
    }

    static void EnsureCsvHeader(string path)
    {
        try
        {
            AppPaths.EnsureMetricsDir();
            // An existing file is left untouched, so the header is written only once and earlier
            // rows survive.
            if (File.Exists(path)) return;
            File.WriteAllText(path, CsvHeader + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex) { DiagLog.Write("MetricsRecorder: creazione di " + path + " fallita: " + ex.Message); }
    }

    static void AppendCsv(string? path, MetricSample s)
    {
        var inv = CultureInfo.InvariantCulture;
        var m = s.Metrics;
        var line = string.Join(';',
            s.Time.ToString("yyyy-MM-ddTHH:mm:ss", inv),
            m.DiskFreeBytes?.ToString(inv) ?? "",
            m.DiskWriteBytesPerSec?.ToString("0.###", inv) ?? "",
            m.EmmcLifetimePercent?.ToString(inv) ?? "",
            m.RamFreeBytes?.ToString(inv) ?? "",
            // raw keeps the remote line for debugging; a ';' inside it would shift
            // columns for any naive reader, so it is neutralised here.
            m.Raw.Replace(';', ','));
        // The path is non-null here because Observe only calls this after reading CsvPath from a
        // series.
        try { File.AppendAllText(path!, line + Environment.NewLine, Encoding.UTF8); }
        catch (Exception ex) { DiagLog.Write("MetricsRecorder: scrittura su " + path + " fallita: " + ex.Message); }
    }

    // Whole-file read; the header line is skipped and rows that don't parse are dropped.
    static List<MetricSample> ReadCsvAll(string path)
    {
        var samples = new List<MetricSample>();
        try
        {
            if (!File.Exists(path)) return samples;
            var inv = CultureInfo.InvariantCulture;
            bool first = true;
            foreach (var line in File.ReadLines(path))
            {
                // The first line is always skipped as the header, whatever it contains.
                if (first) { first = false; continue; }
                var p = line.Split(';');
                // Five fields are required and raw is optional. A row with an unparseable
                // timestamp is dropped, but an unparseable number only becomes null.
                if (p.Length < 5) continue;
                if (!DateTime.TryParse(p[0], inv, DateTimeStyles.None, out var t)) continue;
                samples.Add(new MetricSample(t, new DeviceMetrics(
                    long.TryParse(p[1], NumberStyles.Integer, inv, out var fl) ? fl : null,
                    double.TryParse(p[2], NumberStyles.Float, inv, out var wp) ? wp : null,
                    int.TryParse(p[3], NumberStyles.Integer, inv, out var em) ? em : null,
                    long.TryParse(p[4], NumberStyles.Integer, inv, out var ra) ? ra : null,
                    p.Length > 5 ? p[5] : "")));
            }
        }
        catch (Exception ex) { DiagLog.Write("MetricsRecorder: lettura di " + path + " fallita: " + ex.Message); }
        return samples;
    }
}
