using System.Text.Json;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// This computer's own preferences and data folder. Nothing here is synced to the account.
/// </summary>
internal static class MacLocalPreferences
{
    private static readonly object Sync = new();
    private static Dictionary<string, string>? _values;

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "elmetix.pl", "MyDeskViewerP");

    private static string PreferencesPath => Path.Combine(DataDirectory, "preferences.json");

    public static string? Get(string key)
    {
        lock (Sync) return Load().GetValueOrDefault(key);
    }

    public static void Set(string key, string value)
    {
        lock (Sync)
        {
            var values = Load();
            values[key] = value;
            WriteOwnerOnly(PreferencesPath, JsonSerializer.Serialize(values));
        }
    }

    /// <summary>Writes a file that only the current user may read, in a folder only they may open.</summary>
    public static void WriteOwnerOnly(string path, string text)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
            new DirectoryInfo(directory).UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        var tmp = path + ".tmp";
        // Created owner-only, so the text is never readable by others, not even before a chmod.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        File.Delete(tmp);
        using (var writer = new StreamWriter(tmp, options)) writer.Write(text);
        File.Move(tmp, path, true);
    }

    private static Dictionary<string, string> Load()
    {
        if (_values is not null) return _values;
        try
        {
            _values = File.Exists(PreferencesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PreferencesPath))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Set before writing: the stability log reads the debug switch from here.
            _values = new Dictionary<string, string>();
            StabilityDiagnostics.Write("Preferences", "Local preferences unreadable: " + ex.Message, "WARN");
        }

        return _values ??= new Dictionary<string, string>();
    }
}
