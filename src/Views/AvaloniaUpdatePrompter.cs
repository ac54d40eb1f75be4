/*
 * Shows the update confirmation dialog modally over the owner window and returns the user's
 * choice.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using DeviceFinder2.Services;

namespace DeviceFinder2.Views;

/// <summary>
/// Implementazione Avalonia del prompt di aggiornamento.
/// </summary>
public sealed class AvaloniaUpdatePrompter : IUpdatePrompter
{
    private readonly Window? _owner;

    public AvaloniaUpdatePrompter(Window? owner) => _owner = owner;

    public Task<bool> AskInstallAsync(string current, string next)
    {
        var dlg = new UpdatePromptDialog(current, next);
        // Completes with the value the dialog passes to Close: true from its install handler,
        // false from its later handler.
        return dlg.ShowDialog<bool>(_owner!);
    }
}
