// Runs the model stand-in of ModelServer.cs (local runtimes and OpenRouter, on 127.0.0.1) until it
// is stopped (Ctrl+C or a kill): `calrizo-model-server [--port N] [--model NAME]`, where NAME is one more
// free text model it serves. The first line it prints is its address; point the wallet's OpenRouter
// address (CALRIZO_OPENROUTER_URL) and any local source at it.
using Calrizo.Stubs;

var portAt = Array.IndexOf(args, "--port");
var modelAt = Array.IndexOf(args, "--model");
using var server = new ModelServer(modelAt >= 0 && modelAt + 1 < args.Length
        ? [.. ModelServer.DefaultModels, new StubModel(args[modelAt + 1], 0m, 0m, ["text"], ["text"])]
        : null)
    .Start(portAt >= 0 && portAt + 1 < args.Length ? int.Parse(args[portAt + 1]) : 0);
Console.WriteLine(server.Address);
await Task.Delay(Timeout.Infinite);
