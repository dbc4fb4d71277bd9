namespace Calrizo.Wallet.Desktop;

/// <summary>The desktop session's command-line tools (xdg-mime, update-desktop-database).</summary>
internal interface ISessionTools
{
    /// <summary>Whether a program of that name is on the PATH.</summary>
    bool Exists(string program);

    /// <summary>Runs the program and waits at most the timeout; a failure is not reported.</summary>
    void Run(string program, string[] arguments, TimeSpan timeout);
}
