/*
 * Reads CHANGELOG.md from the application's base directory and turns it into version sections,
 * each holding entries whose text is split into blocks by language. ReadSections walks the file
 * line by line. It skips HTML comments, starts a section at each "## " heading and an entry at
 * each "- " bullet, and opens a language block at each two-uppercase-letter marker followed by a
 * colon. SectionsToShow parses the headings with Parse and orders them with Compare. It picks the
 * sections released after the last version the user saw, up to the current one.
 */
namespace DeviceFinder2.Services;

public static class ChangelogService
{
    public const string FileName       = "CHANGELOG.md";
    private const string VersionHeadingPrefix  = "## ";
    private const string EntryPrefix           = "- ";
    private const string CommentOpen           = "<!--";
    private const string CommentClose          = "-->";
    private const int LanguageCodeLength       = 2;

    public static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Returns nothing when the current version can't be parsed or the file has no sections. For
    /// example, with lastSeen "1.2" and current "1.4", the sections 1.3 and 1.4 are returned, 1.4
    /// first.
    /// </summary>
    public static List<ChangelogSection> SectionsToShow(
        string? lastSeenVersion, string? currentVersion)
    {
        int[]? current = Parse(currentVersion);
        if (current is null)
            return [];

        List<ChangelogSection> all = ReadSections();
        if (all.Count is 0)
            return [];

        int[]? lastSeen = Parse(lastSeenVersion);
        // On a first run only the current version's notes are shown; headings that don't parse
        // become null, which Compare ranks below any version, so they never match.
        if (lastSeen is null)
            return [.. all.Where(s => Compare(Parse(s.Version), current) is 0)];

        // A repeated launch or a downgrade shows nothing.
        if (Compare(lastSeen, current) >= 0)
            return [];

        return [.. all
            .Where(s => Parse(s.Version) is { } v
                     && Compare(v, lastSeen) > 0
                     && Compare(v, current) <= 0)
            .OrderByDescending(s => Parse(s.Version), VersionComparer.Instance)];
    }

    /// <summary>
    /// A missing or unreadable file is logged and yields an empty list rather than an exception.
    /// </summary>
    public static List<ChangelogSection> ReadSections()
    {
        List<ChangelogSection> sections = [];
        string[] lines;
        try
        {
            if (!File.Exists(FilePath))
            {
                DiagLog.Write($"ChangelogService: {FilePath} assente, niente changelog da mostrare");
                return sections;
            }
            lines = File.ReadAllLines(FilePath);
        }
        catch (Exception ex)
        {
            DiagLog.Write($"ChangelogService: lettura di {FilePath} fallita: {ex.Message}");
            return sections;
        }

        // Parser state: the current heading, its finished entries, the open entry's texts (null
        // until a bullet or marker opens one), the active language and that block's lines, which
        // are later joined with spaces.
        string?                version    = null;
        List<ChangelogEntry>   entries    = [];
        List<ChangelogText>?   entryTexts = null;
        string?                language   = null;
        List<string>           blockLines = [];

        void FlushBlock()
        {
            if (language is not null && entryTexts is not null && blockLines.Count > 0)
                entryTexts.Add(new ChangelogText(language, string.Join(' ', blockLines)));
            language = null;
            blockLines.Clear();
        }
        void FlushEntry()
        {
            FlushBlock();
            if (entryTexts is { Count: > 0 })
                entries.Add(new ChangelogEntry(entryTexts));
            entryTexts = null;
        }
        // The entries are copied into the section because this list is cleared and reused for the
        // next heading.
        void FlushSection()
        {
            FlushEntry();
            if (version is not null && entries.Count > 0)
                sections.Add(new ChangelogSection(version, [.. entries]));
            entries.Clear();
        }

        bool inComment = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();

            // A comment that closes on its own line drops only that line; otherwise every line up
            // to the one containing the closing marker is dropped.
            if (!inComment && line.StartsWith(CommentOpen, StringComparison.Ordinal))
            {
                if (!line.Contains(CommentClose, StringComparison.Ordinal))
                    inComment = true;
                continue;
            }
            if (inComment)
            {
                if (line.Contains(CommentClose, StringComparison.Ordinal))
                    inComment = false;
                continue;
            }

            // Headings are checked before the null-version test, so any text above the first
            // heading is ignored.
            if (line.StartsWith(VersionHeadingPrefix, StringComparison.Ordinal))
            {
                FlushSection();
                version = line[VersionHeadingPrefix.Length..].Trim();
                continue;
            }

            // Blank lines neither end a block nor an entry, so a paragraph split by blank lines
            // still joins into one text.
            if (version is null || string.IsNullOrEmpty(line))
                continue;

            if (line.StartsWith(EntryPrefix, StringComparison.Ordinal))
            {
                FlushEntry();
                entryTexts = [];
                // The text after the bullet may itself begin with a language marker.
                line = line[EntryPrefix.Length..].Trim();
            }

            if (TryReadLanguageMarker(line) is (string code, string rest))
            {
                FlushBlock();
                // A marker with no bullet before it still opens an entry, so unbulleted text under
                // a heading is kept.
                entryTexts ??= [];
                language = code;
                if (rest.Length > 0)
                    blockLines.Add(rest);
                continue;
            }

            // Lines outside any language block are discarded.
            if (language is not null)
                blockLines.Add(line);
        }

        FlushSection();
        return sections;
    }

    /// <summary>
    /// "EN: Fixed crash" gives ("EN", "Fixed crash"); "En: x" and "EN" give null; "EN:" gives
    /// ("EN", "").
    /// </summary>
    private static (string Code, string Remainder)? TryReadLanguageMarker(string line)
    {
        if (line.Length <= LanguageCodeLength || line[LanguageCodeLength] != ':')
            return null;
        for (int i = 0; i < LanguageCodeLength; i++)
            if (!char.IsAsciiLetterUpper(line[i]))
                return null;
        return (line[..LanguageCodeLength], line[(LanguageCodeLength + 1)..].Trim());
    }

    /// <summary>
    /// Collects dot-separated digit runs, skipping leading non-digits and stopping at the first
    /// other character after a digit: "v1.2.3-beta" gives [1,2,3], "1.2rc3" gives [1,2].
    /// </summary>
    internal static int[]? Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;
        List<int> parts = [];
        System.Text.StringBuilder current = new();
        string s = version.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsDigit(c))
                current.Append(c);
            else if (c is '.')
            {
                if (current.Length > 0) { parts.Add(int.Parse(current.ToString())); current.Clear(); }
            }
            else if (current.Length > 0)
                break;
        }
        if (current.Length > 0)
            parts.Add(int.Parse(current.ToString()));
        return parts.Count > 0 ? [.. parts] : null;
    }

    internal static int Compare(int[]? a, int[]? b)
    {
        if (a is null && b is null) return 0;
        // A null version sorts below every parsed one.
        if (a is null) return -1;
        if (b is null) return 1;
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            // Missing trailing parts count as zero, so [1,2] equals [1,2,0].
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Adapts Compare so that OrderByDescending can sort the parsed versions.
    /// </summary>
    private sealed class VersionComparer : IComparer<int[]>
    {
        public static readonly VersionComparer Instance = new();
        public int Compare(int[]? x, int[]? y) => ChangelogService.Compare(x, y);
    }
}
