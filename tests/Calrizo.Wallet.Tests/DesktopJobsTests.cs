using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Calrizo.Stubs;
using Calrizo.Wallet.Desktop;
using Calrizo.Wallet.Help;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The whole test process keeps wallet data in a temporary home of its own, set once before any test
// runs (tests run in parallel and WalletPaths reads the variable each time), and finds "OpenRouter"
// only on a closed port of this machine.
internal static class TestHome
{
    /// <summary>
    /// A module initializer runs once when the assembly loads, before any test code touches
    /// WalletPaths.
    /// </summary>
    [ModuleInitializer]
    internal static void Set()
    {
        // CreateTempSubdirectory makes a new, uniquely named directory, so two test runs at once
        // never share a home.
        var home = Directory.CreateTempSubdirectory("calrizo-home-").FullName;
        Environment.SetEnvironmentVariable(WalletPaths.HomeVariable, home);
        Environment.SetEnvironmentVariable("CALRIZO_OPENROUTER_URL", "http://127.0.0.1:9/");
        // Only an IOException is swallowed here, so a file still held open at exit does not make
        // the exit handler throw.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (IOException) { } };
    }
}

// The desktop jobs through the program's own classes on Avalonia's headless platform: the start
// wires the services and pipes, every settings page renders, a model found by the scan is added,
// Help shows its topics. They share the test process's home with EverywhereTests, one at a time.
[Collection("the test process's home")]
public class DesktopJobsTests
{
    /// <summary>
    /// Started once for the whole class on a port the system picks; tests build endpoints from its
    /// Address.
    /// </summary>
    private static readonly ModelServer Stub = new ModelServer().Start();

    /// <summary>
    /// Every job runs on the headless session's dispatcher because Avalonia controls must be
    /// touched on that thread. The bool result exists only to fit Dispatch's signature, and the
    /// 60-second WaitAsync turns a hung window into a failed test instead of a stuck run.
    /// </summary>
    private static Task Run(Func<Task> job) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopJobsTests).Assembly)
            .Dispatch(async () => { await job(); return true; }, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));

    [Fact]
    public Task TheStartOpensThePipesWiresTheLinkHandlerAndQuitClosesThem() => Run(async () =>
    {
        var services = new WalletServices(() => { });
        // Start is given the running headless Application, which the shared session provides.
        services.Start(Application.Current!);
        try
        {
            // Asks over the browser pipe; AskAsync returns only the reply's result object.
            var status = await AskAsync("""{"id":1,"type":"status","origin":"https://shop.test"}""");
            Assert.True((bool)status["running"]!);
            Assert.Equal(WalletPaths.Version, (string)status["version"]!);
            // A link on the browser's pipe reaches the link handler, which logs the refusal.
            Assert.True((bool)(await AskAsync("""{"id":2,"type":"link","payload":{"url":"talnebex://connect?origin=x"}}"""))["accepted"]!);
            // Recent(10) reads the ten newest entries; the link carried only an origin of x, so
            // the handler logs it as invalid.
            Assert.Contains(services.Activity.Recent(10), e => e.Kind == "link" && e.Outcome == "invalid");
            using var agent = new NamedPipeClientStream(".", WalletPaths.McpPipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connecting proves the agent pipe is open too; ConnectAsync throws a TimeoutException
            // after 5000 ms if nothing listens.
            await agent.ConnectAsync(5000);
        }
        finally { services.Dispose(); }
        // After Dispose the browser pipe should be gone, so the 500 ms connect fails; ThrowsAny
        // accepts a timeout or any other error.
        await Assert.ThrowsAnyAsync<Exception>(() => AskAsync("""{"id":3,"type":"status"}""", 500));
    });

    [Fact]
    public Task EverySettingsPageRendersWithItsHeading() => Run(() =>
    {
        var services = new WalletServices(() => { });
        var window = new SettingsWindow(services);
        try
        {
            window.Show();
            // Texts are read from the page area rather than the whole window, so each label must
            // appear on the page shown, not only in the page list.
            var content = window.GetLogicalDescendants().OfType<ScrollViewer>().First();
            foreach (var (id, label, _) in SettingsWindow.VisiblePages())
            {
                window.Show(id);
                var texts = Texts(content);
                Assert.Contains(label, texts);
                // The sources page must also carry its Get started card.
                if (id == "sources") Assert.Contains("Get started", texts);
            }
            Assert.Contains("Wallet today", Texts(window));
            Assert.Contains("Version " + WalletPaths.Version, Texts(window));
        }
        finally { window.Close(); services.Sources.Dispose(); }
        // The body is synchronous, so it returns an already completed task.
        return Task.CompletedTask;
    });

    [Fact]
    public Task ASignInWhoseBrowserCannotOpenShowsTheAddressToOpen() => Run(() =>
    {
        var services = new WalletServices(() => { });
        var window = new SettingsWindow(services);
        try
        {
            window.Show();
            window.Show("sources");
            // No program here opens a browser (no xdg-open), so the card names the address instead.
            Button(window, "GetStartedSignIn").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // StartsWith is used because the sign-in address follows the fixed sentence.
            Assert.Contains(Texts(window), t => t.StartsWith("Could not open the browser. Open this address yourself: http"));
            Button(window, "GetStartedSignInCancel").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }
        finally { window.Close(); services.Sources.Dispose(); }
        return Task.CompletedTask;
    });

    [Fact]
    public Task AModelTheScanFindsIsTestedAndSavedAsASource() => Run(async () =>
    {
        var endpoint = Stub.Address + "v1";
        // A source already at the stand-in's address is what makes the scan look there.
        new SettingsStore(WalletPaths.Home).Update(s => s.Sources.Add(new SourceSetting
        {
            Id = "seed-asr", Kind = "openai-compatible", Model = "stub/asr", Endpoint = endpoint, Skills = ["audio.transcribe"],
        }));
        var services = new WalletServices(() => { });
        var window = new AddModelWindow(services);
        try
        {
            window.Show();
            // The scan lists the stand-in as running; picking it fills in its first model and address.
            var runtimes = window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Items.OfType<ComboBoxItem>().Any(i => i.Tag is RegistryRuntimeInfo));
            // Re-reads the items on every call because the scan fills the list after the window
            // opens; only a running entry at this endpoint counts.
            ComboBoxItem Found() => runtimes.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is RegistryRuntimeInfo { Running: true } r && r.Endpoint == endpoint);
            await Until(() => Found() is not null);
            runtimes.SelectedItem = Found();
            // The address box is found by its watermark; choosing the runtime must have filled it
            // with the endpoint.
            Assert.Equal(endpoint, window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark == "http://127.0.0.1:1234/v1").Text);
            await TestAndSaveAsync(window);

            // Single fails if the save ran twice or matched more than one model.
            var added = services.Store.Snapshot().Sources.Single(s => s.Model == "stub/chat");
            Assert.Equal(("openai-compatible", endpoint, "text.generate"), (added.Kind, added.Endpoint, added.Skills.Single()));
            // A non-null FindText shows the running sources took the new source as a text source.
            Assert.NotNull(services.Sources.FindText(added.Id));
        }
        finally { window.Close(); services.Sources.Dispose(); }
    });

    [Fact]
    public Task ASourceSavedWithoutLanguagesOpensForEditAndKeepsItsNewLabel() => Run(async () =>
    {
        var services = new WalletServices(() => { });
        // AddSource returns the new source's Id, which the window is then opened to edit.
        var id = services.Registry.AddSource(new SourceDraft("openai-compatible", "stub/chat:free", Stub.Address + "v1"), RegistryPlatformService.Visitor).Id!;
        var window = new AddModelWindow(services, id);
        try
        {
            window.Show();
            // Once the scan lists the stand-in, the window still shows the source's own model, not the first one listed.
            await Until(() => window.GetLogicalDescendants().OfType<ComboBox>().Any(c => c.SelectedItem is ComboBoxItem { Tag: RegistryRuntimeInfo { Running: true } }));
            window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark == "optional friendly name").Text = "Desk model";
            await TestAndSaveAsync(window);

            var saved = services.Store.Snapshot().Sources.Single(s => s.Label == "Desk model");
            // The saved source keeps its first Id and model, so Save edited it rather than adding
            // another.
            Assert.Equal((id, "stub/chat:free"), (saved.Id, saved.Model));
        }
        finally { window.Close(); services.Registry.RemoveSource(id, RegistryPlatformService.Visitor); services.Sources.Dispose(); }
    });

    [Fact]
    public Task TheApiKeyStepAfterTheSpeechSkillShowsTheTextSkillLocked() => Run(() =>
    {
        var services = new WalletServices(() => { });
        var window = new AddModelWindow(services);
        try
        {
            window.Show();
            // The skill box is the one combo whose item tags include audio.transcribe.
            var skill = window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Items.OfType<ComboBoxItem>().Any(i => i.Tag as string == "audio.transcribe"));
            skill.SelectedIndex = 0;
            Button(window, "ModelApiKey").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

            // After the API key step the box sits at index 1 and is disabled; Assert.Single checks
            // that the same control is still the only match and was not replaced.
            Assert.Equal((1, false), (skill.SelectedIndex, skill.IsEnabled));
            Assert.Single(window.GetLogicalDescendants().OfType<ComboBox>(), c => c == skill);
        }
        finally { window.Close(); services.Sources.Dispose(); }
        return Task.CompletedTask;
    });

    [Fact]
    public Task HelpListsEveryTopicAndShowsTheOneChosen() => Run(() =>
    {
        var window = new HelpWindow("overview");
        window.Show();
        var topics = window.GetLogicalDescendants().OfType<ListBox>().Single();
        // The list's item tags must equal the catalog's topic ids, in catalog order.
        Assert.Equal(HelpCatalog.Topics, topics.Items.Cast<ListBoxItem>().Select(i => (string)i.Tag!));
        topics.SelectedIndex = HelpCatalog.Topics.Count - 1;
        var topic = HelpCatalog.Topics[^1];
        // Texts are read right after the selection, so the page must switch without waiting.
        var shown = Texts(window);
        // The page title is the TextBlock styled h1.
        Assert.Equal(HelpCatalog.Title(topic), window.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("h1")).Text);
        // Every "## " heading of the article is on the page.
        Assert.All(HelpCatalog.Get(topic).Split('\n').Where(l => l.StartsWith("## ")), l => Assert.Contains(l[3..].Trim(), shown));
        window.Close();
        return Task.CompletedTask;
    });

    // The model window's Test, then Save once the test let it.
    private static async Task TestAndSaveAsync(Window window)
    {
        Button(window, "SourceTest").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // Save becomes enabled only once the test has passed, so the helper waits for that before
        // clicking.
        await Until(() => Button(window, "SourceSave").IsEnabled);
        Button(window, "SourceSave").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>
    /// Single throws if no button has the id or if two buttons share it.
    /// </summary>
    private static Button Button(ILogical root, string id) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == id);

    /// <summary>
    /// A TextBlock whose Text is null counts as an empty string.
    /// </summary>
    private static List<string> Texts(ILogical root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    private static async Task Until(Func<bool> done)
    {
        // The condition is checked before each sleep, so a condition that is already true returns
        // at once. With 50 ms steps, waited reaches 15050 after 301 sleeps and then the timeout is
        // thrown.
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > 15000) throw new TimeoutException("the window did not get there in 15 seconds");
            await Task.Delay(50);
        }
    }

    private static async Task<JsonObject> AskAsync(string request, int connectMs = 5000)
    {
        using var pipe = new NamedPipeClientStream(".", WalletPaths.PipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(connectMs);
        // The whole request is written as one frame, and the reply is awaited for at most 10
        // seconds.
        await Framing.WriteAsync(pipe, Encoding.UTF8.GetBytes(request));
        var reply = await Framing.ReadAsync(pipe).WaitAsync(TimeSpan.FromSeconds(10));
        // Throws if the reply is missing or has no result object.
        return JsonNode.Parse(reply!)!["result"]!.AsObject();
    }
}
