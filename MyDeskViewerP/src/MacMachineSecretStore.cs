using System.Security.Cryptography;

namespace pl.elmetix.MyDeskViewerP;

internal static class MacMachineSecretStore
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The machine's secret: 32 random bytes, created once and kept in a file only the owner can
    /// read. The server binds it to the machine ID on first contact.
    /// </summary>
    public static async Task<string> GetOrCreateAsync(string machineId, CancellationToken ct)
    {
        var path = Path.Combine(MacLocalPreferences.DataDirectory, $"machine-secret-{machineId}");
        await Gate.WaitAsync(ct);
        try
        {
            if (File.Exists(path) && (await File.ReadAllTextAsync(path, ct)).Trim() is { Length: > 0 } stored)
                return stored;
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            MacLocalPreferences.WriteOwnerOnly(path, secret);
            return secret;
        }
        finally
        {
            Gate.Release();
        }
    }
}
