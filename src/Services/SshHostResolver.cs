using System;
using System.Collections.Generic;
using DeviceFinder2.Models;

namespace DeviceFinder2.Services;

/// <summary>
/// Sceglie l'indirizzo di rete attraverso cui aprire una connessione SSH
/// verso un device.
///
/// La scelta segue questo ordine:
///   1. l'indirizzo IP del device (o quello preferito, se indicato), se
///      risponde sulla porta SSH;
///   2. altrimenti il nome mDNS del device (nome + ".local"), salvo che il
///      nome sia condiviso tra piu' apparecchi, nel qual caso non si usa:
///      due device diversi non diventano uno.
///
/// L'esito viene tenuto in cache per un breve periodo, cosi' chiamanti
/// diversi vedono la stessa scelta.
/// </summary>
public static class SshHostResolver
{
    private const int SshPort = 22;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Sceglie l'host con cui aprire la connessione SSH del device. Se
    /// nessun candidato risponde, restituisce l'indirizzo di partenza.
    /// </summary>
    public static string Resolve(Device device, string? preferred, IReadOnlyList<Device> known)
    {
        // A non-blank preferred address replaces device.Ip as the first candidate.
        var first = string.IsNullOrWhiteSpace(preferred) ? device.Ip : preferred!;
        if (string.IsNullOrWhiteSpace(first))
        {
            // A blank start is neither probed nor cached. Null comes back as "".
            return first ?? "";
        }

        // Same MAC with a different start address gets its own entry. The dictionary ignores case,
        // so MAC letter case does not split entries.
        var key = device.Mac + "|" + first;
        lock (_gate)
        {
            // Entries older than CacheFor are ignored and later overwritten; nothing removes them.
            if (_cache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < CacheFor)
            {
                return cached.Host;
            }
        }

        // Probing runs outside the lock, since it can block for two 3 s probes. Concurrent callers
        // may both probe, and the last write wins.
        var host = Choose(device, first, known);

        lock (_gate)
        {
            _cache[key] = (host, DateTime.UtcNow);
        }
        return host;
    }

    /// <summary>
    /// Indirizzo verso cui aprire la connessione SSH, oppure null se
    /// l'apparecchio non e' raggiungibile da nessun candidato.
    /// </summary>
    public static string? Reachable(Device device, IReadOnlyList<Device> known, string? preferred = null)
    {
        var first = string.IsNullOrWhiteSpace(preferred) ? device.Ip : preferred!;
        if (string.IsNullOrWhiteSpace(first))
        {
            return null;
        }
        // Each CanConnect blocks up to ProbeTimeout, so the worst case is about 6 s.
        if (CanConnect(first))
        {
            return first;
        }

        // L'indirizzo non risponde sulla porta SSH: si prova il nome mDNS.
        var hostname = HostnameCandidate(device, known);
        if (hostname is null || !CanConnect(hostname))
        {
            return null;
        }
        LogHub.Append("Device", $"{first} does not answer on port {SshPort}; connecting via {hostname} instead.",
            LogLevel.Warning, device.Name + " " + device.Ip);
        return hostname;
    }

    private const string LocalDomain = ".local";

    /// <summary>
    /// Durata di validita' di una scelta in cache.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    private static readonly object _gate = new();
    private static readonly Dictionary<string, (string Host, DateTime At)> _cache = new(StringComparer.OrdinalIgnoreCase);

    private static string Choose(Device device, string first, IReadOnlyList<Device> known)
    {
        // Callers of Resolve always get a host. A failed probe is cached too, so for 60 s the
        // start address is returned without probing.
        return Reachable(device, known, first) ?? first;
    }

    private static string? HostnameCandidate(Device device, IReadOnlyList<Device> known)
    {
        var name = device.Name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        if (DeviceIdentity.IsNameAmbiguous(device, known))
        {
            DiagLog.Write($"SshHostResolver: '{name}' appartiene a più apparecchi distinti, nome mDNS non usato.");
            return null;
        }
        return name + LocalDomain;
    }

    /// <summary>
    /// Blocks the calling thread. This relies on TcpProbe not resuming on the caller's context.
    /// </summary>
    private static bool CanConnect(string host) =>
        TcpProbe.IsPortOpenAsync(host, SshPort, ProbeTimeout).GetAwaiter().GetResult();
}
