using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using DeviceFinder2.Models;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>Opens/focuses the per-device metrics windows: one window per device, detached from the network window.</summary>
public static class MetricsViews
{
    /// <summary>
    /// Keyed by MAC, compared without case, so the same device differing only in letter case maps
    /// to one window.
    /// </summary>
    private static readonly Dictionary<string, MetricsWindow> _windows = new(StringComparer.OrdinalIgnoreCase);

    // The tabbed metrics window that holds merged charts alongside the individual device windows.
    private static MetricsHubWindow? _hub;

    /// <summary>Open windows plus merged device tabs.</summary>
    public static int OpenCount => _windows.Count + (_hub?.TabCount ?? 0);

    public static void Open(Window owner, Device device)
    {
        // A device without a MAC cannot be keyed or found again, so no chart opens for it.
        if (string.IsNullOrEmpty(device.Mac)) return;

        if (_windows.TryGetValue(device.Mac, out var window))
        {
            window.Activate();
            return;
        }
        // Already merged in the hub: focus its tab rather than spawning a duplicate window.
        if (_hub is not null && _hub.Focus(device.Mac))
        {
            _hub.Activate();
            return;
        }

        // New devices always land as tabs in the hub; a device only gets its own window through
        // Detach.
        _hub ??= CreateHub(owner);
        var view = new MetricsView();
        view.SetDevice(device);
        _hub.AddTab(view);
        _hub.Activate();
    }

    /// <summary>Move every open per-device window into the tabbed merge window (created if needed).</summary>
    public static void MergeAll(Window owner)
    {
        if (_windows.Count == 0) { _hub?.Activate(); return; }
        _hub ??= CreateHub(owner);
        // Snapshot the values because closing a window raises Closed, whose handler removes it
        // from the dictionary during the loop.
        foreach (var window in _windows.Values.ToArray())
        {
            var view = window.TakeView();
            window.Close();
            if (view is not null) _hub.AddTab(view);
        }
        // Clear again in case a Closed handler did not run synchronously, so no entry outlives its
        // moved view.
        _windows.Clear();
        _hub.Activate();
    }

    /// <summary>Opens a merged metrics window for every device on the network that has metrics recording running,
    /// and returns how many tabs were opened. Devices already open (in a tab or their own window) are focused
    /// rather than duplicated. Does nothing when no devices are recording.</summary>
    public static int OpenAllRecording(Window owner, IEnumerable<Device> devices)
    {
        var recording = MetricsRecorder.RecordingMacs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (recording.Count == 0) return 0;

        var opened = 0;
        // Every matching device is counted, including ones already open and only focused.
        foreach (var device in devices.Where(d => !string.IsNullOrEmpty(d.Mac) && recording.Contains(d.Mac)))
        {
            Open(owner, device);
            opened++;
        }
        // Pulls any matching device that sat in its own window into the hub as well.
        MergeAll(owner);
        return opened;
    }

    /// <summary>Undo the merge: pop every device tab back into its own metrics window, then close the empty
    /// merge window.</summary>
    public static void SplitAll(Window owner)
    {
        if (_hub is null) return;
        foreach (var view in _hub.TakeAllViews()) Detach(owner, view);
        _hub.Close();
    }

    /// <summary>Move a device view out of the merged hub into its own metrics window.</summary>
    public static void Detach(Window owner, MetricsView view)
    {
        if (string.IsNullOrEmpty(view.Mac)) return;
        var win = new MetricsWindow(view);
        _windows[view.Mac] = win;
        // Releasing on close stops the view's monitor; after TakeView, View is null and nothing is
        // released, since the view now lives in the hub.
        win.Closed += (_, _) => { _windows.Remove(view.Mac); win.View?.Release(); };
        win.Show(owner);
    }

    private static MetricsHubWindow CreateHub(Window owner)
    {
        var hub = new MetricsHubWindow(owner);
        // Clearing _hub here lets the next Open or MergeAll create a fresh hub.
        hub.Closed += (_, _) =>
        {
            // Closing with tabs still merged must stop their monitors too, not just orphan them.
            foreach (var view in hub.TakeAllViews()) view.Release();
            _hub = null;
        };
        hub.Show(owner);
        return hub;
    }
}
