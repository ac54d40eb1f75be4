using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DeviceFinder2.Services;

namespace DeviceFinder2.Converters;

/// <summary>Log line colour by level; Info keeps the theme's text colour.</summary>
public sealed class LogLevelBrushConverter : IValueConverter
{
    public static readonly LogLevelBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        LogLevel.Error   => Brushes.IndianRed,
        LogLevel.Warning => Brushes.DarkOrange,
        LogLevel.Success => Brushes.SeaGreen,
        LogLevel.Debug   => Brushes.Gray,
        _                => AvaloniaProperty.UnsetValue,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
