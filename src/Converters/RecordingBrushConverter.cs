using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DeviceFinder2.Models;

namespace DeviceFinder2.Converters;

/// <summary>The "rec" marker's colour: red while samples come in, grey while the device does not answer.</summary>
public sealed class RecordingBrushConverter : IValueConverter
{
    public static readonly RecordingBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is RecordingState.Waiting ? Brushes.Gray : Brushes.Red;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
