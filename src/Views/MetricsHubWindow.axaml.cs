using System.Linq;
using Avalonia.Controls;

namespace DeviceFinder2.Views;

// Hosts live metrics views in tabs. Every open metrics dialog is its own tab so
// several can run at once, and any tab can be detached back into its own window.
public partial class MetricsHubWindow : Window
{
    // The main DeviceFinder window. Detached views are given it as their owner;
    // without one, this hub is used instead.
    private readonly Window? _owner;

    public MetricsHubWindow() : this(null) { }

    public MetricsHubWindow(Window? owner)
    {
        InitializeComponent();
        _owner = owner;
    }

    public int TabCount => Tabs.Items.Count;

    public void AddTab(MetricsView view)
    {
        // Views shown here always offer detach, since this hub handles the request.
        view.ShowDetach = true;
        view.DetachRequested += OnDetachRequested;
        var tab = new TabItem { Header = view.TabTitle, Content = view, Tag = view.Mac };
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
    }

    // Brings an already-open tab for this device to the front. False if there is none.
    public bool Focus(string mac)
    {
        // Tag holds the device MAC set in AddTab; matching ignores case, and a tab whose Tag is
        // not a string never matches.
        var tab = Tabs.Items.OfType<TabItem>()
            .FirstOrDefault(t => string.Equals(t.Tag as string, mac, System.StringComparison.OrdinalIgnoreCase));
        if (tab == null) return false;
        Tabs.SelectedItem = tab;
        return true;
    }

    // Removes every tab and hands its view back. The views are taken out of their
    // tabs first.
    public MetricsView[] TakeAllViews()
    {
        var views = Tabs.Items.OfType<TabItem>()
            .Select(t => t.Content as MetricsView)
            .Where(v => v != null)
            .Select(v => v!)
            .ToArray();
        // Content is cleared before Clear so each view leaves its TabItem as logical parent;
        // otherwise a caller re-hosting a returned view could find it still parented.
        foreach (var tab in Tabs.Items.OfType<TabItem>().ToArray()) tab.Content = null;
        Tabs.Items.Clear();
        // Unhooked so a view handed back no longer detaches through this hub after it has been
        // emptied.
        foreach (var v in views) v.DetachRequested -= OnDetachRequested;
        return views;
    }

    // Moves the tab's view into its own window; closes this hub once no tabs remain.
    private void OnDetachRequested(MetricsView view)
    {
        var tab = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => ReferenceEquals(t.Content, view));
        if (tab != null)
        {
            tab.Content = null; // before Remove, which detaches it logically
            Tabs.Items.Remove(tab);
        }
        view.DetachRequested -= OnDetachRequested;
        MetricsViews.Detach(_owner ?? this, view);
        // Closes only when the detached view was the last tab; other tabs keep the hub open.
        if (Tabs.Items.Count == 0) Close();
    }
}
