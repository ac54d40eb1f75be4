/*
 * Yes/no prompt window; its handlers close it, returning true or false as the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DeviceFinder2.Views {
    public partial class ConfirmDialog : Window {
public ConfirmDialog() {
InitializeComponent();
}

/// <summary>
/// Chains to this() so MessageText exists before it is assigned.
/// </summary>
public ConfirmDialog(string title, string message) : this() {
Title = title;
MessageText.Text = message;
}

private void OnYes(object? sender, RoutedEventArgs e) => Close(true);
private void OnNo(object? sender, RoutedEventArgs e) => Close(false);
    }
}
