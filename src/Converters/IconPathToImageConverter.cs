using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DeviceFinder2.Services;

namespace DeviceFinder2.Converters;

/// <summary>
/// A button's icon: the XAML path data of families.json drawn as a shape in the text colour.
/// Path data that does not parse gives no icon.
/// </summary>
public sealed class IconPathToImageConverter : IValueConverter
{
    public static readonly IconPathToImageConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string data || string.IsNullOrWhiteSpace(data)) return null;
        try
        {
            var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Stretch = Stretch.Uniform };
            path.Bind(Shape.FillProperty, path.GetResourceObservable("ButtonForeground"));
            return path;
        }
        catch (Exception ex)
        {
            DiagLog.Write($"IconPathToImageConverter: icona non valida '{data}': {ex.Message}");
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
