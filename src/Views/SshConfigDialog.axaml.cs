using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

/// <summary>
/// Modal that configures SSH defaults: custom password OR private key.
/// When a key is chosen, the file is copied into the application's keys folder.
/// Returns true if the user saved.
/// </summary>
public partial class SshConfigDialog : Window
{
    public SshConfigDialog()
    {
        InitializeComponent();
    }

    public SshConfigDialog(SshSettingsViewModel ssh) : this()
    {
        DataContext = ssh;
    }

    private async void OnBrowseKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SshSettingsViewModel vm) return;
        var top = GetTopLevel(this);
        if (top?.StorageProvider is not { } provider) return;

        var picked = (await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select the private SSH key to import",
            AllowMultiple = false,
        })).FirstOrDefault();

        // Null when the picker is cancelled or the item has no local path.
        var src = picked?.TryGetLocalPath();
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
        try
        {
            AppPaths.EnsureConfigDir();
            // Only the file name is kept, so importing a key with the same name replaces the
            // earlier copy in the keys folder.
            var dest = Path.Combine(AppPaths.KeysDir, Path.GetFileName(src));
            File.Copy(src, dest, true);
            // Set only after the copy succeeds; on any failure the previous key path stays.
            vm.KeyFilePath = dest;
        }
        catch (System.Exception ex)
        {
            DiagLog.Write("SshConfigDialog: import chiave fallito: " + ex.Message);
        }
    }

    /// <summary>
    /// The caller receives true here, false on Cancel.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
