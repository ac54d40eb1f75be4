/*
 * Positional record that pairs a version string with its list of changelog entries.
 */
using System.Collections.Generic;

namespace DeviceFinder2.Services;

public sealed record ChangelogSection(string Version, IReadOnlyList<ChangelogEntry> Entries);
