/*
 * Message window whose OK handler closes it without returning a result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DeviceFinder2.Views {
    public partial class FirewallDialog : Window {
public FirewallDialog() {
InitializeComponent();
}

private void OnOk(object? sender, RoutedEventArgs e) => Close();
    }
}
