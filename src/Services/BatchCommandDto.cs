namespace DeviceFinder2.Services;

/// <summary>A Batch SSH preset from config.json: the label shown and the command it fills in.</summary>
public sealed class BatchCommandDto
{
    public string Text { get; set; } = "";
    public string Command { get; set; } = "";
}
