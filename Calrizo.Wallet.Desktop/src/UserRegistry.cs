using Microsoft.Win32;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The current user's part of the Windows registry (HKEY_CURRENT_USER), which the wallet may
/// change without asking for administrator rights. A null name is the key's default value.
/// </summary>
internal sealed class UserRegistry
{
    // Named in full: Calrizo.Wallet.Registry would be found first.
    private static RegistryKey User => Microsoft.Win32.Registry.CurrentUser;

    public string? Get(string key, string? name)
    {
        using var open = User.OpenSubKey(key);
        return open?.GetValue(name ?? "") as string;
    }

    public void Set(string key, string? name, string value)
    {
        using var open = User.CreateSubKey(key, writable: true);
        open.SetValue(name ?? "", value, RegistryValueKind.String);
    }

    public void Remove(string key, string name)
    {
        using var open = User.OpenSubKey(key, writable: true);
        open?.DeleteValue(name, throwOnMissingValue: false);
    }

    public void RemoveTree(string key) => User.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
}
