using Avalonia.Controls;
using DeviceFinder2.Models;

namespace DeviceFinder2.Views;

public partial class MetricsWindow : Window
{
    /// <summary>The single-device view hosted by this window, or null once it has been taken away.</summary>
    public MetricsView? View { get; private set; }

    public MetricsWindow() => InitializeComponent();

    public MetricsWindow(MetricsView view) : this()
    {
        View = view;
        // Hiding the detach button stops a detached view from offering to detach again.
        view.ShowDetach = false; // it's already its own window
        Host.Content = view;
        Title = "Device metrics — " + view.TabTitle;
    }

    /// <summary>
    /// Builds and binds a fresh view, then goes through the hosting constructor.
    /// </summary>
    public MetricsWindow(Device device) : this(Create(device)) { }

    private static MetricsView Create(Device device)
    {
        var view = new MetricsView();
        view.SetDevice(device);
        return view;
    }

    /// <summary>Release the hosted view so it can move into another window (e.g. the tabbed metrics window).</summary>
    public MetricsView? TakeView()
    {
        var view = View;
        // The view must leave this Host before another control can parent it.
        Host.Content = null;
        View = null;
        return view;
    }
}
