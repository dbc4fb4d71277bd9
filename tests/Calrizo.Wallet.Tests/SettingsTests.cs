/*
 * Checks that SettingsStore writes each change whole and once, and that it skips writing when
 * nothing changed. Checks that Router plans a route over the chain stops and adds speech defaults
 * only once. Checks that ActivityLog totals one day's cost and calls for one site or for all
 * sites.
 */
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The settings file, the routes built from it, and the day's totals in the activity log.
public class SettingsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-settings-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void AChangeIsWrittenWholeAndReadBackByANewStore()
    {
        var store = new SettingsStore(_home);
        var changed = 0;
        store.Changed += () => changed++;
        // Two changes inside one Update cause one Changed event and one write.
        store.Update(s =>
        {
            s.AddSite(new SiteRecord { Origin = "https://a.example", Status = SiteStatus.Blocked });
            s.Limits.SiteCallsPerDay = 7;
        });
        // Snapshot gives a copy, so clearing it leaves the store's sites unchanged.
        store.Snapshot().Sites.Clear();
        Assert.Single(store.Read(s => s.Sites));

        var again = new SettingsStore(_home);
        Assert.Equal(1, changed);
        Assert.Equal(SiteStatus.Blocked, again.Read(s => s.Site("https://a.example")?.Status));
        Assert.Equal(7, again.Read(s => s.Limits.SiteCallsPerDay));
        // No temporary file is left behind after the write.
        Assert.False(File.Exists(Path.Combine(_home, SettingsStore.FileName + ".tmp")));
    }

    [Fact]
    public void NothingIsWrittenWhenNothingChanged()
    {
        var store = new SettingsStore(_home);
        var changed = 0;
        store.Changed += () => changed++;

        // A function that returns false discards its change, as the later Read shows; setting the
        // default value through the action overload counts as no change; neither call creates the
        // file.
        Assert.False(store.UpdateIfChanged(s => { s.NeverStartModels = true; return false; }));
        Assert.False(store.UpdateIfChanged((WalletSettings s) => { s.NeverStartModels = false; }));
        Assert.False(File.Exists(Path.Combine(_home, SettingsStore.FileName)));
        Assert.False(store.Read(s => s.NeverStartModels));
        Assert.True(store.UpdateIfChanged((WalletSettings s) => { s.NeverStartModels = true; }));
        Assert.Equal(1, changed);
    }

    // Stops in order: local "en" only, turned off, one with no source, paid asking first, not ready, paid
    // without asking ("?" marks a step that asks before paying).
    [Theory]
    [InlineData(null, "local paid? free-cloud", "off: turned off; down: no key")]
    [InlineData("en-GB", "local paid? free-cloud", "off: turned off; down: no key")]
    [InlineData("ru", "paid? free-cloud", "local: does not know ru; off: turned off; down: no key")]
    public void TheRouteFollowsTheStopsSkippingWhatCannotAnswer(string language, string steps, string skipped)
    {
        // Trace for null: local is free and knows en, so it has no "?"; off is disabled in the
        // settings; gone has no source and is left out silently; paid asks first; down needs a
        // key; free-cloud is paid but does not ask. With ru, local is skipped.
        var settings = new WalletSettings();
        settings.Sources.Add(new SourceSetting { Id = "off", Kind = "lmstudio", Enabled = false });
        var chain = new SkillChain { Skill = Router.SpeechSkill };
        foreach (var id in new[] { "local", "off", "gone", "paid", "down", "free-cloud" })
            chain.Stops.Add(new ChainStop { SourceId = id, AskBeforePaid = id != "free-cloud" });
        ISpeechSource[] sources =
        [
            new Speech("free-cloud", true), new Speech("down", false, SourceState.NeedsKey), new Speech("paid", true),
            new Speech("off", false), new Speech("local", false, Languages: ["en"]),
        ];

        // settings.IsOn decides which sources are turned off, which is why off is skipped even
        // though its Speech is Ready.
        var plan = Router.Plan(chain, sources, settings.IsOn, language);

        Assert.Equal(steps, string.Join(" ", plan.Steps.Select(s => s.Source.Id + (s.AskFirst ? "?" : ""))));
        Assert.Equal(skipped, string.Join("; ", plan.Skipped.Select(s => s.Source.Id + ": " + s.Why)));
    }

    [Fact]
    public void AnAddedSpeechSourceJoinsTheRouteBeforeTheBuiltInPaidOneOnce()
    {
        var settings = new WalletSettings();
        settings.Sources.Add(new SourceSetting { Id = "whisper", Kind = "lmstudio", Skills = [Router.SpeechSkill] });

        // & and | evaluate both calls; the first pass changes both, the second changes nothing.
        Assert.True(Router.EnsureDefaults(settings) & Router.EnsureSpeechChainFromSettings(settings));
        Assert.False(Router.EnsureDefaults(settings) | Router.EnsureSpeechChainFromSettings(settings));
        var speech = settings.Chains.Single(c => c.Skill == Router.SpeechSkill);
        // The added source comes before the built-in one, and the text chain exists with no stops.
        Assert.Equal(["whisper", Router.BuiltInSpeech], speech.Stops.Select(s => s.SourceId));
        Assert.Empty(settings.Chains.Single(c => c.Skill == Router.TextSkill).Stops);
    }

    [Fact]
    public void TodayCountsOneSiteOrTheWholeWalletForTheDayOnly()
    {
        // The fixed time is noon UTC, so every entry's hours fall on the same day and the entry
        // one day earlier falls outside it.
        var now = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        var log = new ActivityLog(_home);
        log.Add(new ActivityEntry { At = now.AddHours(-1), Origin = "https://a.example", Kind = "call", Outcome = "ok", Cost = "0.05 USD" });
        log.Add(new ActivityEntry { At = now.AddHours(-2), Origin = "https://a.example", Kind = "call", Outcome = "failed", Cost = "0.01 USD", ProviderCalled = true });
        log.Add(new ActivityEntry { At = now.AddHours(-3), Origin = "https://a.example", Kind = "call", Outcome = "limit" });
        log.Add(new ActivityEntry { At = now.AddHours(-3), Origin = "https://a.example", Kind = "request", Outcome = "allowed" });
        log.Add(new ActivityEntry { At = now.AddDays(-1), Origin = "https://a.example", Kind = "call", Outcome = "ok", Cost = "1 USD" });
        log.Add(new ActivityEntry { At = now, Origin = "https://b.example", Kind = "call", Outcome = "ok", Cost = "0.10 USD" });

        var reread = new ActivityLog(_home);
        // For a.example: 0.05 from ok plus 0.01 from the failed call that reached the provider
        // gives 0.06 over 2 calls; the limit call, the request and yesterday's 1 USD are left out.
        // All sites: 0.06 plus 0.10 gives 0.16 over 3 calls.
        Assert.Equal((0.06m, 2), reread.Today(now, "https://a.example"));
        Assert.Equal((0.16m, 3), reread.Today(now));
        // b.example's entry is the latest both by time and by the order it was added.
        Assert.Equal("https://b.example", reread.Recent(1)[0].Origin);
    }

    private sealed record Speech(string Id, bool Paid, SourceState State = SourceState.Ready, IReadOnlyList<string> Languages = null) : ISpeechSource
    {
        public string Name => Id;
        public string Runs => "local";
        public string ProviderKind => "local";
        /// <summary>
        /// A source with no language list reports 99 languages; EstimateCost returns a nonzero
        /// value only for paid sources.
        /// </summary>
        public int LanguageCount => Languages?.Count ?? 99;
        public double ApproxSeconds => 1;
        public string StateText => State == SourceState.Ready ? "ready" : "no key";
        public decimal EstimateCost(double clipSeconds) => Paid ? 0.01m : 0m;
        public Task<Transcript> TranscribeAsync(float[] samples, string language, CancellationToken ct) => Task.FromResult(new Transcript(Id, 0m));
    }
}
