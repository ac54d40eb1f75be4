using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DeviceFinder2.Models;
using DeviceFinder2.ViewModels;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DeviceFinder2.Services;

/// <summary>
/// Aggiorna (o installa da zero) il pacchetto Runtime CODESYS di un TC/PLX
/// caricando un archivio sul dispositivo via SFTP.
///
/// OPERAZIONE DISTRUTTIVA, il flusso e' questo:
///
///   1. prima si ferma codesys-control.service; se un passo successivo
///      fallisce, il servizio viene riavviato prima di uscire;
///   2. lo spazio libero su /data viene verificato prima di scrivere;
///   3. l'archivio viene verificato integro sul dispositivo (dimensione e
///      tar -tf) prima di toccare alcunche' del runtime esistente;
///   4. il backup di /data/codesys -> /data/codesys_bk avviene SOLO a
///      questo punto, cioe' con un archivio valido gia' in mano;
///   5. se l'estrazione fallisce si ripristina il backup e si riavvia il
///      servizio, senza riavvio del dispositivo;
///   6. il riavvio parte esclusivamente dopo il completamento di tutti i
///      passi precedenti.
/// </summary>
public static class TcToolsDeployer
{
    private const string RemoteTmpDir = "/data/tmp";
    private const string CodesysDir = "/data/codesys";
    private const string BackupDir = "/data/codesys_bk";

    /// <summary>Margine minimo su /data rispetto alla dimensione dell'archivio.</summary>
    private const int FreeSpaceFactor = 3;

    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ExtractTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RebootTimeout = TimeSpan.FromSeconds(15);

    public static Task<(bool Ok, string Log)> DeployAsync(
        Device device,
        SshSettingsViewModel settings,
        string localArchivePath,
        System.Action<string> onProgress)
    {
        // SSH.NET calls here block, so everything runs on the thread pool. onProgress is therefore
        // called off the UI thread.
        return Task.Run(() => Deploy(device, settings, localArchivePath, onProgress));
    }

    private static (bool Ok, string Log) Deploy(
        Device device,
        SshSettingsViewModel settings,
        string localArchivePath,
        System.Action<string> onProgress)
    {
        var log = new StringBuilder();

        // Checked before any connection, so other families are never touched.
        if (!device.IsTcOrPlx)
        {
            return (false, $"{device.Name}: famiglia {device.Family}, non TC/PLX. Operazione annullata.");
        }

        var fi = new FileInfo(localArchivePath);
        if (!fi.Exists)
        {
            return (false, "File non trovato: " + localArchivePath);
        }

        var remoteFileName = Path.GetFileName(localArchivePath);
        var remotePath = RemoteTmpDir + "/" + remoteFileName;

        try
        {
            onProgress("Connessione al dispositivo...");

            using var ssh = settings.CreateSshClient(device);
            using var sftp = settings.CreateSftpClient(device);
            ssh.Connect();
            sftp.Connect();

            var creds = settings.ResolveCredentials(
                SshSettingsViewModel.FamilyFor(device)?.Credentials);
            // Declared after ssh and sftp, so it is disposed first and removes the password file
            // while the connection is still open.
            using var sudo = SudoSession.Open(ssh, sftp, creds.Password);

            // 1. Il runtime in esecuzione si ferma prima di scriverci sopra.
            onProgress("Arresto del runtime Codesys...");
            var stop = Step(sudo, log, "systemctl stop codesys-control.service", ShortTimeout);
            // Tolerated so that a device where the service is missing or already stopped can still
            // be installed.
            if (stop.Exit != 0)
            {
                log.AppendLine($"(avviso: stop del servizio uscito con {stop.Exit}, si prosegue)");
            }

            // 2. Spazio libero: una scrittura a meta' per /data pieno
            //    lascerebbe il dispositivo senza runtime.
            onProgress("Verifica dello spazio libero...");
            // -P forces one line per filesystem. Field 4 is the space available in 1024-byte
            // blocks.
            var df = Step(sudo, log, "df -P /data | tail -1 | tr -s ' ' | cut -d' ' -f4", ShortTimeout);
            if (df.Exit == 0 && long.TryParse(df.Output.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var freeKiB))
            {
                // Example: a 40 MiB archive is 40960 KiB, times 3 gives 122880 KiB required.
                // Archives under 1 KiB require 0.
                var neededKiB = fi.Length / 1024L * FreeSpaceFactor;
                if (freeKiB < neededKiB)
                {
                    StartRuntime(sudo, log);
                    return Fail(log,
                        $"Spazio insufficiente su /data: liberi {freeKiB} KiB, " +
                        $"ne servono almeno {neededKiB} KiB.");
                }
            }
            else
            {
                log.AppendLine("(avviso: spazio libero non verificabile, si prosegue)");
            }

            // Cartella temporanea sul dispositivo.
            var mkdir = Step(sudo, log, $"mkdir -p {RemoteTmpDir} && chmod 777 {RemoteTmpDir}", ShortTimeout);
            if (mkdir.Exit != 0)
            {
                StartRuntime(sudo, log);
                return Fail(log, $"Impossibile creare {RemoteTmpDir} (exit {mkdir.Exit}).");
            }

            // Upload dell'archivio.
            onProgress($"Upload di {remoteFileName}...");
            UploadFile(sftp, localArchivePath, remotePath, fi.Length, onProgress);
            log.AppendLine($"$ upload {remoteFileName} -> {remotePath}");

            // 3. Verifica della dimensione e integrita' PRIMA del backup:
            //    se l'upload e' errato non si tocca il runtime buono.
            var stat = Step(sudo, log, $"stat -c %s {SudoSession.Quote(remotePath)}", ShortTimeout);
            // A truncated upload is caught here, before anything under /data/codesys changes.
            if (stat.Exit != 0
                || !long.TryParse(stat.Output.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var remoteSize)
                || remoteSize != fi.Length)
            {
                Cleanup(sudo, log);
                StartRuntime(sudo, log);
                return Fail(log,
                    $"Upload incompleto: sul dispositivo {stat.Output.Trim()} byte " +
                    $"invece di {fi.Length}. Il dispositivo non è stato modificato.");
            }

            onProgress("Verifica dell'archivio...");
            // Reading the whole listing walks the entire archive, hence the long timeout.
            var test = Step(sudo, log, $"tar -tf {SudoSession.Quote(remotePath)} > /dev/null", ExtractTimeout);
            if (test.Exit != 0)
            {
                Cleanup(sudo, log);
                StartRuntime(sudo, log);
                return Fail(log, "Archivio illeggibile o corrotto. Il dispositivo non è stato modificato.");
            }

            // 4. Backup del runtime attuale — solo ora che esiste un
            //    archivio valido da installare. Il backup precedente viene
            //    spostato in .old prima della rotazione, cosi' `mv` non
            //    annida un nuovo backup dentro quello vecchio.
            onProgress("Backup del runtime attuale...");
            // With set -e, the first failing rm or mv stops the script with a nonzero exit. With
            // no /data/codesys nothing moves and the exit is 0, as in a fresh install.
            var backup = Step(sudo, log,
                $"set -e; if [ -e {CodesysDir} ]; then rm -rf {BackupDir}.old; " +
                $"if [ -e {BackupDir} ]; then mv {BackupDir} {BackupDir}.old; fi; " +
                $"mv {CodesysDir} {BackupDir}; fi",
                ShortTimeout);
            if (backup.Exit != 0)
            {
                Cleanup(sudo, log);
                StartRuntime(sudo, log);
                return Fail(log,
                    $"Backup di {CodesysDir} non riuscito (exit {backup.Exit}). " +
                    "Il dispositivo non è stato modificato.");
            }

            // Estrazione alla radice: il tar contiene gia' la struttura
            // completa, quindi va in /.
            onProgress("Estrazione del pacchetto...");
            // Archive paths are taken relative to /. -v lists every extracted file into the log.
            var extract = Step(sudo, log, $"tar -xvf {SudoSession.Quote(remotePath)} -C /", ExtractTimeout);
            if (extract.Exit != 0)
            {
                // 5. Estrazione fallita: si ripristina il backup, senza riavvio.
                onProgress("Estrazione fallita: ripristino del runtime...");
                // Partly extracted files are removed first. After a fresh install with no backup,
                // /data/codesys is simply left absent.
                var restore = Step(sudo, log,
                    $"rm -rf {CodesysDir}; if [ -e {BackupDir} ]; then mv {BackupDir} {CodesysDir}; fi; rm -rf {RemoteTmpDir}",
                    ShortTimeout);
                // After a failed restore the service is not started on a half-written tree.
                if (restore.Exit == 0) StartRuntime(sudo, log);
                return Fail(log, restore.Exit == 0
                    ? "Estrazione fallita: runtime ripristinato dal backup, nessun riavvio."
                    : "Estrazione fallita e RIPRISTINO NON RIUSCITO: il dispositivo richiede un intervento manuale.");
            }

            Cleanup(sudo, log);

            // 6. Riavvio: ultima azione dell'intero flusso, lanciata in
            //    background con un breve ritardo.
            onProgress("Riavvio del dispositivo...");
            Reboot(sudo, log);

            log.AppendLine($"Installazione di {remoteFileName} completata: dispositivo in riavvio.");
            return (true, log.ToString());
        }
        catch (Exception ex)
        {
            DiagLog.Write($"TcToolsDeployer error ({device.Name}): {ex}");
            log.AppendLine($"Errore: {ex.Message}");
            return (false, log.ToString());
        }
    }

    /// <summary>Esegue un passo e ne scrive comando e output nel log.</summary>
    internal static (int Exit, string Output) Step(
        SudoSession sudo, StringBuilder log, string command, TimeSpan timeout)
    {
        log.AppendLine($"$ {command}");
        var (exit, output) = sudo.Run(command, timeout);
        if (!string.IsNullOrWhiteSpace(output))
        {
            log.AppendLine(output.TrimEnd());
        }
        return (exit, output);
    }

    private static void Cleanup(SudoSession sudo, StringBuilder log)
    {
        Step(sudo, log, $"rm -rf {RemoteTmpDir}", ShortTimeout);
    }

    /// <summary>Riavvia il runtime fermato al passo 1, quando l'installazione non va avanti.</summary>
    private static void StartRuntime(SudoSession sudo, StringBuilder log)
    {
        Step(sudo, log, "systemctl start codesys-control.service", ShortTimeout);
    }

    /// <summary>
    /// Richiede il riavvio esclusivamente a flusso concluso. La connessione
    /// puo' cadere a meta' comando, quindi le eccezioni di questo tipo sono
    /// attese e vanno ignorate.
    /// </summary>
    private static void Reboot(SudoSession sudo, StringBuilder log)
    {
        try
        {
            // sync flushes the new files first. Backgrounding with nohup and a 2 s delay lets the
            // command return before the link drops.
            Step(sudo, log, "sync; nohup sh -c 'sleep 2; reboot' > /dev/null 2>&1 &", RebootTimeout);
        }
        catch (Exception ex) when (ex is SshConnectionException or SshOperationTimeoutException
                                   or System.Net.Sockets.SocketException)
        {
            log.AppendLine("(connessione caduta durante il riavvio: atteso)");
            DiagLog.Write("TcToolsDeployer: connessione caduta al reboot (atteso): " + ex.Message);
        }
    }

    internal static (bool Ok, string Log) Fail(StringBuilder log, string message)
    {
        log.AppendLine(message);
        return (false, log.ToString());
    }

    private static void UploadFile(
        SftpClient sftp, string localPath, string remotePath, long size, System.Action<string> onProgress)
    {
        using var fs = File.OpenRead(localPath);
        int lastPct = -1;
        sftp.UploadFile(fs, remotePath, uploaded =>
        {
            // With an unknown size no percentage can be computed, so nothing is reported.
            if (size <= 0)
            {
                return;
            }
            // Widened to long before multiplying. Example: 512 of 2048 bytes gives 25.
            var pct = (int)((long)uploaded * 100 / size);
            if (pct == lastPct)
            {
                return;
            }
            lastPct = pct;
            onProgress($"Upload {pct}%");
        });
    }
}
