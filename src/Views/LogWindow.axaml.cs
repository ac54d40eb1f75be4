using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>
/// A plain diagnostics log window. It shows selectable text that follows
/// <see cref="LogHub"/> live and scrolls to the newest line. It also offers
/// a wrap toggle and a one-click copy-all.
/// </summary>
public partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();

        // Seed with everything the ring currently holds, then follow live.
        LogText.Text = LogHub.FullText();
        ScrollToEnd();

        LogHub.Appended += OnAppended;
        LogHub.Cleared  += OnCleared;
        Closed += (_, _) =>
        {
            // Unsubscribing on close matters because LogHub's events are static and would
            // otherwise keep this window alive and keep posting updates to it.
            LogHub.Appended -= OnAppended;
            LogHub.Cleared  -= OnCleared;
        };
    }

    private void OnAppended(LogEntry _)
    {
        // Entries may arrive from background threads; the TextBlock lives on
        // the UI thread, so the update is marshalled there.
        Dispatcher.UIThread.Post(() =>
        {
            // The whole text is re-read rather than appending the entry, so the view always
            // matches what the ring holds, including lines it has dropped.
            LogText.Text = LogHub.FullText();
            ScrollToEnd();
        });
    }

    private void OnCleared()
    {
        Dispatcher.UIThread.Post(() => LogText.Text = "");
    }

    private void ScrollToEnd()
    {
        // Post at Background priority so the scroll happens after layout has
        // measured the new (possibly much taller) text — scrolling right after
        // assigning Text would use the pre-growth extent and fall short.
        Dispatcher.UIThread.Post(() =>
        {
            // Extent.Height is past the largest valid vertical offset, so the ScrollViewer clamps
            // it to the bottom; X is kept so a horizontal scroll in NoWrap mode survives.
            LogScroll.Offset = new Avalonia.Vector(LogScroll.Offset.X, LogScroll.Extent.Height);
        }, DispatcherPriority.Background);
    }

    private void OnWrapChanged(object? sender, RoutedEventArgs e)
    {
        // The checkbox can raise its changed event while the XAML is still loading, before LogText
        // is assigned.
        if (LogText != null)
            LogText.TextWrapping = WrapToggle.IsChecked == true
                ? Avalonia.Media.TextWrapping.Wrap
                : Avalonia.Media.TextWrapping.NoWrap;
    }

    private async void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        // Copy the full log text, in the order it is shown.
        var clip = GetTopLevel(this)?.Clipboard;
        // With no top level or clipboard, copying is skipped silently.
        if (clip == null) return;
        try { await clip.SetTextAsync(LogHub.FullText()); }
        catch (System.Exception ex) { DiagLog.Write("LogWindow clipboard: " + ex.Message); }
    }

    private void OnClear(object? sender, RoutedEventArgs e) => LogHub.Clear();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
