using Avalonia;
using Avalonia.Controls;

namespace DeviceFinder2.Views;

// Attached property — toggles the "anomaly" style class on any Control,
// so styling can live in XAML, not in C#.
public static class RowAnomaly
{
    public static readonly AttachedProperty<bool> IsActiveProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsActive", typeof(RowAnomaly));

    static RowAnomaly()
    {
        // The handler runs on every value change for any Control, including clears and resets to
        // the default false, so the class stays in step with the property.
        IsActiveProperty.Changed.AddClassHandler<Control>((c, e) =>
        {
            // Classes.Add ignores a duplicate and Remove ignores an absent name, so repeated sets
            // are harmless.
            if (e.GetNewValue<bool>())
                c.Classes.Add("anomaly");
            else
                c.Classes.Remove("anomaly");
        });
    }

    /// <summary>
    /// XAML needs this Set/Get pair to bind RowAnomaly.IsActive.
    /// </summary>
    public static void SetIsActive(Control c, bool value) => c.SetValue(IsActiveProperty, value);
    public static bool GetIsActive(Control c) => c.GetValue(IsActiveProperty);
}
