/*
 * Keeps the signed-in session as a token and an email. It is loaded lazily from an owner-only JSON
 * file in the data folder on first access, then held in static fields. SignInAsync writes both the
 * file and the in-memory state, and SignOutAsync clears both. CreateAuthenticatedApi hands callers
 * an api built with the stored token and throws when there is none.
 */
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// The signed-in account session. It is kept in a file only the owner can read, so a restart
/// stays signed in.
/// </summary>
internal static class MacLoginSessionService
{
    private static Session? _session;
    private static bool _loaded;

    public static string? Token => Current?.Token;

    public static string? Email => Current?.Email;

    public static bool IsSignedIn => !string.IsNullOrEmpty(Token);

    private static string SessionPath => Path.Combine(MacLocalPreferences.DataDirectory, "session.json");

    private static Session? Current
    {
        get
        {
            if (_loaded) return _session;
            // _loaded is set before the read, so a missing or unreadable file is tried only once
            // per process and leaves the user signed out.
            _loaded = true;
            try
            {
                if (File.Exists(SessionPath))
                    _session = JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionPath));
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                StabilityDiagnostics.Write("Session", "Saved session unreadable: " + ex.Message, "WARN");
            }

            return _session;
        }
    }

    public static api CreateAuthenticatedApi()
    {
        var token = Token;
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Sign in to your MyDeskViewer account first.");
        return new api(token);
    }

    /// <summary>The code is needed only when two-factor authentication is on for the account.</summary>
    public static async Task SignInAsync(string email, string password, string? code, CancellationToken ct)
    {
        using var client = new api(null);
        // A blank code is sent as null, so accounts without two-factor authentication can sign in
        // with the code box empty.
        var response = await client.SignInAsync(email.Trim(), password, string.IsNullOrWhiteSpace(code) ? null : code.Trim(), ct);
        var session = new Session(response.Token, response.Email);
        // The file is written before the in-memory session changes, so if writing throws, the
        // previous session stays in effect.
        MacLocalPreferences.WriteOwnerOnly(SessionPath, JsonSerializer.Serialize(session));
        _session = session;
        _loaded = true;
        StabilityDiagnostics.Write("Session", "Signed in as " + session.Email);
    }

    /// <summary>The local session ends even when the server cannot be told.</summary>
    public static async Task SignOutAsync()
    {
        try
        {
            // The server is contacted only when a token exists. Any failure there is only logged,
            // because the finally block ends the local session regardless.
            if (IsSignedIn)
            {
                using var client = CreateAuthenticatedApi();
                await client.SignOutAsync();
            }
        }
        catch (Exception ex)
        {
            StabilityDiagnostics.Write("Session", "Server sign-out failed: " + ex.Message, "WARN");
        }
        finally
        {
            _session = null;
            _loaded = true;
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
        }
    }

    private sealed record Session(string Token, string Email);
}
