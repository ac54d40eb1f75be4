/*
 * Code-behind for a window that confirms and starts a batch command over SSH on selected devices,
 * then lets results be copied. The run handler checks CanRunBatch, shows a modal confirmation with
 * the device count and command, and calls RunBatchAsync only after the user confirms. Copy
 * handlers turn BatchResult items into text and hand it to the window's clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;
using System;
using System.Text;
using System.Threading.Tasks;

namespace DeviceFinder2.Views;

public partial class BatchSshWindow : Window
{
    public BatchSshWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor builds the controls before the view model is
    /// bound.
    /// </summary>
    public BatchSshWindow(JalvinexViewModel vm) : this()
    {
        DataContext = vm;
    }

    private async void OnRunBatch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm || !vm.CanRunBatch)
        {
            return;
        }

        int selected = vm.SelectedCount;

        bool confirmed = await new ConfirmDialog(
            title: "Run on selected devices",
            message: $"Run this command on {selected} selected device(s) over SSH?" +
                     $"\n\n{vm.BatchCommand}")
            .ShowDialog<bool>(this);

        if (!confirmed)
        {
            return;
        }

        await vm.RunBatchAsync();
    }

    private async void OnCopyOne(object? sender, RoutedEventArgs e)
    {
        // The sender's DataContext decides which result is copied; any other sender copies
        // nothing.
        if (sender is Control ctrl && ctrl.DataContext is BatchResult result)
        {
            await CopyToClipboardAsync(result.Output ?? "");
        }
    }

    private async void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        foreach (BatchResult result in vm.BatchResults)
        {
            // Each result becomes a header like "=== name (ip) — status ===", then its output and
            // a blank line.
            sb.AppendLine($"=== {result.DeviceName} ({result.Ip}) — {result.StatusText} ===");
            sb.AppendLine(result.Output ?? "");
            sb.AppendLine();
        }

        // TrimEnd drops the trailing blank line; with no results an empty string is copied.
        await CopyToClipboardAsync(sb.ToString().TrimEnd());
    }

    private async Task CopyToClipboardAsync(string text)
    {
        Avalonia.Input.Platform.IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a top level or clipboard the copy does nothing.
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so they never escape the async void handlers
            // awaiting this.
            DiagLog.Write("BatchSshWindow clipboard: " + ex.Message);
        }
    }
}
