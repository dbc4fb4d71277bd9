/*
 * Feeds StdioMcpServer ten JSON-RPC lines, with a pipe path no wallet listens on, and checks each
 * reply by id. The replies cover the handshake, ping, the tool list and help, plus the errors for
 * an unknown method, a cancelled call, a wrong jsonrpc version and a line that is not JSON. The
 * two notifications get no reply, so ten lines give eight answers.
 */
using System.Text.Json.Nodes;
using Calrizo.Wallet.Mcp;
using Xunit;

namespace Calrizo.Wallet.Tests;

// calrizo-mcp answers JSON-RPC lines on stdin; help works before the wallet is there.
public class McpTests
{
    [Fact]
    public async Task ASessionWithoutTheWalletIsAnsweredLineByLine()
    {
        var lines = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"clientInfo":{"name":"test"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"ping"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":4,"method":"resources/list"}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"help"}}""",
            """{"jsonrpc":"2.0","id":6,"method":"tools/call","params":{"name":"status"}}""",
            """{"jsonrpc":"2.0","method":"notifications/cancelled","params":{"requestId":6}}""",
            """{"jsonrpc":"1.0","id":7,"method":"ping"}""",
            "not json");
        var output = new StringWriter();
        // A pipe of its own that no wallet holds: status waits for a wallet until it is cancelled.
        var options = new McpConnectionOptions(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5),
            Path.Combine(Path.GetTempPath(), "calrizo-mcp-" + Guid.NewGuid().ToString("N"), "mcp.sock"));
        // The 30-second wait turns a server that never finishes into a failure instead of a hang.
        await new StdioMcpServer(new StringReader(lines), output, options).RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        // Requests run side by side, so the answers are matched by id, not by order.
        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonNode.Parse(line)!.AsObject()).ToDictionary(a => a["id"]?.ToJsonString() ?? "null");
        Assert.Equal(8, answers.Count);
        Assert.Equal("2025-06-18", answers["1"]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Equal("{}", answers["2"]["result"]!.ToJsonString());
        Assert.Equal(15, answers["3"]["result"]!["tools"]!.AsArray().Count);
        // -32601, -32600 and -32700 are JSON-RPC's codes for an unknown method, an invalid request
        // and a parse error.
        Assert.Equal(-32601, answers["4"]["error"]!["code"]!.GetValue<int>());
        Assert.False(answers["5"]["result"]!["isError"]!.GetValue<bool>());
        Assert.Equal(Calrizo.Wallet.Help.HelpCatalog.OverviewForAgent(), answers["5"]["result"]!["content"]![0]!["text"]!.GetValue<string>());
        // Status was still waiting on the absent wallet when the cancel notification for id 6
        // arrived, so it ends with -32800.
        Assert.Equal(-32800, answers["6"]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32600, answers["7"]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32700, answers["null"]["error"]!["code"]!.GetValue<int>());
    }
}
