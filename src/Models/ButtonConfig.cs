namespace DeviceFinder2.Models;

/// <summary>One action button of a family's layout in families.json.</summary>
public sealed class ButtonConfig
{
    public string Title { get; set; } = "";
    public string? Icon { get; set; }
    public string? IconAlign { get; set; }
    public bool? ShowTitle { get; set; }
    public bool FullWidth { get; set; }
    public string? Tooltip { get; set; }
    public ActionConfig? Action { get; set; }
}

/// <summary>What a button does: <c>Type</c> is ssh-cmd, open-url, open-process, ssh-client, sftp-client or vnc-client.</summary>
public sealed class ActionConfig
{
    public string? Type { get; set; }
    public string? Command { get; set; }
    public string? CommandTemplate { get; set; }
    public string? Url { get; set; }
    public string? Exe { get; set; }
    public string? Args { get; set; }
}
