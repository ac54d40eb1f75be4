namespace DeviceFinder2.Models;

/// <summary>
/// Device family as the discovery reply names it; it picks the entry of families.json
/// (credentials, read-only flag, action buttons).
/// </summary>
public enum DeviceFamily
{
    Unknown,
    TouchController,
    PLX,
    RV55,
}
