/*
 * Holds an optional username, password and key file path, each settable and nullable.
 */
namespace DeviceFinder2.Services;

public sealed class FamilyCredentials
{
    public string? Username    { get; set; }
    public string? Password    { get; set; }
    public string? KeyFilePath { get; set; }
}
