namespace Calrizo.Wallet.Desktop;

/// <summary>Where the start-at-login entry is read, written and removed, by its path.</summary>
internal interface ILoginItemStore
{
    /// <summary>The entry's text, or null when there is none or it cannot be read.</summary>
    string? Read(string path);
    void Write(string path, string text);
    void Remove(string path);
}
