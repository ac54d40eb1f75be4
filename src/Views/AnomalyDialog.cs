/*
 * Builds a popup window that shows a device's anomaly messages as a bulleted list under a heading,
 * with fixed advice text, and exposes these strings to bindings through itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DeviceFinder2.Views;

/// <summary>
/// Shows the anomalies of the selected device as a popup.
/// </summary>
public partial class AnomalyDialog : Window
{
    /// <summary>What to do about the anomalies.</summary>
    public string Advice { get; } =
        "Reconfigure the device from the side panel: use \"Network configuration\" to fix the IP, " +
        "and \"Sync time\" to fix the clock.";

    public string Heading { get; }
    public string Body { get; }

    /// <summary>
    /// Passes an empty name and no messages, which yields the generic heading and an empty body.
    /// </summary>
    public AnomalyDialog() : this("", Array.Empty<string>()) { }

    public AnomalyDialog(string deviceName, IReadOnlyList<string> messages)
    {
        // A null, empty or whitespace name falls back to the generic heading.
        Heading = string.IsNullOrWhiteSpace(deviceName)
            ? "The selected device has anomalies:"
            : $"Device \"{deviceName}\" has anomalies:";
        // Two messages "A" and "B" become "•  A\n•  B"; no messages give an empty string.
        Body = string.Join("\n", messages.Select(m => "•  " + m));
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// Closes without returning a result.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close();
}
