using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceFinder2.Models;
using FluentFTP;

namespace DeviceFinder2.Services;

/// <summary>
/// Accesso al repository FTP che distribuisce i pacchetti Runtime CODESYS
/// per apparecchi TC/PLX.
///
/// Questa classe centralizza host, credenziali e timeout in un punto solo.
///
/// Tutte le operazioni di rete hanno un timeout: un server FTP non
/// raggiungibile o lento non deve mai bloccare DeviceFinder.
/// </summary>
public static class JalvinexFtpRepo
{
    public static string Host { get; set; } = "downloads.example";
    private const string User = "<ftp-user>";
    private const string Password = "<ftp-password>";

    /// <summary>
    /// Le due cartelle del repository: una per i TC, una per i PLX.
    /// </summary>
    public const string TcToolsDir  = "/Linux/TCxxx-A-Px/Tools/";
    public const string PlxToolsDir = "/Linux/PLXxxx/Tools/";

    /// <summary>
    /// Matched as case-insensitive suffixes, so "Runtime.TAR.GZ" counts; the server's other files
    /// are never listed.
    /// </summary>
    private static readonly string[] ArchiveExtensions =
    {
        ".tar.gz", ".tgz", ".tar", ".tar.xz", ".tar.bz2"
    };

    /// <summary>
    /// One budget for connect, listing and existence check together, not for each call.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Covers the whole transfer, resume included; a large archive on a slow line must finish
    /// within it.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Elenca gli archivi presenti nella cartella sul server. Una cartella
    /// vuota non basta a distinguere "non ci sono file" da "la cartella non
    /// esiste": per questo, a lista vuota, si chiede esplicitamente al server.
    /// </summary>
    public static async Task<(bool ok, IReadOnlyList<RemoteArtifact> files, string error)> ListAsync(
        string remoteDir, CancellationToken ct = default)
    {
        try
        {
            // Caller cancellation and the timeout both end as OperationCanceledException, which
            // Describe reports as timed out.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ListTimeout);

            await using var client = CreateClient();
            await client.Connect(cts.Token);

            var items = await client.GetListing(remoteDir, FtpListOption.Modify | FtpListOption.Size, cts.Token);
            // The existence check runs only on an empty listing, so a populated folder costs a
            // single listing.
            if (items.Length == 0 && !await client.DirectoryExists(remoteDir, cts.Token))
            {
                return (false, System.Array.Empty<RemoteArtifact>(), $"cartella non trovata sul server ({remoteDir})");
            }

            // An unknown size (negative) becomes 0, and a missing time (MinValue) becomes null and
            // sorts last. Newest comes first, and equal times fall back to name, descending,
            // ignoring case.
            var files = items
                .Where(i => i.Type == FtpObjectType.File && IsArchive(i.Name))
                .Select(i => new RemoteArtifact(i.Name, i.Size > 0 ? i.Size : 0,
                    i.Modified == System.DateTime.MinValue ? null : i.Modified))
                .OrderByDescending(f => f.Modified ?? System.DateTime.MinValue)
                .ThenByDescending(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only the success path disconnects politely; on exceptions the await using still
            // disposes the client.
            await client.Disconnect(cts.Token);
            return (true, files, "");
        }
        catch (System.Exception ex)
        {
            DiagLog.Write($"JalvinexFtpRepo.ListAsync({remoteDir}): {ex}");
            return (false, System.Array.Empty<RemoteArtifact>(), Describe(ex));
        }
    }

    /// <summary>
    /// Scarica il file nella cartella locale persistente per lo stesso
    /// percorso remoto. Se il file esiste gia' ed e' della dimensione
    /// attesa, non lo riscarica. Scrive su un .part e lo rinomina solo a
    /// scaricamento concluso, cosi' un'interruzione non lascia mai un
    /// archivio monco con il nome buono.
    /// </summary>
    public static async Task<(bool ok, string localPath, bool usedCache, string error)> EnsureLocalAsync(
        string remoteDir, RemoteArtifact file, System.Action<string>? onProgress = null,
        CancellationToken ct = default)
    {
        var dir = LocalDirFor(remoteDir);
        var localPath = Path.Combine(dir, file.Name);
        var partPath = localPath + ".part";

        // The name comes from the server, so "../x" or a nested path would resolve outside the
        // folder. It is rejected before any folder is created.
        if (!IsInsideDir(dir, localPath))
        {
            DiagLog.Write($"JalvinexFtpRepo.EnsureLocalAsync({remoteDir}{file.Name}): nome file non valido");
            return (false, "", false, $"nome file non valido ({file.Name})");
        }

        try
        {
            Directory.CreateDirectory(dir);

            var existing = new FileInfo(localPath);
            // Reuse needs a known remote size. With size 0 the file is always downloaded again,
            // because an empty or truncated local copy cannot be told apart.
            if (existing.Exists && file.Size > 0 && existing.Length == file.Size)
            {
                return (true, localPath, true, "");
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DownloadTimeout);

            await using var client = CreateClient();
            await client.Connect(cts.Token);

            // Avanzamento in percentuale intera, notificato solo quando cambia.
            int lastPct = -1;
            // Progress<T> posts to the context captured here, so onProgress can run on the UI
            // thread. lastPct drops repeats of the same integer.
            var progress = new System.Progress<FtpProgress>(p =>
            {
                var pct = (int)p.Progress;
                if (pct == lastPct)
                {
                    return;
                }
                lastPct = pct;
                onProgress?.Invoke($"Download {file.Name}: {pct}%");
            });

            // Resume continues a .part left behind when the process died mid-download. Failures
            // handled here delete it, so they restart from zero.
            var status = await client.DownloadFile(partPath, remoteDir.TrimEnd('/') + "/" + file.Name,
                FtpLocalExists.Resume, FtpVerify.None, progress, cts.Token);

            await client.Disconnect(cts.Token);

            if (status != FtpStatus.Success)
            {
                TryDelete(partPath);
                return (false, "", false, $"download non riuscito ({status})");
            }

            // overwrite replaces a complete file whose size no longer matches the server.
            File.Move(partPath, localPath, overwrite: true);
            return (true, localPath, false, "");
        }
        catch (System.Exception ex)
        {
            DiagLog.Write($"JalvinexFtpRepo.EnsureLocalAsync({remoteDir}{file.Name}): {ex}");
            TryDelete(partPath);
            return (false, "", false, Describe(ex));
        }
    }

    /// <summary>
    /// Percorso locale deducibile da un percorso remoto: ogni segmento
    /// remoto diventa una sottocartella della cartella dei download.
    /// </summary>
    public static string LocalDirFor(string remoteDir)
    {
        var parts = remoteDir
            .Split('/', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(Sanitize);
        // Example: "/Linux/PLXxxx/Tools/" gives DownloadsDir/Linux/PLXxxx/Tools. Empty segments
        // are dropped, so leading and trailing slashes add no levels.
        return Path.Combine(new[] { AppPaths.DownloadsDir }.Concat(parts).ToArray());
    }

    private static AsyncFtpClient CreateClient()
    {
        var client = new AsyncFtpClient(Host, User, Password);
        // Milliseconds: 10 s to connect, 30 s without data before a read fails.
        client.Config.ConnectTimeout = 10_000;
        client.Config.ReadTimeout = 30_000;
        client.Config.DataConnectionConnectTimeout = 10_000;
        client.Config.DataConnectionReadTimeout = 30_000;
        client.Config.EncryptionMode = FtpEncryptionMode.None;
        // Passivo obbligatorio: il PC non e' raggiungibile dall'esterno.
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        client.Config.RetryAttempts = 2;
        return client;
    }

    private static bool IsArchive(string name) =>
        ArchiveExtensions.Any(ext => name.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase));

    private static bool IsInsideDir(string dir, string path)
    {
        // The trailing separator keeps "/dl/Tools" from accepting "/dl/ToolsX/a". The second check
        // requires the file to sit directly in the folder, not in a subfolder.
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // Case is ignored only on Windows, matching how its file system compares names.
        var comparison = System.OperatingSystem.IsWindows()
            ? System.StringComparison.OrdinalIgnoreCase
            : System.StringComparison.Ordinal;
        return full.StartsWith(baseDir, comparison)
            && string.Equals(Path.GetDirectoryName(full), baseDir.TrimEnd(Path.DirectorySeparatorChar), comparison);
    }

    private static string Sanitize(string segment)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_', so the length is kept. On Windows "a:b" becomes
        // "a_b".
        return new string(segment.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Caller cancellation is reported as a timeout too. An inner exception adds its message in
    /// parentheses.
    /// </summary>
    private static string Describe(System.Exception ex) =>
        ex is System.OperationCanceledException ? "tempo scaduto" : ex.InnerException is { } inner
            ? $"{ex.Message} ({inner.Message})" : ex.Message;
}
