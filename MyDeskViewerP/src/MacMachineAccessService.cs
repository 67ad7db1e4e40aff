/*
 * Reads and changes this machine's remote-access settings on the server: the access password, the
 * allow-without-password preference and a lowercase custom ID. Every server call goes through
 * RunAsync, which resolves the device ID, gets or creates the stored machine secret and opens an
 * api client. RunAsync then hands that client, ID and secret to the caller's lambda. Each public
 * method checks the response's Ok flag and value, and turns a bad response into an exception
 * instead of returning partial data. GeneratePassword makes a password locally and never calls the
 * server.
 */
using elmetix;
using pl.elmetix.eViewCore;
using System.Security.Cryptography;

namespace pl.elmetix.MyDeskViewerP;

internal static class MacMachineAccessService
{
    /// <summary>
    /// Makes two server calls in sequence, and the preference is fetched only after the password
    /// has been read and validated.
    /// </summary>
    public static async Task<MacMachineAccessSnapshot> LoadAsync(CancellationToken ct)
    {
        var machineId = GetMachineId();
        var password = await RunAsync(
            (client, id, secret, token) => client.GetMachineAccessPasswordAsync(id, secret, token),
            ct);
        if (!password.Ok ||
            string.IsNullOrWhiteSpace(password.Password) ||
            password.Password.Length < 3)
        {
            throw new InvalidOperationException("The server did not return a valid access password.");
        }

        var preference = await RunAsync(
            (client, id, secret, token) =>
                client.GetMachineAccessPreferenceAsync(id, secret, token),
            ct);
        if (!preference.Ok)
        {
            throw new InvalidOperationException(
                "The server did not return the access preference.");
        }

        return new MacMachineAccessSnapshot(
            machineId,
            password.Password,
            preference.AllowWithoutPrompt);
    }

    public static async Task<string> SetPasswordAsync(
        string password,
        CancellationToken ct)
    {
        // Null becomes empty, so it fails the length check below. Trimming happens first, so "  ab
        // " becomes "ab" with length 2 and is rejected.
        password = (password ?? "").Trim();
        if (password.Length is < 3 or > 128)
        {
            throw new ArgumentOutOfRangeException(
                nameof(password),
                "Access password must contain 3 to 128 characters.");
        }

        var response = await RunAsync(
            (client, id, secret, token) =>
                client.SetMachineAccessPasswordAsync(id, secret, password, token),
            ct);
        // The password the server sends back is what is returned, so the caller gets the saved
        // value rather than its own input.
        if (!response.Ok ||
            string.IsNullOrWhiteSpace(response.Password) ||
            response.Password.Length < 3)
        {
            throw new InvalidOperationException("The server did not save the access password.");
        }

        return response.Password;
    }

    public static async Task<bool> SetAllowWithoutPasswordAsync(
        bool allowWithoutPassword,
        CancellationToken ct)
    {
        var response = await RunAsync(
            (client, id, secret, token) =>
                client.SetMachineAccessPreferenceAsync(
                    id,
                    secret,
                    allowWithoutPassword,
                    token),
            ct);
        if (!response.Ok)
            throw new InvalidOperationException("The server did not save the access preference.");
        // Returns the preference the server reports, which is not necessarily the requested value.
        return response.AllowWithoutPrompt;
    }

    public static async Task<string> GetAliasAsync(CancellationToken ct)
    {
        var response = await RunAsync(
            (client, id, secret, token) =>
                client.GetMachineAliasAsync(id, secret, token),
            ct);
        if (!response.Ok)
            throw new InvalidOperationException("Custom ID read failed: " + response.Code);
        await elog.log(
            nameof(MacMachineAccessService) + ".cs",
            nameof(GetAliasAsync),
            "Custom ID read alias=" + response.Alias,
            true,
            nameof(GetAliasAsync));
        // A missing alias comes back as an empty string, not null.
        return response.Alias ?? "";
    }

    public static async Task<string> SetAliasAsync(
        string alias,
        CancellationToken ct)
    {
        // Only ASCII a–z and 0–9 pass, so "desk01" is accepted while "Desk01" or "my-desk" is
        // rejected.
        if (alias.Length is < 3 or > 32 ||
            alias.Any(c => (c < 'a' || c > 'z') && (c < '0' || c > '9')))
            throw new ArgumentException("Custom ID must be 3-32 lowercase letters or digits.", nameof(alias));

        var check = await RunAsync(
            (client, id, secret, token) =>
                client.CheckMachineAliasAsync(id, secret, alias, token),
            ct);
        // Availability is checked before saving, and a taken alias gets its own message.
        if (!check.Ok || !check.Available)
            throw new InvalidOperationException(
                check.Code == "alias_taken"
                    ? "This custom ID is already in use."
                    : "Alias check failed: " + check.Code);

        var saved = await RunAsync(
            (client, id, secret, token) =>
                client.SetMachineAliasAsync(id, secret, alias, token),
            ct);
        // The save counts only if the server echoes back exactly the alias that was sent.
        if (!saved.Ok || saved.Alias != alias)
            throw new InvalidOperationException("Alias save failed: " + saved.Code);
        await elog.log(
            nameof(MacMachineAccessService) + ".cs",
            nameof(SetAliasAsync),
            "Custom ID saved alias=" + alias,
            true,
            nameof(SetAliasAsync));
        return saved.Alias;
    }

    /// <summary>
    /// Each of the 4 characters is an independent digit 0–9 from the cryptographic generator, so
    /// "0427" keeps its leading zero. The length meets SetPasswordAsync's 3–128 rule.
    /// </summary>
    public static string GeneratePassword()
    {
        Span<char> chars = stackalloc char[4];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        return new string(chars);
    }

    private static string GetMachineId()
    {
        var id = MacIdentity.GetBestDeviceId(null);
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException("Machine ID is not available.");
        return id;
    }

    /// <summary>
    /// The secret is read once before the loop, so every attempt reuses the same ID, secret and
    /// client, which is disposed when the method exits.
    /// </summary>
    private static async Task<T> RunAsync<T>(
        Func<api, string, string, CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        var machineId = GetMachineId();
        var machineSecret = await MacMachineSecretStore.GetOrCreateAsync(machineId, ct);
        using var machineApi = new api(null, handler: null);

        var retryDelay = TimeSpan.FromMilliseconds(500);
        // Only "machine_secret_rejected" errors (case-insensitive) are retried, after a fixed 500
        // ms wait. Attempts 1–11 retry, and a rejection on attempt 12 propagates. Any other
        // exception, or cancellation during the wait, ends the loop at once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await action(machineApi, machineId, machineSecret, ct);
            }
            catch (EViewApiException ex)
                when (ex.Code.Equals(
                          "machine_secret_rejected",
                          StringComparison.OrdinalIgnoreCase) &&
                      attempt < 12)
            {
                await Task.Delay(retryDelay, ct);
            }
        }
    }
}
