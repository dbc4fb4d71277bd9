/*
 * Chooses what a launch does from its arguments, checking them in a fixed order. Version and Linux
 * registration requests print and exit first, then the isolated self-update test. On Windows,
 * Velopack's install and update hooks run next, then crash logging is attached. After that come
 * key import and the isolated crash test. Every other launch takes the single-instance lock. A
 * first instance starts the Avalonia app and keeps it running until shutdown is asked for. A later
 * instance hands its --url link, or an "open" request, to the running wallet over the pipe and
 * exits.
 */
using Avalonia;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Secrets;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace Calrizo.Wallet.Desktop;

/// Entry point: relay launch, GUI launch, or a command-line maintenance task
internal static class Program
{
    /// <summary>
    /// True when started with --background or with a --url link; set once in Run before the GUI
    /// starts.
    /// </summary>
    public static bool Background { get; private set; }
    /// <summary>
    /// Null when no --url was given; an empty string when --url is the last argument.
    /// </summary>
    public static string? LinkArgument { get; private set; }

    /// <summary>The operating system's side of Everywhere from the host that started the program; null runs it without.</summary>
    public static EverywhereLayer? Everywhere { get; private set; }

    [STAThread]
    public static int Main(string[] args) => Run(args);

    /// <summary>Main, with the operating system's side of Everywhere handed in (stubs/Everywhere/Example does).</summary>
    public static int Run(string[] args, EverywhereLayer? everywhere = null)
    {
        Everywhere = everywhere;
        // Any platform other than Windows, macOS or Linux exits with code 1 before anything else
        // runs.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) return 1;
        if (args.Length != 0 && args[0] == "--version") { Console.WriteLine(WalletPaths.Version); return 0; }
        if (args.Length != 0 && args[0] == "--register")
        {
            // --register on any other platform exits with code 2.
            if (!OperatingSystem.IsLinux()) { Console.Error.WriteLine("--register is for Linux."); return 2; }
            // A null registration means the wallet uses a custom home; the message says nothing
            // was registered, and the exit code is still 0.
            var registration = LinuxRegistration.ForThisUser(() => DesktopIcons.ReadFromFiles(AppContext.BaseDirectory));
            if (registration is null)
            {
                Console.WriteLine("This wallet keeps its data in a folder of its own, so nothing was registered for the desktop.");
                return 0;
            }
            foreach (var line in registration.Apply(AppContext.BaseDirectory)) Console.WriteLine(line);
            // Start-at-login is turned on only when requested, after the registration lines have
            // been applied and printed.
            if (args.Contains("--start-at-login", StringComparer.Ordinal))
            {
                registration.SetStartAtLogin(AppContext.BaseDirectory, true);
                Console.WriteLine("start at login: on");
            }
            return 0;
        }
        // The self-update test runs only with a custom home, so it never touches a normal
        // installation.
        if (WalletPaths.IsCustomHome && args.Contains("--self-update-test", StringComparer.Ordinal))
        {
            return SelfUpdateTest.Run();
        }
        if (OperatingSystem.IsWindows())
        {
            // Each Velopack hook applies or removes the per-user Windows registration only for the
            // normal home. With a custom home, installs, updates and uninstalls leave the registry
            // alone.
            Velopack.VelopackApp.Build()
                .OnAfterInstallFastCallback(_ => { if (!WalletPaths.IsCustomHome) new WindowsRegistration(new UserRegistry()).Apply(AppContext.BaseDirectory); })
                .OnAfterUpdateFastCallback(_ => { if (!WalletPaths.IsCustomHome) new WindowsRegistration(new UserRegistry()).Apply(AppContext.BaseDirectory); })
                .OnBeforeUninstallFastCallback(_ => { if (!WalletPaths.IsCustomHome) new WindowsRegistration(new UserRegistry()).Remove(AppContext.BaseDirectory); })
                .Run();
        }

        if (OperatingSystem.IsWindows() && WalletPaths.IsCustomHome)
            Native.SetErrorMode(0x00000001 | 0x00000002 | 0x00008000);
        // Both handlers are attached before key import and the crash test, so the deliberate crash
        // below reaches the error log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogError(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { LogError(e.Exception); e.SetObserved(); };
        if (args.Length >= 3 && args[0] == "--import-key")
        {
            var store = new SecretStore(Path.Combine(WalletPaths.Home, "secrets.dat"));
            // Needs at least two values after the flag, a file and a second argument. It returns 0
            // when ImportFromFile succeeds and 2 when it reports failure or throws a listed crypto
            // or I/O error.
            try { return store.ImportFromFile(args[1], args[2]) ? 0 : 2; }
            catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
            { Console.Error.WriteLine("The key could not be stored: " + error.Message); return 2; }
        }
        // Throws only when all three conditions hold: a custom home, the environment variable set
        // to "1" and the --crash-test flag.
        if (WalletPaths.IsCustomHome && Environment.GetEnvironmentVariable("CALRIZO_WALLET_TEST_CRASH") == "1" && args.Contains("--crash-test"))
            throw new InvalidOperationException("deliberate isolated-wallet crash");

        var urlIndex = Array.IndexOf(args, "--url");
        if (urlIndex >= 0) LinkArgument = urlIndex + 1 < args.Length ? args[urlIndex + 1] : "";
        // owner stays held until Run returns, which for the first instance is after the Avalonia
        // app ends.
        using var owner = SingleInstance.TryAcquire();
        var isFirst = owner is not null;
        // A link launch counts as background, so a second instance with --url does not also send
        // an "open" request.
        Background = args.Contains("--background") || LinkArgument is not null;
        var hasUserActivation = !args.Contains("--no-user-activation", StringComparer.Ordinal);
        if (!isFirst)
        {
            // The message is shown only when a link was given, the hand-off failed and the home is
            // the normal one. A failed hand-off with a custom home exits silently.
            if (LinkArgument is not null && !HandOffLink(LinkArgument, hasUserActivation) && !WalletPaths.IsCustomHome)
                Say("The wallet is running but did not take this link.\n\nIf it was started as administrator, close it from the tray icon and open it again normally (from the Start menu); a wallet started that way cannot be reached from the browser.");
            else if (!Background) AskRunningWalletToOpen();
            return 0;
        }
        // OnExplicitShutdown keeps the process alive after the last window closes until shutdown
        // is requested.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
        // On macOS the app stays out of the Dock and drops the default application menu items.
        if (OperatingSystem.IsMacOS())
            builder = builder.With(new MacOSPlatformOptions { ShowInDock = false, DisableDefaultApplicationMenuItems = true });
        // The X11 window class is taken from LinuxRegistration.WindowClass.
        if (OperatingSystem.IsLinux())
            builder = builder.With(new X11PlatformOptions { WmClass = LinuxRegistration.WindowClass });
        return builder;
    }

    /// Reports a problem with a native message box where there is one
    private static void Say(string text)
    {
        if (OperatingSystem.IsWindows()) Native.MessageBox(IntPtr.Zero, text, "Agent wallet", 0x30);
        else if (OperatingSystem.IsMacOS())
        {
            try
            {
                // Backslashes are escaped first so the escapes added for quotes and newlines are
                // not doubled. For example, He said "hi" becomes He said \"hi\" inside the
                // AppleScript string.
                var message = text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
                // The process handle is only disposed; Say does not wait for the alert to be
                // dismissed.
                using var process = Process.Start(new ProcessStartInfo("osascript")
                { ArgumentList = { "-e", "display alert \"Agent wallet\" message \"" + message + "\"" }, UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        else Console.Error.WriteLine("Agent wallet: " + text);
    }

    /// Another wallet is running: ask it to come forward, so the dock click or a running shortcut
    /// does something
    private static void AskRunningWalletToOpen()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", WalletPaths.PipeName(), global::System.IO.Pipes.PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // Waits up to 2000 ms for the running wallet; a timeout or I/O failure is swallowed so
            // this launch still exits with 0.
            pipe.Connect(2000);
            // Sends a single framed "open" message and then reads one reply frame, which is
            // discarded.
            Framing.WriteAsync(pipe, Encoding.UTF8.GetBytes("{\"id\":1,\"type\":\"open\",\"origin\":\"\",\"payload\":{}}")).GetAwaiter().GetResult();
            _ = Framing.ReadAsync(pipe).GetAwaiter().GetResult();
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    /// Passes a link to the wallet that is already running.
    private static bool HandOffLink(string link, bool userActivation)
    {
        // A link over the limit is cut to one character more than MaxLinkChars, so it still
        // exceeds the limit. With a limit of 10, a 50-character link becomes 11 characters.
        if (link.Length > Engine.WalletEngine.MaxLinkChars) link = link[..(Engine.WalletEngine.MaxLinkChars + 1)];
        return LinkHandOff.Send(WalletPaths.PipeName(), link, userActivation: userActivation);
    }

    /// <summary>
    /// A null exception object is ignored.
    /// </summary>
    private static void LogError(Exception? error) { if (error is not null) ErrorLog.Write(WalletPaths.Home, error); }

    private static class Native
    {
        [DllImport("kernel32.dll")] internal static extern uint SetErrorMode(uint mode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int MessageBox(IntPtr window, string text, string caption, uint type);
    }
}
