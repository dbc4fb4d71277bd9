using System.Runtime.InteropServices;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// macOS window activation: raises the running app so the wallet window comes
/// to the front, through <c>NSApplication activateIgnoringOtherApps:</c> on
/// the shared application object.
/// </summary>
internal static class MacActivation
{
    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend takes any argument shape, so it is bound once per signature used.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPtr(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendBool(nint receiver, nint selector, byte value);

    public static void BringToFront()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            nint application = SendPtr(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            // Zero means there is no shared application object to activate.
            if (application != nint.Zero)
                SendBool(application, sel_registerName("activateIgnoringOtherApps:"), 1);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Objective-C runtime: nothing to raise.
        }
    }
}
