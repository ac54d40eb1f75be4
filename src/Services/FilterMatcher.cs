using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceFinder2.Services;

/// <summary>
/// Wildcard/regex pattern matcher shared by the per-column filter boxes
/// in the device list (an empty box matches all).
/// <para>
/// Plain text, with no special prefix, is a case-insensitive glob
/// searched within the value: <c>*</c> matches any run of characters,
/// <c>?</c> matches exactly one. <c>|</c> separates alternatives (OR):
/// <c>CM1234-|CM5*</c> matches either. Everything outside <c>*</c>,
/// <c>?</c>, <c>|</c> is literal, so plain text never has surprise regex
/// semantics.
/// </para>
/// <para>
/// Prefix <c>re:</c> switches to a full .NET regex (anchor with
/// <c>^</c>/<c>$</c> if needed).
/// </para>
/// <para>
/// A leading <c>!</c> inverts the match: <c>!lab-pi-</c> keeps the rows
/// that do <i>not</i> match (works in both modes).
/// </para>
/// <para>
/// Compiled patterns are memoised. The cache is bounded and cleared
/// wholesale once it reaches its limit.
/// </para>
/// </summary>
public static class FilterMatcher
{
    private const string RegexPrefix = "re:";
    private const int MaxCachedPatterns = 256;

    /// <summary>
    /// Keys are the full raw pattern text, so "Foo" and "foo" are cached separately though both
    /// match case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<string, bool>> Cache = new();

    /// <summary>
    /// True when <paramref name="text"/> satisfies <paramref name="pattern"/>.
    /// An empty pattern matches everything.
    /// </summary>
    public static bool Matches(string? pattern, string? text)
    {
        if (string.IsNullOrEmpty(pattern))
            return true;
        // Null text is matched as an empty string, so a "!x" pattern keeps rows with no value.
        return Compile(pattern)(text ?? "");
    }

    private static Func<string, bool> Compile(string pattern)
    {
        if (Cache.TryGetValue(pattern, out var hit))
            return hit;
        // Count and Clear race with other threads; worst case is an extra rebuild, since GetOrAdd
        // still returns a working matcher.
        if (Cache.Count >= MaxCachedPatterns)
            Cache.Clear();   // pathological pattern churn guard
        return Cache.GetOrAdd(pattern, Build);
    }

    private static Func<string, bool> Build(string pattern)
    {
        var body = pattern;
        // The "!" is stripped before the "re:" check, so the negated regex form is written
        // "!re:...".
        bool negate = body.StartsWith('!');
        if (negate) body = body[1..];

        // A lone "!" matches all rows, not none, because negation is not applied here.
        if (body.Length == 0)
            return MatchAll;   // pattern was just the "!"

        if (body.StartsWith(RegexPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var rx = body[RegexPrefix.Length..];
            // An empty "re:" matches all rows even when negated.
            if (rx.Length == 0)
                return MatchAll;
            try
            {
                var re = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                return Wrap(re, negate);
            }
            catch (ArgumentException ex)
            {
                // An invalid regex hides every row, negated or not, until the pattern is edited.
                DiagLog.Write($"FilterMatcher: regex invalida '{rx}': {ex.Message}");
                return MatchNone;
            }
        }

        // Empty alternatives are dropped, so "a||b" and "a|" behave like "a|b" and "a".
        var parts = body.Split('|')
                        .Where(p => p.Length > 0)
                        .Select(GlobToRegex)
                        .ToArray();
        if (parts.Length == 0)
            return MatchAll;   // pattern was only separators

        // Unanchored, so each glob is a substring search: "CM5*" also matches "xCM5".
        var glob = new Regex(string.Join('|', parts),
                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return Wrap(glob, negate);
    }

    /// <summary>
    /// Glob translation: <c>*</c>→<c>.*</c>, <c>?</c>→<c>.</c>, everything
    /// else escaped.
    /// </summary>
    private static string GlobToRegex(string glob)
    {
        // Each alternative is grouped so the joined "|" list keeps alternatives separate.
        var sb = new StringBuilder("(?:");
        foreach (var ch in glob)
        {
            switch (ch)
            {
                case '*': sb.Append(".*");  break;
                case '?': sb.Append('.');   break;
                default:  sb.Append(Regex.Escape(ch.ToString())); break;
            }
        }
        return sb.Append(')').ToString();
    }

    private static Func<string, bool> Wrap(Regex re, bool negate) =>
        negate ? text => !re.IsMatch(text) : re.IsMatch;

    private static bool MatchAll(string text) => true;
    private static bool MatchNone(string text) => false;
}
