using System.Diagnostics;
using System.Net.Http.Json;
using Avalonia.Controls.ApplicationLifetimes;

namespace DeviceFinder2.Services;

/// <summary>Chiede all'utente se installare una nuova versione.</summary>
public interface IUpdatePrompter
{
    /// <summary>True: installa ora; false: più tardi.</summary>
    Task<bool> AskInstallAsync(string current, string next);
}

/// <summary>
/// Controllo aggiornamenti all'avvio: l'indirizzo UpdateUrl di config.json (vuoto: nessun controllo)
/// risponde con {"Version": "x.y.z", "Package": "nome-o-indirizzo"}. Se la versione e' piu' nuova
/// di <see cref="BuildInfo.Version"/> si chiede all'utente; "Installa ora" scarica il pacchetto
/// nella cartella dei download, lo avvia e chiude il programma. Un errore finisce nel log, mai
/// in un crash.
/// </summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private sealed record UpdateInfo(string Version, string Package);

    public static async Task RunAsync(IUpdatePrompter prompter)
    {
        try
        {
            var url = AppSettings.Load().UpdateUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            var info = await Http.GetFromJsonAsync<UpdateInfo>(url);
            if (info is null || ChangelogService.Compare(ChangelogService.Parse(info.Version),
                    ChangelogService.Parse(BuildInfo.Version)) <= 0)
            {
                DiagLog.Write($"UpdateChecker: {BuildInfo.Version} è aggiornata.");
                return;
            }
            if (!await prompter.AskInstallAsync(BuildInfo.Version, info.Version))
            {
                DiagLog.Write($"UpdateChecker: {info.Version} rimandata.");
                return;
            }

            var source = new Uri(new Uri(url), info.Package);
            Directory.CreateDirectory(AppPaths.DownloadsDir);
            var target = Path.Combine(AppPaths.DownloadsDir, Path.GetFileName(source.LocalPath));
            await using (var file = File.Create(target))
            await using (var body = await Http.GetStreamAsync(source))
                await body.CopyToAsync(file);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);

            LogHub.Append(LogHub.DiagSource, $"Aggiornamento {info.Version} scaricato in {target}: avvio dell'installazione.", LogLevel.Success);
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception ex)
        {
            LogHub.Append(LogHub.DiagSource, "Controllo aggiornamenti non riuscito: " + ex.Message, LogLevel.Warning);
        }
    }
}
