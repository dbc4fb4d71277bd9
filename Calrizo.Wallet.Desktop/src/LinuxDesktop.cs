using Tmds.DBus.Protocol;

namespace Calrizo.Wallet.Desktop;

static class LinuxDesktop
{
    static readonly Lazy<bool> TrayHost = new(DetectTrayHost,LazyThreadSafetyMode.ExecutionAndPublication);

    // Tray is presentation. A system without the StatusNotifier host keeps every command
    // reachable from the ordinary window; the app never starts without its only surface.
    public static bool ShowTrayIcon => !OperatingSystem.IsLinux() || TrayHost.Value;

    internal static bool DetectTrayHost()
    {
        try
        {
            var address = Address.Session;
            if(string.IsNullOrWhiteSpace(address)) return false;
            using var connection = new Connection(address);
            connection.ConnectAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            var writer=connection.GetMessageWriter();
            writer.WriteMethodCallHeader("org.freedesktop.DBus","/org/freedesktop/DBus","org.freedesktop.DBus","NameHasOwner","s");
            writer.WriteString("org.kde.StatusNotifierWatcher");
            return connection.CallMethodAsync(writer.CreateMessage(),
                    static (Message message, object? _) => message.GetBodyReader().ReadBool())
                .WaitAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
        }
        catch(Exception ex) when(ex is not OutOfMemoryException) { return false; }
    }
}
