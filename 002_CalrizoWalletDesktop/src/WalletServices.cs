using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Everything the windows reach: the wallet's stores, its engine and services, and the desktop
/// host. App builds it once at start; the windows only read it.
/// </summary>
internal sealed class WalletServices
{
    public required SettingsStore Store { get; init; }
    public required ActivityLog Activity { get; init; }
    public required SecretStore Secrets { get; init; }
    public required HttpClient Http { get; init; }
    public required SourceSet Sources { get; init; }
    public required GuardLedger GuardLedger { get; init; }
    public required WalletEngine Engine { get; init; }
    public required RegistryPlatformService Registry { get; init; }
    public required DesktopUi Ui { get; init; }
    public required Updater Updater { get; init; }
    public required DirectConnections Direct { get; init; }
    public required Pairings Pairings { get; init; }

    /// <summary>The Everywhere layer, where the system has one (Windows); null elsewhere.</summary>
    public EverywhereService? Everywhere { get; init; }

    /// <summary>Tells whether a hotkey is free, beside the Everywhere layer.</summary>
    public IHotkeyProbe? HotkeyProbe { get; init; }

    /// <summary>Windows' start-with-Windows and link registration; null elsewhere.</summary>
    public WindowsRegistration? Registration { get; init; }

    /// <summary>The Linux desktop registration; null elsewhere and for a custom home.</summary>
    public LinuxRegistration? LinuxRegistration { get; init; }
}
