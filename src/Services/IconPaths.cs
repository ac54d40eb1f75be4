using Avalonia.Media;

namespace DeviceFinder2.Services;

/// <summary>Vector icons used by the views through x:Static.</summary>
public static class IconPaths
{
    public static readonly Geometry Bell = Geometry.Parse(
        "M12,22 A2,2 0 0 0 14,20 L10,20 A2,2 0 0 0 12,22 Z " +
        "M18,16 L18,11 C18,7.9 16.4,5.4 13.5,4.7 L13.5,4 A1.5,1.5 0 0 0 10.5,4 L10.5,4.7 " +
        "C7.6,5.4 6,7.9 6,11 L6,16 L4,18 L4,19 L20,19 L20,18 Z");
}
