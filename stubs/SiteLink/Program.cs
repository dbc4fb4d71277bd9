// Runs the site's end of SiteEnd.cs on 127.0.0.1 until it is stopped: `calrizo-site-link [--say TEXT]`.
// It prints a link asking for text.generate and the check code the site's page would show; hand the link
// to the wallet (`Calrizo.Wallet --url LINK`, or paste it on the Sites page). For each wallet that
// connects it prints the grant, and with --say one text.generate call's answer; the connection is held
// until the wallet ends it.
using System.Text.Json.Nodes;
using Calrizo.Stubs;

using var site = new SiteEnd().Start();
var (link, code) = site.NewLink(new JsonObject
{
    ["calrizo"] = "1",
    ["purpose"] = new JsonObject { ["summary"] = "Writes product texts (the site-link stand-in)" },
    ["skills"] = new JsonObject { ["text.generate"] = new JsonObject { ["required"] = true } },
});
Console.WriteLine(link);
Console.WriteLine("check code: " + code);
var say = Array.IndexOf(args, "--say") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
while (true)
{
    var connection = await site.NextAsync();
    Console.WriteLine((connection.Renewed ? "reconnected, grant: " : "connected, grant: ") + connection.Grant?.ToJsonString());
    _ = Task.Run(async () =>
    {
        using (connection)
        {
            if (say != null && (string?)connection.Grant?["session"] is { } session)
                Console.WriteLine("answer: " + (await connection.SendAsync("call", new JsonObject
                {
                    ["session"] = session,
                    ["skill"] = "text.generate",
                    ["input"] = new JsonObject { ["prompt"] = say },
                }))?.ToJsonString());
            await connection.EndedAsync();
            Console.WriteLine("the wallet ended the connection");
        }
    });
}
