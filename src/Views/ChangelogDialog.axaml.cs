using System;
using System.Collections.Generic;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>
/// Dialog that summarises the release notes, either in welcome mode (first
/// run) or in "what's new" mode (after an update).
/// </summary>
public partial class ChangelogDialog : Window
{
    public IReadOnlyList<ChangelogSection> Sections { get; }
    public string HeaderText { get; }
    public string SubHeaderText { get; }

    /// <summary>
    /// Parameterless constructor gives the designer and XAML loader an empty dialog.
    /// </summary>
    public ChangelogDialog() : this(Array.Empty<ChangelogSection>(), isFirstRun: false) { }

    public ChangelogDialog(IReadOnlyList<ChangelogSection> sections, bool isFirstRun)
    {
        Sections = sections;
        HeaderText = isFirstRun ? "Welcome to DeviceFinder2" : "DeviceFinder2 has been updated";
        SubHeaderText = isFirstRun
            ? "Here is what this version does."
            : "Here is what changed since the version you were using.";
        DataContext = this;
        InitializeComponent();
    }

    // Size at 65% of the usable screen (converted to DIPs), then centre
    // on the owner explicitly.
    private const double ScreenFraction = 0.65;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Sizing runs after opening, when the window has a screen.
        SizeToScreen();
    }

    private void SizeToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;
        // A non-positive scaling would divide by zero or flip signs, so it falls back to 1.
        double scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        double screenW = screen.WorkingArea.Width / scale;
        double screenH = screen.WorkingArea.Height / scale;
        // The upper bound stops MinWidth pushing the dialog past a small screen; on a screen
        // smaller than MinWidth the lower bound gives way, so Clamp never gets min > max.
        Width = Math.Clamp(screenW * ScreenFraction, Math.Min(MinWidth, screenW), screenW);
        Height = Math.Clamp(screenH * ScreenFraction, Math.Min(MinHeight, screenH), screenH);
        CenterOnOwner(screen, scale);
    }

    private void CenterOnOwner(Avalonia.Platform.Screen screen, double scale)
    {
        if (Owner is not Window owner) return;
        var ownerSize = owner.FrameSize ?? owner.ClientSize;
        // Window sizes are in DIPs but Position is in physical pixels, so sizes are scaled back up
        // before centring, e.g. 800 DIPs at 1.5 scaling is 1200 px.
        int dialogW = (int)(Width * scale);
        int dialogH = (int)(Height * scale);
        int ownerW = (int)(ownerSize.Width * scale);
        int ownerH = (int)(ownerSize.Height * scale);
        int x = owner.Position.X + (ownerW - dialogW) / 2;
        int y = owner.Position.Y + (ownerH - dialogH) / 2;
        var work = screen.WorkingArea;
        // Clamp keeps the dialog inside the working area; the Math.Max upper bound stops Clamp
        // throwing when the dialog is wider than the screen, pinning it to the left edge instead.
        x = Math.Clamp(x, work.X, Math.Max(work.X, work.X + work.Width - dialogW));
        y = Math.Clamp(y, work.Y, Math.Max(work.Y, work.Y + work.Height - dialogH));
        Position = new PixelPoint(x, y);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
