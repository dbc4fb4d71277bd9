/*
 * Builds three parts of the settings window: the ordered source chains for each skill and
 * language, the spending and call limits for the wallet and for each allowed site, and the list of
 * agents that may manage the wallet. Each row reads its current state from the registry, from a
 * snapshot of the store, or from today's activity totals. Most controls write a change straight
 * back through _w.Registry or _w.Store.Update, and registry writes are tagged "you in the window".
 * The chain move buttons and the money step buttons then call Render, so the page is rebuilt from
 * the stored state; check boxes and number boxes do not re-render.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Velopack;
using Velopack.Sources;
using Color = Avalonia.Media.Color;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Everything the wallet decides, where it can be looked at and changed.
/// </summary>
internal sealed partial class SettingsWindow : Window
{
	// ---------- source chains ----------

	Control StopRow(string skill, string language, int index, int count, ChainStop stop, ISpeechSource source)
	{
		// The title shows a key glyph for sources that run on an API key and a screen glyph for
		// all others, followed by where the engine says the source runs.
		var title = Ui.Row(8,
			Ui.Text(source.Name, "strong"),
			Ui.Glyph(source.Runs == "api-key"
					? Ui.Key
					: Ui.Screen,
				Ui.Brush("Ink2"), 13, 2),
			Ui.Text(EngineWhere(source), "muted"));
		// A null Languages list means the source is not limited to any language, so a count text
		// is shown instead of an "only …" list.
		var languages = source.Languages == null
			? LanguageCountText(source)
			: "only " + string.Join(", ", source.Languages.Select(Vocabulary.LanguageName));
		// For the first paid stop, for example, this reads "First choice · only … · paid · "
		// followed by the source's own state text.
		var detail = Ui.Wrap((index == 0 ? "First choice · " : "") + languages + " · "
			+ (source.Paid ? "paid" : "no cloud bill") + " · " + source.StateText, "muted");

		// Each toggle is written to the registry at once, and the row is not redrawn. An
		// indeterminate (null) check state is stored as false.
		var on = new CheckBox { Content = "On", IsChecked = stop.Enabled };
		AutomationProperties.SetAutomationId(on, "StopEnabled-" + source.Id);
		on.IsCheckedChanged += (_, _) =>
			_w.Registry.SetStopEnabled(skill, language, source.Id, on.IsChecked ?? false, "you in the window");
		var switches = Ui.Row(14, on);
		// The ask-before-paid switch exists only for paid sources, because free sources never
		// raise a paid prompt.
		if (source.Paid)
		{
			var ask = new CheckBox { Content = "Ask before paid", IsChecked = stop.AskBeforePaid };
			AutomationProperties.SetAutomationId(ask, "StopAsk-" + source.Id);
			ask.IsCheckedChanged += (_, _) =>
				_w.Registry.SetAskBeforePaid(skill, language, source.Id, ask.IsChecked ?? false, "you in the window");
			switches.Children.Add(ask);
		}

		// The move buttons shift the stop by one place. Up is disabled for the first stop and down
		// for the last one; with three stops, index 2 has down disabled.
		var up = Ui.Button("", "deny", "StopUp-" + source.Id, () => Move(skill, language, source.Id, -1), "square");
		up.Content = Ui.Glyph(Ui.Up, Ui.Brush("Ink"), 14, 2.2);
		up.IsEnabled = index > 0;
		AutomationProperties.SetName(up, "Move " + source.Name + " up");
		var down = Ui.Button("", "deny", "StopDown-" + source.Id, () => Move(skill, language, source.Id, 1), "square");
		down.Content = Ui.Glyph(Ui.Down, Ui.Brush("Ink"), 14, 2.2);
		down.IsEnabled = index < count - 1;
		AutomationProperties.SetName(down, "Move " + source.Name + " down");

		var body = Ui.Column(3, title, detail, switches);
		body.Margin = new Thickness(12, 0, 12, 0);
		// There are three columns: the stop marker numbered from 1, which is flagged when the stop
		// is first or paid, then the text body, then the move buttons.
		return Ui.Columns("Auto,*,Auto", Ui.Stop(index + 1, index == 0, source.Paid), body, Ui.Row(6, up, down));
	}

	/// <summary>
	/// Mirrors StopRow for text sources. The only difference is that an unrestricted source is
	/// described as "many languages" rather than with a count.
	/// </summary>
	Control TextStopRow(string skill, string language, int index, int count, ChainStop stop, ITextSource source)
	{
		var title = Ui.Row(8,
			Ui.Text(source.Name, "strong"),
			Ui.Glyph(source.Runs == "api-key"
					? Ui.Key
					: Ui.Screen,
				Ui.Brush("Ink2"), 13, 2),
			Ui.Text(EngineWhere(source), "muted"));
		var languages = source.Languages == null
			? "many languages"
			: "only " + string.Join(", ", source.Languages.Select(Vocabulary.LanguageName));
		var detail = Ui.Wrap((index == 0 ? "First choice · " : "") + languages + " · "
			+ (source.Paid ? "paid" : "no cloud bill") + " · " + source.StateText, "muted");

		var on = new CheckBox { Content = "On", IsChecked = stop.Enabled };
		AutomationProperties.SetAutomationId(on, "StopEnabled-" + source.Id);
		on.IsCheckedChanged += (_, _) =>
			_w.Registry.SetStopEnabled(skill, language, source.Id, on.IsChecked ?? false, "you in the window");
		var switches = Ui.Row(14, on);
		if (source.Paid)
		{
			var ask = new CheckBox { Content = "Ask before paid", IsChecked = stop.AskBeforePaid };
			AutomationProperties.SetAutomationId(ask, "StopAsk-" + source.Id);
			ask.IsCheckedChanged += (_, _) =>
				_w.Registry.SetAskBeforePaid(skill, language, source.Id, ask.IsChecked ?? false, "you in the window");
			switches.Children.Add(ask);
		}

		var up = Ui.Button("", "deny", "StopUp-" + source.Id, () => Move(skill, language, source.Id, -1), "square");
		up.Content = Ui.Glyph(Ui.Up, Ui.Brush("Ink"), 14, 2.2);
		up.IsEnabled = index > 0;
		AutomationProperties.SetName(up, "Move " + source.Name + " up");
		var down = Ui.Button("", "deny", "StopDown-" + source.Id, () => Move(skill, language, source.Id, 1), "square");
		down.Content = Ui.Glyph(Ui.Down, Ui.Brush("Ink"), 14, 2.2);
		down.IsEnabled = index < count - 1;
		AutomationProperties.SetName(down, "Move " + source.Name + " down");

		var body = Ui.Column(3, title, detail, switches);
		body.Margin = new Thickness(12, 0, 12, 0);
		return Ui.Columns("Auto,*,Auto", Ui.Stop(index + 1, index == 0, source.Paid), body, Ui.Row(6, up, down));
	}

	/// <summary>
	/// These two overloads let each row builder call EngineWhere with its own source type.
	/// </summary>
	static string EngineWhere(ISpeechSource s) => WalletEngine.Where(s);

	static string EngineWhere(ITextSource s) => WalletEngine.Where(s);

	/// <summary>Swaps a source with its neighbour in the chain of its primary language.</summary>
	void Move(string skill, string language, string id, int by)
	{
		// The order is read from the chain of the primary language, while SetOrder below receives
		// the language exactly as it was passed in.
		var primary = Vocabulary.PrimaryLanguage(language);
		var order = _w.Registry.ListChains(skill)
			.FirstOrDefault(c => c.Language == primary)?.OrderedSourceIds.ToList();
		if (order == null)
			return;
		// An id that is not in the chain gives -1 here, and the guard below ends the move. For
		// example, with [a,b,c], id b and by 1, from is 1, to is 2, and the result is [a,c,b].
		var from = order.FindIndex(sourceId => sourceId == id);
		var to = from + by;
		if (from < 0 || to < 0 || to >= order.Count)
			return;
		(order[from], order[to]) = (order[to], order[from]);
		_w.Registry.SetOrder(skill, language, order, "you in the window");
		// The page is rebuilt so that the numbers, the first-choice labels and the enabled state
		// of the move buttons match the new order.
		Render();
	}

	// ---------- site and wallet limits ----------

	void LimitsPage(StackPanel page)
	{
		Head(page, "Limits",
			"Limits for each site and for the whole wallet. A call goes ahead only within all of them, and "
			+ "within the limits the site declared itself.");

		// One snapshot feeds the whole page. Only sites with Allowed status get per-site limit
		// cards.
		var settings = _w.Store.Snapshot();
		var now = DateTimeOffset.UtcNow;
		var withBudget = settings.Sites.Where(s => s.Status == SiteStatus.Allowed).ToList();

		// The site that reached a limit comes first.
		var first = withBudget.FirstOrDefault(s => s.Origin == _limitsFirst);
		// The site is removed from the list so the loop at the end of the method does not show it
		// a second time.
		if (first != null)
		{
			SiteLimits(page, first, settings, now, reached: true);
			withBudget.Remove(first);
		}

		page.Children.Add(Section("Whole wallet, all sites"));

		// The whole-wallet day is a sum over every site, so the spend reads across them too.
		var (walletSpent, walletCalls) = _w.Activity.Today(now);
		// Only the wallet day limit gets a metre, because the activity totals are known here.
		page.Children.Add(Ui.Box("card", Ui.Column(10,
			MoneyLimit("Money per day", settings.Limits.WalletPerDay, walletSpent,
				v => _w.Store.Update(s => s.Limits.WalletPerDay = v), "LimitWalletDay"),
			Ui.Wrap(walletCalls.ToString(CultureInfo.InvariantCulture) + " calls today.", "muted"))));

		// These are defaults with no usage passed in, so they show no metres.
		page.Children.Add(Section("Every site, unless it has its own"));
		page.Children.Add(Ui.Box("card", Ui.Column(10,
			MoneyLimit("Budget per session (proposed in the consent window)", settings.Limits.DefaultSessionBudget, null,
				v => _w.Store.Update(s => s.Limits.DefaultSessionBudget = v), "LimitSession"),
			MoneyLimit("Money per site per day", settings.Limits.SitePerDay, null,
				v => _w.Store.Update(s => s.Limits.SitePerDay = v), "LimitSiteDay"),
			CountLimit("Calls per site per day", settings.Limits.SiteCallsPerDay, null,
				v => _w.Store.Update(s => s.Limits.SiteCallsPerDay = v), "LimitSiteCalls"))));

		page.Children.Add(Section("Text, every site: size, length, wait"));
		// Passing null gives the text limits for every site; SiteLimits passes a single site
		// instead.
		page.Children.Add(TextLimitsCard(null));
		foreach (var site in withBudget)
			SiteLimits(page, site, settings, now, false);
	}

	void SiteLimits(StackPanel page, SiteRecord site, WalletSettings settings, DateTimeOffset now, bool reached)
	{
		// The parse result is not checked. The host is used as given in headings and automation
		// ids.
		Origins.TryParse(site.Origin, out var host, out _);
		// These are today's spend and call count for this origin alone, and they feed the metres
		// below.
		var (spent, calls) = _w.Activity.Today(now, site.Origin);
		page.Children.Add(Section("This site: " + host));

		// The per-day fields show the wallet default when the site has no override. A change,
		// though, is always stored on the site itself, which creates an override. The session
		// budget has no fallback.
		var fields = new Control[]
		{
			MoneyLimit("Budget per session", site.Budget, null,
				v => _w.Store.Update(s => s.Site(site.Origin).Budget = v), "LimitBudget-" + host),
			MoneyLimit("Money per day", site.PerDay ?? settings.Limits.SitePerDay, spent,
				v => _w.Store.Update(s => s.Site(site.Origin).PerDay = v), "LimitDay-" + host),
			CountLimit("Calls per day", site.CallsPerDay ?? settings.Limits.SiteCallsPerDay, calls,
				v => _w.Store.Update(s => s.Site(site.Origin).CallsPerDay = v), "LimitCalls-" + host),
			Ui.Wrap("A change counts at once, for the session that is running too.", "muted", "small"),
		};
		var rows = Ui.Column(10, fields);
		// The note is inserted at the top so that it sits above the limit that stopped the site.
		if (reached)
			rows.Children.Insert(0, Ui.Wrap(
				"This site reached one of these limits. Raise it, and its calls go on.", "strong"));
		page.Children.Add(Ui.Box("card", rows));

		page.Children.Add(Section("Text for this site: " + host));
		page.Children.Add(TextLimitsCard(site));
	}

	/// <summary>A spend limit: the current value, buttons to move it in steps, and today's metre.</summary>
	Control MoneyLimit(string label, string value, decimal? used, Action<string> set, string id)
	{
		// The amount is read once when the row is built and both buttons step from it. The Render
		// call afterwards rebuilds the row, so the next click steps from the stored value rather
		// than a stale one.
		var amount = Money.Parse(value, 0m);
		var figure = Ui.Text(Money.Show(amount), "figure");
		figure.MinWidth = 64;

		var lower = Ui.Button("", "deny", id + "-down", () =>
		{
			set(Money.ToSpec(Money.StepDown(amount)));
			Render();
		}, "square");
		lower.Content = Ui.Glyph(Ui.Minus, Ui.Brush("Ink"), 14, 2.2);
		AutomationProperties.SetName(lower, "Lower: " + label);

		var raise = Ui.Button("", "deny", id + "-up", () =>
		{
			set(Money.ToSpec(Money.StepUp(amount)));
			Render();
		}, "square");
		raise.Content = Ui.Glyph(Ui.Plus, Ui.Brush("Ink"), 14, 2.2);
		AutomationProperties.SetName(raise, "Raise: " + label);

		var column = Ui.Column(4, Ui.Columns("*,Auto", Ui.Text(label), Ui.Row(8, lower, figure, raise)));
		if (used is { } spent)
		{
			var meter = new ProgressBar
			{
				Minimum = 0,
				Maximum = 1,
				Value = amount == 0m ? 0 : (double)Math.Min(1m, spent / amount),
			};
			meter.Classes.Add("meter");
			column.Children.Add(meter);
			column.Children.Add(Ui.Text(Money.Show(spent) + " of " + Money.Show(amount) + " used today", "muted", "small"));
		}
		return column;
	}

	/// <summary>A count limit: a number box and, where known, today's use.</summary>
	Control CountLimit(string label, int value, int? used, Action<int> set, string id)
	{
		// Whole numbers from 0 to 1,000,000 are accepted, and the spin buttons step by 100.
		var box = new NumericUpDown
		{
			Value = value,
			Minimum = 0,
			Maximum = 1000000,
			Increment = 100,
			FormatString = "0",
			Width = 150,
		};
		AutomationProperties.SetAutomationId(box, id);
		AutomationProperties.SetName(box, label);
		// A cleared box has a null NewValue and is ignored. Any other value is written at once,
		// without a Render, so the "used today" line below keeps showing the limit the row was
		// built with.
		box.ValueChanged += (_, e) =>
		{
			if (e.NewValue is { } chosen)
				set((int)chosen);
		};

		var column = Ui.Column(4, Ui.Columns("*,Auto", Ui.Text(label), box));
		if (used is { } calls)
			column.Children.Add(Ui.Text(calls.ToString(CultureInfo.InvariantCulture) + " of "
				+ value.ToString(CultureInfo.InvariantCulture) + " used today", "muted", "small"));
		return column;
	}

	// ---------- agents ----------

	void ManagingAgentsSection(StackPanel page)
	{
		page.Children.Add(Ui.Rule(10, 4));
		page.Children.Add(Ui.Column(2,
			Ui.Text("Agents you let manage the wallet", "h2"),
			Ui.Wrap("They can manage sources and routes by default. Full access is a separate switch for site names "
				+ "and access, limits, built-in sources and agent-supplied keys. No tool lets an agent allow a site, "
				+ "approve a paid call or approve another agent.", "muted")));

		// The most recently used agent comes first. Agents that were never used sort last through
		// MinValue.
		var agents = _w.Store.Snapshot().Agents
			.OrderByDescending(a => a.LastUsed ?? DateTimeOffset.MinValue)
			.ToList();
		if (agents.Count == 0)
		{
			page.Children.Add(Ui.Box("card", Ui.Wrap(
				"No agent manages the wallet yet. Copy one of the commands above into the tool you use.", "muted")));
			return;
		}

		foreach (var agent in agents)
		{
			// A blocked agent always shows Full access unchecked, even when its FullAccess flag is
			// set.
			var full = new CheckBox
			{
				Content = "Full access",
				IsChecked = agent.FullAccess && agent.Status == "allowed",
			};
			AutomationProperties.SetAutomationId(full, "AgentFull-" + agent.Id);
			full.IsCheckedChanged += (_, _) => AgentFullAccessChanged(agent, full);
			var revoke = Ui.Button("Revoke", "deny", "AgentRevoke-" + agent.Id, () => RevokeAgent(agent), "small");

			// The last-use time is shown in local time using the invariant culture's short "g"
			// pattern.
			var lastUsed = agent.LastUsed is { } at
				? at.ToLocalTime().ToString("g", CultureInfo.InvariantCulture)
				: "never";
			// Any status other than "blocked" is shown as Allowed.
			var status = agent.Status == "blocked" ? "Blocked" : "Allowed";
			// When the executable is not an interpreter, an empty small text takes the note's
			// place in the card.
			var interpreterNote = AgentIdentity.IsInterpreterPath(agent.ExecutablePath)
				? Ui.Wrap("This program runs other programs; anything started through it will share this approval.",
					"muted", "small")
				: Ui.Text("", "small");

			page.Children.Add(Ui.Box("card", Ui.Column(8,
				Ui.Columns("*,Auto",
					Ui.Column(3,
						Ui.Text(agent.Name, "h2"),
						Ui.Chip(status, agent.Status == "blocked" ? "ink" : "")),
					Ui.Row(10, full, revoke)),
				Ui.Wrap("Observed parent (wallet observed): " + agent.ExecutablePath, "mono", "small"),
				interpreterNote,
				Ui.Text("Last used " + lastUsed, "muted", "small"))));
		}
	}
}
