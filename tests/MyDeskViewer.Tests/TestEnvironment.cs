using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using elmetix;
using pl.elmetix.MyDeskViewerP;
using StandIn;

[assembly: AvaloniaTestApplication(typeof(MyDeskViewer.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyDeskViewer.Tests;

/// <summary>
/// The headless application that AvaloniaFact tests run on, named by the assembly attribute above.
/// </summary>
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Every test runs against the stand-in server, started in this process on free ports, with the
/// app's home folder in a fresh temporary directory.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = "";
    public static int LogPort { get; private set; }
    public static LogCollector Collector { get; set; } = null!;

    /// <summary>
    /// Runs once when the test assembly loads, before any test.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        Home = Directory.CreateTempSubdirectory("mydeskviewer-tests-").FullName;
        // HOME and the XDG folders are set here, so the app's preferences, logs and spool are
        // written inside the temporary folder.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        var httpPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
        // The returned server is neither kept nor disposed, so it runs until the process exits.
        StandInServer.Start(httpPort, FreePort(SocketType.Stream, ProtocolType.Tcp),
            FreePort(SocketType.Dgram, ProtocolType.Udp), StandInServer.LoadCertificate());
        Environment.SetEnvironmentVariable("ELMETIX_API_URL", $"http://localhost:{httpPort}/");
        // As Program.Main does; the remote log goes to a collector the remote log test can replace.
        StabilityDiagnostics.Initialize(() => MacRuntimeDiagnostics.DebugEnabled);
        LogPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
        Collector = new LogCollector(LogPort, StandInServer.LoadCertificate());
        elogService.Configure("localhost", LogPort);
    }

    public static async Task<string> SignInNewAccountAsync(string password = "first-password")
    {
        // A new GUID in the address gives a new account on each call.
        var email = $"user{Guid.NewGuid():N}@example.test";
        await MacLoginSessionService.SignInAsync(email, password, null, default);
        return email;
    }

    /// <summary>
    /// Checks the condition every 50 ms and throws a TimeoutException naming what it waited for
    /// once the given seconds have passed (15 by default). Awaiting without ConfigureAwait resumes
    /// on the caller's context, so under AvaloniaFact the condition reads UI state on the UI
    /// thread.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, string what, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited in vain for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when nothing matches, so a missing control fails the
    /// test at once.
    /// </summary>
    public static T Find<T>(ILogical root, Func<T, bool> match) where T : class =>
        root.GetSelfAndLogicalDescendants().OfType<T>().First(match);

    public static bool Shows(ILogical root, string text) =>
        root.GetSelfAndLogicalDescendants().OfType<TextBlock>().Any(x => x.Text == text);

    public static MacActionButton Button(ILogical root, string text) => Find<MacActionButton>(root, x => x.Text == text);

    public static TextBox Box(ILogical root, string watermark) => Find<TextBox>(root, x => x.Watermark == watermark);

    /// <summary>
    /// Raises the Click routed event directly instead of simulating pointer input.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// The dialog is the most recently opened window that the owner owns.
    /// </summary>
    public static Window Dialog(Window owner) => owner.OwnedWindows.Last();

    /// <summary>
    /// Binding port 0 on loopback lets the system choose a free port, which is returned after the
    /// socket is released.
    /// </summary>
    private static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
