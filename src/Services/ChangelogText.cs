/*
 * Positional record that pairs a language string with the changelog text written in it.
 */
namespace DeviceFinder2.Services;

public sealed record ChangelogText(string Language, string Text);
