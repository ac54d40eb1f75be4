/*
 * Code-behind for a view whose handlers read the JalvinexViewModel from DataContext, ask for
 * confirmation in a modal dialog, and then call the view model to act on the selected devices. One
 * batch SSH window is kept per view and reused until it closes. Each handler returns early when
 * DataContext is not that view model or when there are no targets.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class JalvinexView : UserControl
{
    /// <summary>
    /// Holds the open batch window, or null. The Closed handler clears it so the next click creates
    /// a new one.
    /// </summary>
    private BatchSshWindow? _batchWindow;

    public JalvinexView()
    {
        InitializeComponent();
    }

    // --- Apri la finestra batch SSH dedicata ---
    private void OnOpenBatch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm) return;
        // A repeat click brings the existing window forward instead of opening a second one.
        if (_batchWindow is not null) { _batchWindow.Activate(); return; }
        _batchWindow = new BatchSshWindow(vm);
        // Without this reset, the next click would try to activate a window that has already
        // closed.
        _batchWindow.Closed += (_, _) => _batchWindow = null;
        // When an owning Window is found, the batch window is shown with it as owner; otherwise it
        // opens without an owner.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is not null) _batchWindow.Show(owner);
        else _batchWindow.Show();
    }

    // --- Batch Test-Kit: conferma poi azione sulla selezione ---
    private async void OnInstallTestKit(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm) return;
        var n = vm.TargetCount;
        if (n == 0) return;
        bool ok = true;
        // ok starts as true, so if the view has no Window ancestor the install runs without a
        // confirmation dialog.
        if (TopLevel.GetTopLevel(this) is Window w)
            ok = await new ConfirmDialog("Installa o Aggiorna Test-Kit",
                $"Installare o aggiornare il JalvinexOS Test-Kit su {n} apparecchio/i?\n\n" +
                "Viene installata l'ultima versione disponibile, anche dove il Test-Kit c'è già. " +
                "L'operazione può richiedere alcuni minuti per dispositivo.").ShowDialog<bool>(w);
        if (ok) await vm.InstallTestKitForSelectedAsync();
    }

    // --- Tools TC o PLX: installa il pacchetto relativo sui device selezionati (alert + riavvio) ---
    private async void OnUpgradeTcTools(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm) return;
        var art = vm.SelectedToolArtifact;
        var n = vm.ToolTargetCount;
        // Nothing is done without a chosen package or at least one device of the matching family.
        if (art is null || n == 0) return;
        var sel = vm.TargetCount;
        // Example: with 5 devices selected and 3 in the tool family, the message adds that the
        // other 2 will be ignored.
        var extra = sel > n
            ? $"\n\nAltri {sel - n} apparecchi selezionati non sono {vm.ToolFamilyName} e verranno ignorati." : "";
        bool ok = true;
        if (TopLevel.GetTopLevel(this) is Window w)
            ok = await new ConfirmDialog($"Installa pacchetto {vm.ToolFamilyName}",
                $"Installare «{art.Name}» su {n} apparecchio/i {vm.ToolFamilyName}?\n\n" +
                "Il runtime Codesys viene fermato, /data/codesys viene spostata in /data/codesys_bk, " +
                "il pacchetto viene estratto e i dispositivi vengono RIAVVIATI.\n\n" +
                "Non scollegare l'alimentazione durante l'operazione." + extra).ShowDialog<bool>(w);
        if (ok) await vm.InstallToolForSelectedAsync();
    }

    // --- Batch: apre il Test-Kit nel browser per ogni selezionato ---
    private async void OnOpenTestKit(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JalvinexViewModel vm) return;
        var n = vm.TargetCount;
        if (n == 0) return;
        bool ok = true;
        if (TopLevel.GetTopLevel(this) is Window w)
            ok = await new ConfirmDialog("Apri Test-Kit",
                $"Aprire {n} schede del browser su https://<host>.local:9453?")
                .ShowDialog<bool>(w);
        // Unlike the install handlers, this call is synchronous, so it is not awaited.
        if (ok) vm.OpenTestKitForSelected();
    }

}
