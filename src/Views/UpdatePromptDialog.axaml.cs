using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DeviceFinder2.Views;

/// <summary>
/// Modale di conferma aggiornamento: mostra la versione attuale, la nuova e
/// chiede se installare ora (riavvia l'app) oppure più tardi (prosegue).
/// </summary>
public partial class UpdatePromptDialog : Window
{
    public string CurrentVersion { get; }
    public string NewVersion { get; }

    public UpdatePromptDialog() : this("-", "-") { }

    public UpdatePromptDialog(string current, string next)
    {
        CurrentVersion = current;
        NewVersion     = next;
        // Set before InitializeComponent so the compiled bindings find both version strings on
        // this window.
        DataContext    = this;
        InitializeComponent();
    }

    /// <summary>
    /// Dialog result: true installs now, false postpones.
    /// </summary>
    private void OnInstall(object? sender, RoutedEventArgs e) => Close(true);
    private void OnLater(object? sender, RoutedEventArgs e)   => Close(false);
}
