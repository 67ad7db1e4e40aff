/*
 * Writes timestamped diagnostic lines to a per-user log file, but only while a debug switch is on.
 * Every message and stage name is flattened to one line and passed through regex redaction before
 * it reaches disk. Initialize stores the debug callback and data directory that Enabled and
 * LogPath read, and hooks the process-wide unhandled and unobserved-task exception events once.
 * Write serializes file access under one lock, rotates the log to a single ".previous" copy past 8
 * MiB, and narrows permissions outside Windows. Any failure inside logging is swallowed rather
 * than thrown to the caller.
 */
using System.Text.RegularExpressions;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>Off-by-default crash and stage trace. Secret-bearing values are redacted before disk I/O.</summary>
internal static class StabilityDiagnostics
{
    private static readonly object Sync = new();
    private static Func<bool>? _userDebugEnabled;
    private static string? _dataDirectory;
    /// <summary>
    /// Stays 0 until the first Initialize; the Interlocked.Exchange to 1 attaches the event
    /// handlers only once, even under repeated or concurrent calls.
    /// </summary>
    private static int _installed;
    /// <summary>
    /// 8 MiB, or 8,388,608, compared against the current file length plus the new line's length.
    /// </summary>
    private const long MaxLogBytes = 8L * 1024L * 1024L;

    /// <summary>
    /// Keeps the secret-like key and its ':' or '=' in group 1. The value is a quoted string, or an
    /// optional scheme word plus a token ending at whitespace, a comma or a semicolon. A match
    /// running past 100 ms throws, and Redact turns that into a fixed placeholder.
    /// </summary>
    private static readonly Regex KeyValueSecret = new(
        @"(?i)(\b(?:password|passwd|passphrase|token|access_token|refresh_token|secret|authorization|cookie|cryptokey|p2p_key|guestpass|api_key|apikey|pin)\b\s*[:=]\s*)(?:""[^""]*""|'[^']*'|(?:(?:Bearer|Basic|AUTH|GUESTPASS|TOKEN|CRYPTOKEY|P2P_KEY)\s+)?[^\s,;]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex AuthSecret = new(
        @"(?i)\b(?:Bearer|Basic|AUTH|GUESTPASS|TOKEN|CRYPTOKEY|P2P_KEY)\s+[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Masks a query parameter's value up to the next whitespace, '&amp;' or '#', keeping text such
    /// as "?token=" through group 1.
    /// </summary>
    private static readonly Regex UrlSecret = new(
        @"(?i)([?&](?:password|token|access_token|refresh_token|key|secret)=)[^\s&#]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Re-evaluated on every Write, so creating or deleting a marker file toggles logging without a
    /// restart; any exception counts as off.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            try
            {
                if (_userDebugEnabled?.Invoke() == true) return true;
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home) && File.Exists(Path.Combine(home, ".debug"))) return true;
                if (OperatingSystem.IsWindows() && File.Exists(@"C:\SYS\debug")) return true;
                if (!string.IsNullOrEmpty(_dataDirectory) &&
                    (File.Exists(Path.Combine(_dataDirectory, ".debug")) || File.Exists(Path.Combine(_dataDirectory, "debug"))))
                    return true;
            }
            catch { }
            return false;
        }
    }

    public static string LogPath
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // On Android the directory comes from the data directory given to Initialize, so lines
            // written before that call land under LocalApplicationData instead.
            var directory = OperatingSystem.IsMacOS()
                ? Path.Combine(home, "Library", "Logs", "MyDeskViewerP")
                : OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elmetix.pl", "MyDeskViewer", "logs")
                    : OperatingSystem.IsAndroid()
                        ? Path.Combine(_dataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logs")
                        : Path.Combine(home, ".local", "state", "elmetix.pl", "MyDeskViewerP", "logs");
            return Path.Combine(directory, "stability.log");
        }
    }

    public static void Initialize(Func<bool>? userDebugEnabled = null, string? dataDirectory = null)
    {
        // These settings are replaced on every call, unlike the event handlers.
        _userDebugEnabled = userDebugEnabled;
        _dataDirectory = dataDirectory;
        if (Interlocked.Exchange(ref _installed, 1) == 0)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                Write("Crash", $"Unhandled exception; terminating={args.IsTerminating}; {SafeException(args.ExceptionObject as Exception)}", "ERROR");
            TaskScheduler.UnobservedTaskException += (_, args) =>
                Write("Task", $"Unobserved task exception: {SafeException(args.Exception)}", "ERROR");
        }
        // Runs on each call, but like any line it is dropped if Enabled is false at that moment.
        Write("Lifecycle", $"Diagnostics active; version={typeof(StabilityDiagnostics).Assembly.GetName().Version}; os={Environment.OSVersion.Platform}; path={LogPath}");
    }

    public static void Write(string stage, string message, string level = "INFO")
    {
        if (!Enabled) return;
        try
        {
            var safeMessage = Redact(message);
            var path = LogPath;
            var line = $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {level} [{Redact(stage)}] {safeMessage}{Environment.NewLine}";
            lock (Sync)
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                    if (!OperatingSystem.IsWindows())
                    {
                        // Restricts the log directory to its owner; failures such as unsupported
                        // file systems are ignored.
                        try { new DirectoryInfo(directory).UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; }
                        catch { }
                    }
                }
                // For example, a 8,388,000-byte file plus a 700-character line exceeds the cap, so
                // the file replaces any older ".previous" copy and the append below starts a fresh
                // log.
                if (File.Exists(path) && new FileInfo(path).Length + line.Length > MaxLogBytes)
                {
                    var previous = path + ".previous";
                    File.Move(path, previous, true);
                }
                File.AppendAllText(path, line);
                if (!OperatingSystem.IsWindows())
                {
                    try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                    catch { }
                }
            }
        }
        catch { }
    }

    public static void Error(string stage, Exception exception) => Write(stage, SafeException(exception), "ERROR");

    /// <summary>
    /// Null yields "unknown", as when UnhandledException carries an object that is not an
    /// Exception.
    /// </summary>
    private static string SafeException(Exception? exception)
        => exception is null ? "unknown" : $"{exception.GetType().FullName}: {exception.Message}; stack={exception.StackTrace}";

    private static string Redact(string input)
    {
        try
        {
            // Line breaks become spaces so each entry stays on one log line.
            var text = (input ?? "").Replace('\r', ' ').Replace('\n', ' ');
            // Order matters: the key=value pass keeps the key and separator through group 1 and
            // masks a value with its scheme word ("Authorization: Bearer abc"), and the auth pass
            // then masks the remaining scheme-plus-credential pairs such as "Bearer abc" as a
            // whole.
            text = KeyValueSecret.Replace(text, "$1[REDACTED]");
            text = AuthSecret.Replace(text, "[AUTH REDACTED]");
            text = UrlSecret.Replace(text, "$1[REDACTED]");
            // Truncation to 2400 characters happens after redaction, so a cut cannot leave a
            // secret half-matched and unmasked.
            return text.Length <= 2400 ? text : text[..2400] + " [TRUNCATED]";
        }
        catch { return "[LOG REDACTED: invalid or unsafe content]"; }
    }
}
