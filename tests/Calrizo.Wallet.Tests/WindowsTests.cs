/*
 * Runs the desktop prompts on Avalonia's headless platform. The consent window is built from a
 * fixed model and clicked or closed on the headless UI thread, and the result is compared with the
 * ticked required model. The test also checks that each agent may open the API key field at most
 * three times, and that on Linux the process at the far end of a Unix socket is identified with
 * its image, parent and start time.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Calrizo.Wallet.Desktop;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Registry;
using Xunit;

// One headless session for the whole assembly: its UI thread runs the window tests one at a time.
[assembly: AvaloniaTestApplication(typeof(Calrizo.Wallet.Tests.WindowsTests))]

namespace Calrizo.Wallet.Tests;

// The desktop's prompts without a display: the consent window on Avalonia's headless platform, the
// limit on agents opening the key field, and who is at the other end of the agent pipe.
public class WindowsTests
{
    /// <summary>
    /// The assembly attribute names this class, and the headless session calls this static method
    /// to build the app once.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ConsentAllowsOnlyWithTheModelTheSiteRequiresTicked(bool requiredTicked)
    {
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WindowsTests).Assembly);
        // Building and showing the window must happen on the session's UI thread, so the work is
        // dispatched there and the consent result is returned out.
        var answer = await session.Dispatch(() =>
        {
            var spec = new RequestedModels("model", 1, 2, false, [new ModelWish(["llama3"])], [], null, null, [], null, null);
            // The required Llama choice is ticked only in the true case, while the optional Qwen
            // choice is always ticked, so the outcome depends on the required choice alone.
            var section = new ModelSection("text.generate", spec,
            [
                new ModelChoice("ollama:llama3@http://127.0.0.1:11434", "Llama 3", "this PC", "free", FitState.Perfect, null, null, true, ModelRole.Required, requiredTicked, "llama3"),
                new ModelChoice("ollama:qwen@http://127.0.0.1:11434", "Qwen", "this PC", "free", FitState.Fits, null, null, true, ModelRole.Optional, true, "qwen"),
            ], [], [], [], null);
            var model = new ConsentModel("https://notes.test", "notes.test", true, "Writes notes",
                [new ConsentRow("text.generate", "Text", true, false, true, [], [], "to write", section)], 0.20m, null, false, false);
            var window = new ConsentWindow(model, _ => { });
            window.Show();
            // The Allow button is found by its automation id because nothing else on the button
            // singles it out in the visual tree.
            var allow = window.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "ConsentAllow");
            Assert.Equal(requiredTicked, allow.IsEnabled);
            if (allow.IsEnabled) allow.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            else window.Close();
            return window.Result;
        }, CancellationToken.None);

        Assert.Equal(requiredTicked, answer.Allow);
        if (requiredTicked)
            Assert.Equal(["ollama:llama3@http://127.0.0.1:11434", "ollama:qwen@http://127.0.0.1:11434"], answer.Models!["text.generate"]);
    }

    [Fact]
    public async Task AnAgentOpensTheKeyFieldAtMostThreeTimesAnHour()
    {
        // The cancelled token means no window is ever built, so the UI dependency can stay null
        // for this test.
        var ui = new DesktopUi(null!);
        // A cancelled ask ends before any window shows, and still counts.
        var gone = new CancellationToken(canceled: true);
        ApiKeyEntryRequest Ask(string agent) => new("api:openai:gpt-4o", "GPT-4o", "agent", agent, true, false);
        for (var i = 0; i < 3; i++)
            Assert.DoesNotContain("three times", (await ui.RequestApiKeyEntryAsync(Ask("agent-a"), gone)).Message);

        var fourth = await ui.RequestApiKeyEntryAsync(Ask("agent-a"), gone);
        Assert.False(fourth.Ok);
        Assert.Contains("three times in the last hour", fourth.Message);
        // The count is kept per agent, so a second agent is still allowed after the first has used
        // all three.
        Assert.DoesNotContain("three times", (await ui.RequestApiKeyEntryAsync(Ask("agent-b"), gone)).Message);
    }

    [Fact]
    public async Task TheProgramAtTheOtherEndOfTheSocketIsNamedWithItsParentAndStart()
    {
        // Only the Linux process lookup is exercised, and on other systems the test passes without
        // checking anything.
        if (!OperatingSystem.IsLinux()) return;
        // On Unix an absolute pipe name is used as the socket's file path, which the finally block
        // deletes afterwards.
        var path = Path.Combine("/tmp", $"calrizo-peer-{Guid.NewGuid():N}.sock");
        try
        {
            using var server = new NamedPipeServerStream(path, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var accepted = server.WaitForConnectionAsync();
            using var client = new NamedPipeClientStream(".", path, PipeDirection.InOut);
            await client.ConnectAsync(2000);
            await accepted;

            IAgentProcessInfo info = new LinuxAgentProcessInfo();
            // The client is in this same process, so the peer of the server's socket descriptor
            // must be this process's own id.
            var pid = info.PeerProcessId((int)server.SafePipeHandle.DangerousGetHandle());
            Assert.Equal(Environment.ProcessId, pid);
            var seen = info.Describe(pid!.Value)!;
            Assert.Equal(Environment.ProcessPath, seen.ImagePath);
            Assert.NotNull(seen.ParentPath);
            var started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            // A two-second window on either side allows for clock granularity between the two ways
            // of reading the start time.
            Assert.InRange(seen.StartedAt!.Value.UtcDateTime, started.AddSeconds(-2), started.AddSeconds(2));
        }
        finally { File.Delete(path); }
    }
}
