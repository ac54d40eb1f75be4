/*
 * Positional record that holds one changelog item as a list of language-tagged texts.
 */
using System.Collections.Generic;

namespace DeviceFinder2.Services;

public sealed record ChangelogEntry(IReadOnlyList<ChangelogText> Texts);
