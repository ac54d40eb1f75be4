using System;
using System.IO;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DeviceFinder2.Services;

/// <summary>
/// Sessione sudo sopra un canale SSH gia' autenticato.
///
/// La password non transita sulla linea di comando. La tecnica e':
///
///   1. <c>mktemp</c> crea <c>/tmp/...</c> con nome non prevedibile e permessi
///      600, poi upload di <c>password + '\n'</c> in quel file, <c>chmod 600</c>;
///   2. <c>sudo -S sh -c 'comando' &lt; '/tmp/...'</c> (senza password,
///      <c>sudo -n</c> e nessun file).
///
/// Dispose rimuove sempre il file: la password non deve restare sul
/// dispositivo.
/// </summary>
internal sealed class SudoSession : IDisposable
{
    private readonly SshClient _ssh;
    private readonly string? _passwordFile;

    private SudoSession(SshClient ssh, string? passwordFile)
    {
        _ssh = ssh;
        _passwordFile = passwordFile;
    }

    /// <summary>
    /// Apre una sessione sudo. Con password vuota non crea niente: si usa
    /// <c>sudo -n</c>.
    /// </summary>
    public static SudoSession Open(SshClient ssh, SftpClient sftp, string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return new SudoSession(ssh, null);
        }

        // Il file esiste gia' con permessi 600 prima che vi si scriva la password.
        var mktemp = ssh.RunCommand("mktemp /tmp/.df2-sudo-XXXXXX");
        // Failure stops here, before the password is written anywhere.
        if (mktemp.ExitStatus != 0) throw new SshException("mktemp: " + mktemp.Error.Trim());
        var file = mktemp.Result.Trim();
        // The newline ends the line that sudo -S reads as the password.
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(password + "\n")))
        {
            sftp.UploadFile(stream, file);
        }

        var chmod = ssh.CreateCommand($"chmod 600 '{file}'");
        chmod.Execute();

        return new SudoSession(ssh, file);
    }

    /// <summary>
    /// Esegue <paramref name="command"/> come root. La password, se c'e',
    /// la fornisce il file gia' caricato da <see cref="Open"/>.
    /// </summary>
    public (int ExitStatus, string Output) Run(string command, TimeSpan timeout)
    {
        var sudoCommand = _passwordFile is null
            ? $"sudo -n sh -c {Quote(command)} 2>&1"
            : $"sudo -S -p '' sh -c {Quote(command)} < '{_passwordFile}' 2>&1";

        var cmd = _ssh.CreateCommand(sudoCommand);
        cmd.CommandTimeout = timeout;
        var output = cmd.Execute();
        // A missing exit status becomes -1, so callers see it as failure.
        return (cmd.ExitStatus ?? -1, output);
    }

    /// <summary>
    /// Example: it's becomes 'it'\''s'. Close the quote, add an escaped quote, reopen.
    /// </summary>
    public static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    public void Dispose()
    {
        if (_passwordFile is null)
        {
            return;
        }
        try
        {
            // -f keeps a file already gone from being an error.
            _ssh.RunCommand("rm -f '" + _passwordFile + "'");
        }
        catch
        {
            /* best effort: la connessione potrebbe essere gia' caduta */
        }
    }
}
