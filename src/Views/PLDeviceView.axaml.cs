/*
 * Avalonia code-behind whose button handler hands the view model's current device and the hosting
 * window to MetricsViews.Open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class PLDeviceView : UserControl
{
    public PLDeviceView()
    {
        InitializeComponent();
    }

    private void OnOpenMetrics(object? sender, RoutedEventArgs e)
    {
        // Quietly returns if the data context is another type, there is no current device, or the
        // top level is not a Window.
        if (DataContext is not PLDeviceViewModel vm) return;
        var device = vm.CurrentDevice;
        if (device == null) return;
        if (TopLevel.GetTopLevel(this) is Window window)
            MetricsViews.Open(window, device);
    }
}
