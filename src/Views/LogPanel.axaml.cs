/*
 * Code-behind for a log panel that tracks its LogPanelViewModel data context. It scrolls to the
 * bottom when the model raises ScrollToEndRequested, and lets the user drag a grip to change the
 * model's PanelHeight. It also copies the model's visible text to the clipboard. The resize
 * handlers share start state that is recorded on press and cleared on release.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class LogPanel : UserControl
{
    /// <summary>
    /// Drag results are clamped into this range. For example, a start height of 200 dragged up 500
    /// pixels gives 600.
    /// </summary>
    private const double MinPanelHeight = 80;
    private const double MaxPanelHeight = 600;

    private LogPanelViewModel? _subscribed;

    public LogPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooks the previous model before switching, so an old model can no longer scroll this
        // panel.
        if (_subscribed is not null)
            _subscribed.ScrollToEndRequested -= ScrollToEnd;
        _subscribed = DataContext as LogPanelViewModel;
        if (_subscribed is not null)
            _subscribed.ScrollToEndRequested += ScrollToEnd;
    }

    private void ScrollToEnd()
    {
        // Posted at Background priority so the offset is read after pending layout has grown
        // Extent to include new lines.
        Dispatcher.UIThread.Post(() =>
            LogScroll.Offset = new Vector(LogScroll.Offset.X, LogScroll.Extent.Height),
            DispatcherPriority.Background);
    }

    // ---- resize grip: drag the top edge to change PanelHeight --------------

    private bool _resizing;
    private double _startY;
    private double _startHeight;

    private void OnResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LogPanelViewModel vm) return;
        _resizing = true;
        _startY = e.GetPosition(this).Y;
        _startHeight = vm.PanelHeight;
        // Capturing the pointer keeps move and release events coming to the grip even after the
        // pointer leaves it.
        e.Pointer.Capture(sender as IInputElement);
    }

    private void OnResizeMoved(object? sender, PointerEventArgs e)
    {
        if (!_resizing || DataContext is not LogPanelViewModel vm) return;
        // Example: pressing at Y 300 with height 200 and moving to Y 250 gives dy 50, so the
        // height becomes 250.
        var dy = _startY - e.GetPosition(this).Y;       // dragging up grows the panel
        vm.PanelHeight = Math.Clamp(_startHeight + dy, MinPanelHeight, MaxPanelHeight);
    }

    private void OnResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        _resizing = false;
        e.Pointer.Capture(null);
    }

    // ---- copy to the clipboard ---------------------------------------------

    private async void OnCopy(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not LogPanelViewModel vm) return;
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip is null) return;
        // Failures are only logged, because this handler is async void and no caller could catch
        // them.
        try { await clip.SetTextAsync(vm.VisibleText()); }
        catch (Exception ex) { DiagLog.Write("LogPanel clipboard: " + ex.Message); }
    }
}
