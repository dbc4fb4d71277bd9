namespace Calrizo.Wallet.Desktop;
internal sealed class DirectConnections { public event Action? Changed; public bool IsConnected(string origin) => false; }
internal sealed class Pairings { public object? Get(string origin) => null; }
