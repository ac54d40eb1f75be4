/*
 * Pairs a revision number with an update label for the configuration schema and for the
 * device-families data.
 */
namespace DeviceFinder2.Services;

public sealed record ConfigRev(int Revision, string UpdatedOn);

public static class ConfigSchema
{
    public static readonly ConfigRev Config   = new(1, "2026-06-23");
    public static readonly ConfigRev Families = new(4, "2026-09-01");
}
