using System.Globalization;
using System.Text.RegularExpressions;

namespace DeviceFinder2.Services;

/// <summary>
/// Disk / memory / eMMC figures for one device, parsed out of a textual
/// status report such as <c>D=1.2GB:123MB/s LT=57% R=386MB</c>.
/// </summary>
/// <remarks>
/// Parsing is deliberately forgiving, not a strict grammar: every field is
/// independently optional, the decimal separator may be <c>,</c> or
/// <c>.</c>, units are matched case-insensitively, and a bare size with no
/// label is taken as free memory when nothing else parsed.
/// <see cref="Raw"/> always keeps the original text so it can be shown
/// verbatim as a fallback.
/// </remarks>
/// <param name="DiskFreeBytes">Free disk space (the <c>D=</c> figure), or <c>null</c> if absent.</param>
/// <param name="DiskWriteBytesPerSec">Disk write rate (the second figure in <c>D=1.2GB:123MB/s</c>), or <c>null</c> if absent.</param>
/// <param name="EmmcLifetimePercent">eMMC lifetime figure as a 0-100 percentage (<c>LT=57%</c>), or <c>null</c> if absent.</param>
/// <param name="RamFreeBytes">Free memory (<c>R=386MB</c>), or <c>null</c> if absent.</param>
/// <param name="Raw">The original trimmed text.</param>
public sealed record DeviceMetrics(
    long? DiskFreeBytes,
    double? DiskWriteBytesPerSec,
    int?   EmmcLifetimePercent,
    long?  RamFreeBytes,
    string   Raw)
{
    /// <summary>
    /// Returned for null or whitespace input, so HasAny is false and Raw is empty.
    /// </summary>
    public static readonly DeviceMetrics Empty = new(null, null, null, null, "");

    /// <summary>
    /// Shared size fragment: an integer or one-decimal-group number, then an optional K/M/G/T
    /// before B, so "12 b" and "1,5gb" both match.
    /// </summary>
    private const string Size = @"(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)";
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    // D=1.2GB
    private static readonly Regex DiskRe = new(
        @"D\s*=\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // D=1.2GB:123MB/s
    private static readonly Regex WriteRe = new(
        @"D\s*=\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)\s*:\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)\s*/\s*s",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // LT=57%
    private static readonly Regex EmmcRe = new(
        @"LT\s*=\s*(?<pct>\d{1,3})\s*%?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // R=386MB
    private static readonly Regex RamRe = new(
        @"R\s*=\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // Fallback: a bare "1058MB" with no label at all -- only ever used
    // when nothing better parsed, assumed to be free memory.
    private static readonly Regex BareRe = new(
        @"^\s*(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>[KMGT]?B)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// False when only Raw is set, e.g. for text with no recognisable field.
    /// </summary>
    public bool HasAny =>
        DiskFreeBytes is not null ||
        DiskWriteBytesPerSec is not null ||
        EmmcLifetimePercent is not null ||
        RamFreeBytes is not null;

    public static DeviceMetrics Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Empty;

        var raw = text.Trim();
        long? diskFree = null, ramFree = null;
        double? diskWrite = null;
        int? emmc = null;

        // Each labelled field is searched independently, so fields may appear in any order and any
        // may be absent.
        var m = DiskRe.Match(raw);
        if (m.Success)
            diskFree = ToBytes(m);

        // The write pattern repeats the num and unit groups, so the rate is the second capture,
        // not the first; with the single-size D= form this regex fails and the rate stays null.
        m = WriteRe.Match(raw);
        if (m.Success && m.Groups["num"].Captures.Count > 1)
            diskWrite = ToBytes(m.Groups["num"].Captures[1].Value, m.Groups["unit"].Captures[1].Value);

        m = EmmcRe.Match(raw);
        // Up to three digits are accepted by the pattern, so values like 250 are rejected here
        // rather than clamped.
        if (m.Success && int.TryParse(m.Groups["pct"].Value, out var pct) && pct is >= 0 and <= 100)
            emmc = pct;

        // Match finds the first "R=" anywhere, including inside a longer word that ends in R.
        m = RamRe.Match(raw);
        if (m.Success)
            ramFree = ToBytes(m);

        // A bare size with no qualifier is only claimed as free memory
        // when no labelled field matched.
        if (diskFree is null && ramFree is null && diskWrite is null && emmc is null)
        {
            // Anchored at both ends, so the bare form only fits when the whole text is a single
            // size such as "1058MB".
            var bare = BareRe.Match(raw);
            if (bare.Success)
                ramFree = ToBytes(bare);
        }

        return new DeviceMetrics(diskFree, diskWrite, emmc, ramFree, raw);
    }

    /// <summary>
    /// Fractional bytes are truncated by the cast: "1.5KB" gives 1536, "0.3KB" gives 307.
    /// </summary>
    private static long? ToBytes(Match m) => ToBytes(m.Groups["num"].Value, m.Groups["unit"].Value) is { } b ? (long)b : null;

    /// <summary>
    /// KB/MB/GB/TB use 1024 multipliers.
    /// </summary>
    private static double? ToBytes(string number, string unit)
    {
        // Commas become dots so "1,5" and "1.5" both parse with the invariant culture; a
        // comma-grouped thousands value would be misread as a decimal.
        if (!double.TryParse(number.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return null;

        // A plain "B" unit falls to the default, so the number is taken as bytes.
        var multiplier = unit.ToUpperInvariant() switch
        {
            "KB" => 1024.0,
            "MB" => 1024.0 * 1024,
            "GB" => 1024.0 * 1024 * 1024,
            "TB" => 1024.0 * 1024 * 1024 * 1024,
            _    => 1.0,
        };
        return value * multiplier;
    }

    /// <summary>
    /// Human-readable byte size (binary multiples, matching <see
    /// cref="ToBytes(string,string)"/>'s own parsing).
    /// </summary>
    public static string FormatBytes(double? bytes)
    {
        // An en dash, not a hyphen, marks a missing value.
        if (bytes is not { } b)
            return "–";
        // Values below 1 KiB print as whole bytes, e.g. 512 gives "512 B".
        if (b < 1024)
            return b.ToString("0", CultureInfo.InvariantCulture) + " B";

        string[] units = ["KB", "MB", "GB", "TB"];
        double x = b;
        int i = -1;
        // Stops at TB, so very large values print as a big TB figure rather than overflowing the
        // unit list. Example: 1536 gives 1.5 in KB, printed "1.50 KB"; 200 MiB prints "200 MB".
        while (x >= 1024 && i < units.Length - 1) { x /= 1024; i++; }
        return (x >= 100 ? x.ToString("0", CultureInfo.InvariantCulture) : x.ToString("0.00", CultureInfo.InvariantCulture)) + " " + units[i];
    }

    /// <summary>
    /// <see cref="FormatBytes"/> per second, or a dash when the input is
    /// <see langword="null"/>.
    /// </summary>
    public static string FormatRate(double? bytesPerSecond) =>
        bytesPerSecond is { } b ? FormatBytes(b) + "/s" : "–";
}
