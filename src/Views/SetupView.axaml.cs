/*
 * Lets the setup screen pick files and run configuration actions for an SshSettingsViewModel or
 * the window's MainViewModel. Each browse handler checks the DataContext, opens the top level's
 * storage picker and writes a chosen local path back to the view model. The SSH key handler also
 * copies the key into the app's keys folder. Reset asks for confirmation, resets the config, then
 * shows the SSH dialog on the reset settings. Failures are logged through DiagLog, not shown to
 * the user.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model ends up pointing at the copy in AppPaths.KeysDir, not at the original file.
    /// If the copy throws, KeyFilePath keeps its old value.
    /// </summary>
    private async void OnBrowseKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SshSettingsViewModel vm) return;

        var top = TopLevel.GetTopLevel(this);
        var storage = top?.StorageProvider;
        if (storage is null) return;

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleziona la chiave privata SSH da importare",
            AllowMultiple = false,
        });
        var picked = files.FirstOrDefault()?.TryGetLocalPath();
        // A cancelled picker gives an empty list, and a non-local item gives a null path, so both
        // end here.
        if (string.IsNullOrEmpty(picked) || !File.Exists(picked)) return;

        try
        {
            AppPaths.EnsureConfigDir();
            // Only the file name is kept, so a key with the same name from another folder replaces
            // the earlier copy.
            string dest = Path.Combine(AppPaths.KeysDir, Path.GetFileName(picked));
            File.Copy(picked, dest, overwrite: true);
            vm.KeyFilePath = dest;
        }
        catch (Exception ex)
        {
            DiagLog.Write("Import chiave SSH fallito: " + ex.Message);
        }
    }

    private async void OnBrowseSshExe(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SshSettingsViewModel vm) return;
        var path = await PickExecutableAsync("Seleziona eseguibile SSH");
        if (!string.IsNullOrEmpty(path)) vm.SshClient.Executable = path;
    }

    private async void OnBrowseSftpExe(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SshSettingsViewModel vm) return;
        var path = await PickExecutableAsync("Seleziona eseguibile SFTP");
        if (!string.IsNullOrEmpty(path)) vm.SftpClient.Executable = path;
    }

    private async void OnBrowseVncExe(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SshSettingsViewModel vm) return;
        var path = await PickExecutableAsync("Seleziona eseguibile VNC");
        if (!string.IsNullOrEmpty(path)) vm.VncClient.Executable = path;
    }

    /// <summary>
    /// Returns null when there is no storage provider, the picker is cancelled or the item has no
    /// local path. Callers then leave the executable unchanged.
    /// </summary>
    private async Task<string?> PickExecutableAsync(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        var storage = top?.StorageProvider;
        if (storage is null) return null;

        var opts = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        };
        // On other systems no filter is set, so any file can be chosen.
        if (OperatingSystem.IsWindows())
        {
            opts.FileTypeFilter = new[]
            {
                new FilePickerFileType("Eseguibili Windows")
                {
                    Patterns = new[] { "*.exe", "*.com" },
                },
                FilePickerFileTypes.All,
            };
        }

        var files = await storage.OpenFilePickerAsync(opts);
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private void OnColumnsFontDropDown(object? sender, RoutedEventArgs e)
    {
        // Opening the list and focusing the picker lets the choice be made at once.
        ColumnsFontPicker.IsDropDownOpen = true;
        ColumnsFontPicker.Focus();
    }

    private void OnMacFontDropDown(object? sender, RoutedEventArgs e)
    {
        MacFontPicker.IsDropDownOpen = true;
        MacFontPicker.Focus();
    }

    private async void OnResetConfig(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless this control sits in a Window whose DataContext is a
        // MainViewModel.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (owner.DataContext is not MainViewModel mainVm) return;

        bool ok = await new ConfirmDialog(
                "Reset configuration",
                "This backs up and resets config.json and families.json to defaults. Device families reload after restarting the app. Continue?")
            .ShowDialog<bool>(owner);
        if (!ok) return;

        mainVm.ResetConfigToDefault();

        // The dialog edits the settings left by the reset, and they are saved only if it returns
        // true.
        if (await new SshConfigDialog(mainVm.SshSettings).ShowDialog<bool>(owner))
            mainVm.PersistSshConfig();
    }

    private void OnOpenConfigFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            AppPaths.EnsureConfigDir();
            // UseShellExecute hands the folder path to the system shell.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(AppPaths.ConfigDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagLog.Write("OnOpenConfigFolder failed: " + ex.Message);
        }
    }
}
