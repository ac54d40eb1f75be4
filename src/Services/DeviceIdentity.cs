/*
 * Builds an identity key for each device from its serial number, or from its MAC when there is no
 * serial. It collapses device lists that share a key, and uses that collapse to decide whether a
 * display name belongs to more than one distinct device.
 */
using DeviceFinder2.Models;

namespace DeviceFinder2.Services;

public static class DeviceIdentity
{
    public static string Key(Device device)
    {
        string sn = device.SerialNumber;
        // A blank serial falls back to the MAC; the serial is trimmed so that padded copies match,
        // and the prefixes keep a serial from equalling a MAC string.
        return string.IsNullOrWhiteSpace(sn)
            ? "mac:" + device.Mac
            : "sn:" + sn.Trim();
    }

    /// <summary>
    /// Keeps the first device seen for each key in its original position, with keys compared
    /// case-insensitively. A later duplicate replaces it only when prefer accepts the newcomer and
    /// rejects the kept one, so among several preferred devices the earliest wins.
    /// </summary>
    public static List<Device> Collapse(IEnumerable<Device> devices, Func<Device, bool>? prefer = null)
    {
        List<Device> kept = [];
        Dictionary<string, int> positions = new(StringComparer.OrdinalIgnoreCase);
        foreach (Device candidate in devices)
        {
            string key = Key(candidate);
            if (!positions.TryGetValue(key, out int index))
            {
                positions[key] = kept.Count;
                kept.Add(candidate);
                continue;
            }
            if (prefer is not null && prefer(candidate) && !prefer(kept[index]))
                kept[index] = candidate;
        }
        return kept;
    }

    public static bool IsNameAmbiguous(Device device, IReadOnlyList<Device> known)
    {
        string name = device.Name?.Trim() ?? "";
        if (name.Length is 0 || known is null)
            return false;
        // Repeated sightings of one device collapse to one, so the name is ambiguous only when two
        // or more distinct identities share it, ignoring case and surrounding spaces.
        return Collapse(known.Where(d => string.Equals(d.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))).Count > 1;
    }
}
