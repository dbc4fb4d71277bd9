// Runs the model stand-in of ModelServer.cs (local runtimes and OpenRouter, on 127.0.0.1) until it
// is stopped (Ctrl+C or a kill): `calrizo-model-server [--port N]`. The first line it prints is its
// address; point the wallet's OpenRouter address (CALRIZO_OPENROUTER_URL) and any local source at it.
using Calrizo.Stubs;

var at = Array.IndexOf(args, "--port");
using var server = new ModelServer().Start(at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0);
Console.WriteLine(server.Address);
await Task.Delay(Timeout.Infinite);
