/*
 * Derives a nine-digit machine ID. A non-blank caller-supplied ID wins; otherwise the OS machine
 * identifier is read, or failing that a random identifier saved in the data folder, and that
 * source is hashed into the ID. The derived value is cached in a static field, so later calls skip
 * both the OS read and the file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace pl.elmetix.MyDeskViewerP;

internal static class MacIdentity
{
    private static string? _cached;

    /// <summary>
    /// A stable nine-digit machine ID derived from the OS machine identifier (IOPlatformUUID on
    /// macOS, /etc/machine-id on Linux), or from a random one kept in the app's data folder. A
    /// non-blank preferred ID is returned as it is.
    /// </summary>
    public static string GetBestDeviceId(string? preferredId)
    {
        // The preferred ID is only trimmed; it is neither hashed nor cached, so it never changes
        // the derived ID.
        if (!string.IsNullOrWhiteSpace(preferredId)) return preferredId.Trim();
        if (_cached is not null) return _cached;
        var source = ReadOsMachineIdentifier() ?? ReadOrCreateStoredIdentifier();
        // Trimming and lower-casing the source keep the ID the same when the identifier differs
        // only in case or surrounding whitespace.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("MyDeskViewerP:" + source.Trim().ToLowerInvariant()));
        // The first eight hash bytes become a ulong that is mapped into 100,000,000 to
        // 999,999,999. For example, 1,234,567,890 % 900,000,000 = 334,567,890, plus 100,000,000
        // gives 434,567,890.
        return _cached = (100_000_000 + BitConverter.ToUInt64(hash, 0) % 900_000_000).ToString();
    }

    private static string? ReadOsMachineIdentifier()
    {
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/etc/machine-id"))
                return File.ReadAllText("/etc/machine-id").Trim() is { Length: > 0 } id ? id : null;
            if (!OperatingSystem.IsMacOS()) return null;
            var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var process = Process.Start(psi);
            // All output is read before waiting for exit, so a full output pipe cannot stall the
            // child while the parent waits on it.
            var output = process?.StandardOutput.ReadToEnd() ?? "";
            process?.WaitForExit();
            var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception ex)
        {
            // Any failure is logged and yields null, so the stored identifier is used instead.
            StabilityDiagnostics.Write("Identity", "OS machine identifier unreadable: " + ex.Message, "WARN");
            return null;
        }
    }

    private static string ReadOrCreateStoredIdentifier()
    {
        var path = Path.Combine(MacLocalPreferences.DataDirectory, "machine-identifier");
        // A missing or blank file gets a fresh identifier written over it.
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } stored) return stored;
        var created = Guid.NewGuid().ToString("N");
        MacLocalPreferences.WriteOwnerOnly(path, created);
        return created;
    }
}
