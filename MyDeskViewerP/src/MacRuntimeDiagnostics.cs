namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// The local diagnostics switches, kept in this computer's preferences. StabilityDiagnostics reads
/// DebugEnabled through the callback it is initialized with, so a change applies at once.
/// </summary>
internal static class MacRuntimeDiagnostics
{
    public static bool DebugEnabled => MacLocalPreferences.Get("debugLogging") == "true";

    public static bool ForceRelayOnly => MacLocalPreferences.Get("forceRelayOnly") == "true";

    public static string LocalLogPath => StabilityDiagnostics.LogPath;

    public static void SetDebugEnabled(bool enabled)
    {
        // Written before switching off, so the log shows where it stopped.
        if (!enabled) StabilityDiagnostics.Write("Diagnostics", "Debug logging switched off");
        MacLocalPreferences.Set("debugLogging", enabled ? "true" : "false");
        if (enabled) StabilityDiagnostics.Write("Diagnostics", "Debug logging switched on");
    }

    public static void SetForceRelayOnly(bool enabled)
    {
        MacLocalPreferences.Set("forceRelayOnly", enabled ? "true" : "false");
        StabilityDiagnostics.Write("Diagnostics", "Relay-only route " + (enabled ? "on" : "off"));
    }
}
