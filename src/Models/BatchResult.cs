using CommunityToolkit.Mvvm.ComponentModel;

namespace DeviceFinder2.Models;

public enum BatchStatus { Pending, Running, Ok, Error }

/// <summary>One device's row in the Batch SSH results.</summary>
public partial class BatchResult : ObservableObject
{
    private const int PreviewLines = 6;

    public string DeviceName { get; init; } = "";
    public string Ip { get; init; } = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusText))]
    private BatchStatus _status;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OutputPreview))]
    private string? _output;

    public string StatusText => Status switch
    {
        BatchStatus.Pending => "Pending",
        BatchStatus.Running => "Running…",
        BatchStatus.Ok      => "OK",
        _                   => "Error",
    };

    /// <summary>The first lines of the output; the whole text is what Copy takes.</summary>
    public string OutputPreview
    {
        get
        {
            var lines = (Output ?? "").Split('\n');
            return lines.Length <= PreviewLines
                ? Output ?? ""
                : string.Join('\n', lines.Take(PreviewLines)) + $"\n… (+{lines.Length - PreviewLines} lines)";
        }
    }
}
