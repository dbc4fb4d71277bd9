/*
 * Runs the relay over this process's stdin and stdout with the pipe connector until the browser
 * side closes.
 */
using Calrizo.Wallet.Host;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var relay = new HostRelay(Console.OpenStandardInput(), Console.OpenStandardOutput(), new PipeConnector());
        try
        {
            await relay.RunAsync();
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException)
        {
            // Stderr, because stdout carries the browser's framed messages.
            Console.Error.WriteLine("calrizo-host: " + ex.GetType().Name);
            return 1;
        }
    }
}
