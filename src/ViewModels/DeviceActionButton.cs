using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// Represents an action button for a device.
/// </summary>
/// <param name="title">The title of the button.</param>
/// <param name="execute">The async method to call when the button is pressed.</param>
/// <param name="iconPath">The XAML icon path.</param>
/// <param name="iconAlign">The icon alignment.</param>
/// <param name="showTitle">Whether or not to show the title.</param>
public sealed class DeviceActionButton(string title, Func<Task> execute, string? iconPath = null, IconAlign iconAlign = IconAlign.Left, bool showTitle = true, bool fullWidth = false, string? tooltip = null, double buttonHeight = 45, double iconSize = 40)
{
    public string Title { get; } = title;
    /// <summary>
    /// Both constructors end here, since the Action overload wraps its delegate in an already
    /// completed task. AsyncRelayCommand by default reports it cannot execute while a run is still
    /// pending, so clicks during a long action are not started again.
    /// </summary>
    public IAsyncRelayCommand ExecuteCommand { get; } = new AsyncRelayCommand(execute);
    public string? IconPath { get; } = iconPath;
    public IconAlign IconAlign { get; } = iconAlign;
    public bool ShowTitle { get; } = showTitle;
    public bool FullWidth { get; } = fullWidth;
    public string? Tooltip { get; } = tooltip;
    /// <summary>
    /// A null, empty or whitespace-only Tooltip falls back to Title, so this is blank only when
    /// Title is blank too.
    /// </summary>
    public string TooltipText => !string.IsNullOrWhiteSpace(Tooltip) ? Tooltip : Title;
    public double ButtonHeight { get; } = buttonHeight;
    public double IconSize { get; } = iconSize;
    /// <summary>
    /// Any IconAlign other than Center or Right, including undefined values, maps to Left.
    /// </summary>
    public HorizontalAlignment ContentAlignment => IconAlign switch
    {
        IconAlign.Center => HorizontalAlignment.Center,
        IconAlign.Right => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Left,
    };

    /// <summary>
    /// Represents an action button for a device.
    /// </summary>
    /// <param name="title">The title of the button.</param>
    /// <param name="execute">The method to call when the button is pressed.</param>
    /// <param name="iconPath">The XAML icon path.</param>
    /// <param name="iconAlign">The icon alignment.</param>
    /// <param name="showTitle">Whether or not to show the title.</param>
    public DeviceActionButton(string title, Action execute, string? iconPath = null, IconAlign iconAlign = IconAlign.Left, bool showTitle = true, bool fullWidth = false, string? tooltip = null, double buttonHeight = 45, double iconSize = 40) : this(title, () => { execute(); return Task.CompletedTask; }, iconPath, iconAlign, showTitle, fullWidth, tooltip, buttonHeight, iconSize)
    {
    }
}
