using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>
/// Shown when a prebuilt tool executable the user has chosen to use can't be found (or isn't
/// usable on this system). Directs the user to download page and explains the situation.
/// </summary>
public partial class InstallToolDialog : Window
{
    private readonly string _url;
    private readonly string? _installerPath;

    /// <summary>
    /// With an empty URL, the download button only closes the dialog.
    /// </summary>
    public InstallToolDialog()
    {
        InitializeComponent();
        _url = "";
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so HeadingText and InstallButton exist
    /// before they are set.
    /// </summary>
    public InstallToolDialog(string toolName, string url, string? installerPath) : this()
    {
        _url = url;
        _installerPath = installerPath;
        HeadingText.Text = toolName + " is not installed";
        // show the install button only when an installer path is given
        InstallButton.IsVisible = !string.IsNullOrEmpty(installerPath);
    }

    private void OnRunInstaller(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_installerPath))
        {
            try
            {
                Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DiagLog.Write("InstallToolDialog: run installer failed: " + ex.Message);
            }
        }
        // Closes whether or not the launch worked; a failure is only logged.
        Close();
    }

    private void OnOpenUrl(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_url))
        {
            try
            {
                // Shell execute lets the OS open the URL in the default browser; without it, .NET
                // tries to run the URL as a program and throws.
                Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DiagLog.Write("InstallToolDialog: open url failed: " + ex.Message);
            }
        }
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
