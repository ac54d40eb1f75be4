/*
 * Installs the test-kit package with opkg and starts its systemd service over SSH, running each
 * command as root through a sudo session. DeployAsync moves the blocking Deploy onto the thread
 * pool. Deploy opens SSH and SFTP, then runs three steps in order: refresh the package list,
 * force-reinstall the package, and enable and restart the service. It stops at the first step that
 * exits non-zero and returns a failure message for that step. The same log builder is passed to
 * every step and returned with the outcome, and any exception becomes a failed result instead of
 * being thrown.
 */
using System.Text;
using DeviceFinder2.Models;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Services;

/// <summary>
/// Installa (o reinstalla) l'ultima versione del JalvinexOS Test-Kit dal gestore pacchetti del
/// dispositivo e ne avvia il servizio, che risponde poi sulla porta 9453. Come per
/// <see cref="TcToolsDeployer"/>, i comandi girano come root tramite <see cref="SudoSession"/>.
/// </summary>
public static class TestKitDeployer
{
    private const string Package = "jalvinex-testkit";
    private const string Service = "jalvinex-testkit.service";

    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Used for both opkg steps; the service step gets the 60-second ShortTimeout.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);

    public static Task<(bool Ok, string Log)> DeployAsync(
        Device device, SshSettingsViewModel settings, Action<string> onProgress) =>
        Task.Run(() => Deploy(device, settings, onProgress));

    private static (bool Ok, string Log) Deploy(Device device, SshSettingsViewModel settings, Action<string> onProgress)
    {
        var log = new StringBuilder();
        try
        {
            onProgress("Connessione al dispositivo...");
            using var ssh = settings.CreateSshClient(device);
            using var sftp = settings.CreateSftpClient(device);
            ssh.Connect();
            sftp.Connect();

            var creds = settings.ResolveCredentials(SshSettingsViewModel.FamilyFor(device)?.Credentials);
            // The sudo password comes from the credentials of the device's family, as resolved by
            // the settings.
            using var sudo = SudoSession.Open(ssh, sftp, creds.Password);

            onProgress("Aggiornamento dell'elenco pacchetti...");
            if (TcToolsDeployer.Step(sudo, log, "opkg update", InstallTimeout).Exit != 0)
                return TcToolsDeployer.Fail(log, "Elenco pacchetti non aggiornato: Test-Kit non installato.");

            onProgress("Installazione del Test-Kit...");
            // --force-reinstall makes opkg install the package even when the same version is
            // already present.
            if (TcToolsDeployer.Step(sudo, log, $"opkg install --force-reinstall {Package}", InstallTimeout).Exit != 0)
                return TcToolsDeployer.Fail(log, "Installazione del Test-Kit non riuscita.");

            onProgress("Avvio del servizio Test-Kit...");
            // Because of &&, the restart runs only if enable succeeds, and the combined exit
            // status decides the step.
            if (TcToolsDeployer.Step(sudo, log, $"systemctl enable {Service} && systemctl restart {Service}", ShortTimeout).Exit != 0)
                return TcToolsDeployer.Fail(log, "Test-Kit installato ma il servizio non si avvia.");

            log.AppendLine("Test-Kit installato e avviato.");
            return (true, log.ToString());
        }
        catch (Exception ex)
        {
            DiagLog.Write($"TestKitDeployer error ({device.Name}): {ex}");
            // Only the message goes into the returned log; the full exception went to the
            // diagnostic log above.
            log.AppendLine($"Errore: {ex.Message}");
            return (false, log.ToString());
        }
    }
}
