using System.Diagnostics;
using System.Text;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>One run of an agent's program: the program, its arguments, the prompt it reads on its
/// standard input, and the folder it runs in.</summary>
public sealed record AgentRun(string Program, IReadOnlyList<string> Arguments, string Prompt, string WorkFolder);

/// <summary>How a run ended: the exit code and what the program wrote to its output and error output.</summary>
public sealed record AgentRunResult(int ExitCode, string Output, string Errors);

/// <summary>
/// Runs the agent as a child process with no shell in between. The prompt goes in on standard
/// input, which is then closed; the answer is read from standard output. A cancelled run kills the
/// program and everything it started.
/// </summary>
public sealed class ProcessAgentRunner : IAgentRunner
{
    public async Task<AgentRunResult> RunAsync(AgentRun run, CancellationToken ct)
    {
        Directory.CreateDirectory(run.WorkFolder);
        var start = new ProcessStartInfo(run.Program)
        {
            WorkingDirectory = run.WorkFolder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in run.Arguments)
            start.ArgumentList.Add(argument);
        // A script's `#!/usr/bin/env node` finds node where the user's own terminal would.
        start.Environment["PATH"] = AgentPrograms.SearchPath();
        using var process = Process.Start(start) ?? throw new InvalidOperationException("the program did not start");
        try
        {
            // Both outputs are read while the prompt is written, so a full pipe never stalls the program.
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var errors = process.StandardError.ReadToEndAsync(ct);
            try
            {
                await process.StandardInput.WriteAsync(run.Prompt.AsMemory(), ct).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program stopped without reading its prompt; its exit code says why.
            }
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return new AgentRunResult(process.ExitCode, await output.ConfigureAwait(false), await errors.ConfigureAwait(false));
        }
        catch
        {
            // Cancelled, or a read failed: nothing of the run is left behind.
            process.Kill(entireProcessTree: true);
            throw;
        }
    }
}
