using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TalneBex.Internal;

namespace TalneBex;

/// <summary>
/// The v1 gate: decide whether a skill call satisfies the visitor's grant, before the tool runs.
/// </summary>
/// <remarks>
/// <para>
/// The grant is the visitor's side of the contract; the manifest is the site's side; the gate is CALRIZO's part. It applies
/// the grant's hard limits and returns a <see cref="CheckResult"/>, most severe decision wins, and on a <see
/// cref="Decision.Blocked">block</see> the call never ran. <see cref="Decision.Ask"/> and
/// <see cref="Decision.Warn"/> pass the call through; the agent host puts them in front of the visitor.
/// </para>
/// <para>
/// The gate is a deterministic filter, not an interpreter: it reads the manifest for the skill list, the privacy setting
/// and the limits, then applies what the grant states. It never executes skill params.
/// </para>
/// <para>
/// A malformed manifest blocks every call. A bad grant, call or state blocks too: the gate refuses what it cannot read,
/// and one refusal lists every such reason.
/// </para>
/// <para>
/// <b>Unknown names are refused.</b> A limit, a condition, a grant field or a provider value the gate does not know is a
/// grant this version cannot enforce, so <see cref="CheckCall(JsonElement, JsonElement, JsonElement, JsonElement?, PurposeJudge)"/>
/// blocks it; guessing would quietly weaken the visitor's request. A manifest limit this version does not know is ignored.
/// </para>
/// </remarks>
public static class Gate
{
	/// <summary>The grant's own fields; anything else here is a field this version cannot read, and refused.</summary>
	private static readonly string[] GrantFields = new[] { "calrizo", "skills", "budget", "expiresAt", "limits", "localOnly", "warnIf" };

	/// <summary>The state's own fields; anything else is refused so that a misspelt field cannot reset the spend.</summary>
	private static readonly string[] StateFields = new[] { "spent", "callTimes" };

	/// <summary>Say why the grant must be refused and say it in the same words everywhere.</summary>
	private const string Refused = "this version cannot enforce it, so the grant is refused";

	/// <summary>Decide one call. Most severe decision wins.</summary>
	/// <param name="manifest">The parsed manifest; it can only add reasons to block.</param>
	/// <param name="grant">The parsed grant.</param>
	/// <param name="call">The call the agent host wants to make, parsed.</param>
	/// <param name="state">
	/// This session's running state; <c>null</c> means a new session with nothing spent. A state that cannot be trusted to
	/// say how much was spent never widens the visitor's budget.
	/// </param>
	/// <param name="judge">Optional purpose judge; asked only when the call is not blocked.</param>
	public static CheckResult CheckCall(JsonElement manifest, JsonElement grant, JsonElement call, JsonElement? state = null, PurposeJudge judge = null)
		=> Check(manifest, true, grant, true, call, true, state.GetValueOrDefault(), true, judge);

	/// <summary>Decide one call from raw JSON; input that does not parse blocks.</summary>
	public static CheckResult CheckCall(string manifest, string grant, string call, string state = null, PurposeJudge judge = null)
	{
		var manifestIsJson = JsonInput.TryParse(manifest, out var manifestElement);
		var grantIsJson = JsonInput.TryParse(grant, out var grantElement);
		var callIsJson = JsonInput.TryParse(call, out var callElement);
		var stateIsJson = JsonInput.TryParse(state, out var stateElement);

		// All four inputs are parsed before any check, so one refusal can list every input that
		// failed rather than only the first.
		return Check(manifestElement, manifestIsJson, grantElement, grantIsJson, callElement, callIsJson, stateElement, stateIsJson, judge);
	}

	/// <summary>Combine a deterministic <see cref="CheckResult"/> with the purpose judge's opinion.</summary>
	/// <remarks>
	/// The judge cannot un-block a call or lower the decision: an <see cref="Decision.Allowed"/> opinion changes nothing,
	/// and any other opinion is added as a reason, the more severe decision winning.
	/// </remarks>
	/// <param name="result">What <see cref="CheckCall(JsonElement, JsonElement, JsonElement, JsonElement?, PurposeJudge)"/> said.</param>
	/// <param name="opinion">The judge's opinion; <c>null</c> or <see cref="Decision.Allowed"/> leaves the result alone.</param>
	public static CheckResult ApplyOpinion(CheckResult result, Opinion opinion)
	{
		if (result == null) throw new ArgumentNullException(nameof(result));
		// An Allowed opinion is dropped rather than added as a reason, so it leaves both the
		// decision and the reason list untouched.
		if (opinion == null || opinion.Decision == Decision.Allowed) return result;

		var reason = new Reason(
			string.IsNullOrEmpty(opinion.Code) ? "purpose-doubt" : opinion.Code,
			opinion.Decision,
			string.IsNullOrEmpty(opinion.Message) ? "the purpose judge doubts that this call fits the declared purpose" : opinion.Message,
			null);
		return Escalate(result, reason);
	}

	/// <summary>
	/// Combine a deterministic result with an opinion exactly as the shape defines it; an opinion that is not
	/// an opinion asks the visitor.
	/// </summary>
	public static CheckResult ApplyOpinion(CheckResult result, JsonElement opinion)
	{
		if (result == null) throw new ArgumentNullException(nameof(result));
		// An absent opinion means the judge had nothing to say; only a present opinion that is
		// malformed asks the visitor.
		if (JsonValues.IsAbsent(opinion)) return result;

		// A value that fails the opinion shape is treated as a judge error and escalates to Ask.
		var parsed = ReadOpinion(opinion);
		return parsed == null
			? JudgeError(result, "the purpose judge returned something that is not an opinion; ask the visitor")
			: ApplyOpinion(result, parsed);
	}

	private static CheckResult Check(JsonElement manifest, bool manifestIsJson, JsonElement grant, bool grantIsJson, JsonElement call, bool callIsJson, JsonElement state, bool stateIsJson, PurposeJudge judge)
	{
		var reasons = new List<Reason>();

		// A manifest that cannot be read, or a manifest with errors, blocks.
		if (!manifestIsJson) reasons.Add(new Reason("manifest-invalid", Decision.Blocked, "manifest-not-object: the manifest is not valid JSON", ""));
		else foreach (var issue in Manifest.Validate(manifest).Errors)
				reasons.Add(new Reason("manifest-invalid", Decision.Blocked, issue.Code + ": " + issue.Message, issue.Path));

		// A grant, call or state that cannot be read or interpreted blocks.
		var grantData = grantIsJson ? ReadGrant(grant, out var grantProblems) : NotParsed<GrantData>("the grant is not valid JSON", out grantProblems);
		reasons.AddRange(grantProblems.Select(p => new Reason("grant-invalid", Decision.Blocked, p.Message, p.Path)));

		var callData = callIsJson ? ReadCall(call, out var callProblems) : NotParsed<CallData>("the call is not valid JSON", out callProblems);
		reasons.AddRange(callProblems.Select(p => new Reason("call-invalid", Decision.Blocked, p.Message, p.Path)));

		var stateData = stateIsJson ? ReadState(state, out var stateProblems) : NotParsed<StateData>("the state is not valid JSON", out stateProblems);
		reasons.AddRange(stateProblems.Select(p => new Reason("state-invalid", Decision.Blocked, p.Message, p.Path)));

		// The data readers return null only alongside a problem; the null checks keep the later
		// steps from ever seeing a half-read input.
		if (reasons.Count > 0 || grantData == null || callData == null || stateData == null)
			return MakeResult(reasons);

		// Before anything is applied the gate must be able to tell what a call measures: a limit the manifest or the
		// grant states must be measured by every call, or its absence would quietly disable it.
		var limits = EffectiveLimits(new JsonObjectView(manifest), grantData);
		// These checks run before HardLimits, so HardLimits can rely on every limit in force
		// having its measurement. A missing measurement returns on its own, without the hard-limit
		// reasons.
		var missing = MissingMeasurements(limits, grantData, callData);
		if (missing.Count > 0)
			return MakeResult(missing.Select(p => new Reason("call-invalid", Decision.Blocked, p.Message, p.Path)));

		var deterministic = MakeResult(HardLimits(new JsonObjectView(manifest), limits, grantData, callData, stateData));

		// The purpose judge is optional and not asked about a blocked call. It cannot un-block a block or lower the
		// decision; a doubt escalates to the visitor; a failure escalates too.
		if (judge == null || deterministic.Decision == Decision.Blocked) return deterministic;
		Opinion opinion;
		try
		{
			// The judge sees the raw manifest, grant and call elements, not the parsed data. It is
			// reached only for a call that is not blocked.
			opinion = judge.Invoke(manifest, grant, call);
		}
		catch (Exception)
		{
			// Any exception from the judge, of any type, turns into an Ask on top of the
			// deterministic result. A failing judge can neither pass a call silently nor crash the
			// check.
			return JudgeError(deterministic, "the purpose judge failed; ask the visitor");
		}

		// The judge's opinion goes through the same escalation as ApplyOpinion, so the judge can
		// only raise the decision.
		return ApplyOpinion(deterministic, opinion);
	}

	// MARK: Hard limits

	/// <summary>The limits in force: for each known limit, the stricter of the manifest's and the grant's numbers.</summary>
	private static Dictionary<string, double> EffectiveLimits(JsonObjectView manifest, GrantData grant)
	{
		// Views over absent values are chained, so a manifest without purpose or limits yields no
		// manifest caps rather than failing.
		var manifestLimits = new JsonObjectView(new JsonObjectView(manifest.Get("purpose")).Get("limits"));
		var limits = new Dictionary<string, double>(StringComparer.Ordinal);
		foreach (var key in Rules.KnownLimits)
		{
			var caps = new List<double>();
			// A manifest limit value that is not a number is simply not counted here; the
			// manifest's own validation decides whether the manifest blocks.
			if (JsonValues.TryGetNumber(manifestLimits.Get(key), out var manifestValue)) caps.Add(manifestValue);
			if (grant.Limits.TryGetValue(key, out var grantValue)) caps.Add(grantValue);

			// A limit is in force while either side has a number in it; min picks the stricter one, plainly.
			if (caps.Count > 0) limits[key] = caps.Min();
		}

		return limits;
	}

	/// <summary>A limit in force needs the number it bounds; a call that lacks the number fails closed, the same as a call the gate cannot read.</summary>
	private static List<Problem> MissingMeasurements(Dictionary<string, double> limits, GrantData grant, CallData call)
	{
		var missing = new List<Problem>();
		// When a limit is in force and the call omits the measurement, the call is refused rather
		// than passed unmeasured. A call that sends nothing declares 0.
		if (limits.ContainsKey("maxClipSeconds") && call.ClipSeconds == null)
			missing.Add(new Problem("/input/clipSeconds", "\"input.clipSeconds\" is required while a clip length limit applies; use 0 when the call sends no audio"));
		if ((limits.ContainsKey("maxTextChars") || grant.WarnSendsText) && call.TextChars == null)
			missing.Add(new Problem("/input/textChars", "\"input.textChars\" is required while a text limit or a text warning applies; use 0 when the call sends no text"));

		return missing;
	}

	/// <summary>Apply the grant as it stands; every call is measured against it regardless of the skill.</summary>
	private static List<Reason> HardLimits(JsonObjectView manifest, Dictionary<string, double> limits, GrantData grant, CallData call, StateData state)
	{
		var reasons = new List<Reason>();
		void Add(string code, Decision decision, string message) => reasons.Add(new Reason(code, decision, message, null));

		// Expiry is inclusive: a call stamped exactly at expiresAt is already blocked.
		if (call.At >= grant.ExpiresAt)
			Add("grant-expired", Decision.Blocked, "the grant expired at " + grant.ExpiresText);

		// The two lists must agree on the skill, so a grant cannot allow what the site does not declare.
		if (JsonValues.IsAbsent(new JsonObjectView(manifest.Get("skills")).Get(call.Skill)))
			Add("skill-not-declared", Decision.Blocked, "skill " + JsText.Quote(call.Skill) + " is not declared in the manifest");
		// A skill must be both declared by the manifest and granted by the visitor, so each list
		// limits the other.
		if (!grant.Skills.Contains(call.Skill))
			Add("skill-not-granted", Decision.Blocked, "skill " + JsText.Quote(call.Skill) + " is not in the grant");

		var localOnly = grant.LocalOnly;
		var siteLocalOnly = JsonValues.AsString(manifest.Get("privacy")) == "local-only";
		// Either side asking for local-only is enough; neither side can switch off the other's
		// requirement.
		if ((localOnly || siteLocalOnly) && !Rules.Has(Rules.LocalProviders, call.Provider))
		{
			var who = localOnly && siteLocalOnly ? "the grant and the manifest allow"
				: localOnly ? "the grant allows" : "the manifest allows";
			Add("not-local", Decision.Blocked, who + " local providers only (local-model, home-server); this call would use " + JsText.Quote(call.Provider));
		}

		// A clip exactly as long as the limit passes; only a longer one blocks. The same holds for
		// text below.
		if (limits.TryGetValue("maxClipSeconds", out var maxClip) && call.ClipSeconds is { } clip && clip > maxClip)
			Add("clip-too-long", Decision.Blocked, "the clip is " + JsText.FormatNumber(clip) + " seconds; the limit is " + JsText.FormatNumber(maxClip));

		if (limits.TryGetValue("maxTextChars", out var maxText) && call.TextChars is { } text && text > maxText)
			Add("text-too-long", Decision.Blocked, "the text has " + JsText.FormatNumber(text) + " characters; the limit is " + JsText.FormatNumber(maxText));

		if (limits.TryGetValue("maxCallsPerMinute", out var maxCalls))
		{
			// The window is the 60 seconds before this call, excluding the older end and including
			// this instant: with call.At = 120000, a time of 60000 is not counted, 60001 is, and
			// any recorded time after 120000 is not counted either.
			var recent = state.CallTimes.Count(t => call.At - 60000 < t && t <= call.At);
			// The count is of earlier calls, so this call would be number recent + 1. With
			// maxCallsPerMinute 5, four recent calls pass and a fifth recent call blocks.
			if (recent >= maxCalls)
				Add("rate-exceeded", Decision.Blocked, recent.ToString(CultureInfo.InvariantCulture) + " calls in the last minute; the limit is " + JsText.FormatNumber(maxCalls) + " per minute");
		}

		var budget = grant.Budget;
		// A session with no recorded spend starts at zero in the budget currency, so a fresh
		// session never triggers the currency check through its spend.
		var spent = state.Spent ?? Money.Zero(budget.Currency);
		var mismatch = new List<string>();
		if (call.Cost.Currency != budget.Currency) mismatch.Add("the estimated cost is in " + call.Cost.Currency);
		if (spent.Currency != budget.Currency) mismatch.Add("the session spend is in " + spent.Currency);

		Money projected = null;
		if (mismatch.Count > 0)
			Add("currency-mismatch", Decision.Blocked, string.Join(" and ", mismatch) + ", but the budget is in " + budget.Currency + "; the gate does not convert currencies");
		else if ((projected = spent.Add(call.Cost)).Micros > budget.Micros)
			Add("budget-exceeded", Decision.Blocked, "this call (" + call.Cost + ") would bring the session spend to " + projected + ", above the budget of " + budget);

		// Warnings put the call in front of the visitor through the agent host; the tool still runs.
		if (grant.WarnSendsText && call.TextChars is { } sent && sent > 0)
			Add("text-sent", Decision.Warn, "this call sends text (" + JsText.FormatNumber(sent) + " characters) and the visitor asked to be warned");

		// A null projected means the currencies differ, so no warning can be computed against the
		// visitor's warning levels.
		if (projected != null)
		{
			// Both warning levels are strict: a cost equal to the warning level does not warn.
			if (grant.WarnCallCost != null && call.Cost.Micros > grant.WarnCallCost.Micros)
				Add("call-cost-high", Decision.Warn, "this call costs " + call.Cost + ", above the visitor's warning level of " + grant.WarnCallCost);
			if (grant.WarnSpend != null && projected.Micros > grant.WarnSpend.Micros)
				Add("spend-high", Decision.Warn, "the session spend would reach " + projected + ", above the visitor's warning level of " + grant.WarnSpend);
		}

		return reasons;
	}

	// MARK: Reading the inputs

	private sealed class GrantData
	{
		public GrantData(HashSet<string> skills, Money budget, long expiresAt, string expiresText, Dictionary<string, double> limits, bool localOnly, bool warnSendsText, Money warnCallCost, Money warnSpend)
		{
			Skills = skills; Budget = budget; ExpiresAt = expiresAt; ExpiresText = expiresText; Limits = limits;
			LocalOnly = localOnly; WarnSendsText = warnSendsText; WarnCallCost = warnCallCost; WarnSpend = warnSpend;
		}

		public HashSet<string> Skills { get; }
		public Money Budget { get; }
		public long ExpiresAt { get; }
		public string ExpiresText { get; }
		public Dictionary<string, double> Limits { get; }
		public bool LocalOnly { get; }
		public bool WarnSendsText { get; }
		public Money WarnCallCost { get; }
		public Money WarnSpend { get; }
	}

	private sealed class CallData
	{
		public CallData(string skill, long at, string provider, Money cost, double? clipSeconds, double? textChars)
		{
			Skill = skill; At = at; Provider = provider; Cost = cost; ClipSeconds = clipSeconds; TextChars = textChars;
		}

		public string Skill { get; }
		public long At { get; }
		public string Provider { get; }
		public Money Cost { get; }
		public double? ClipSeconds { get; }
		public double? TextChars { get; }
	}

	private sealed class StateData
	{
		public StateData(Money spent, List<long> callTimes) { Spent = spent; CallTimes = callTimes; }

		public Money Spent { get; }
		public List<long> CallTimes { get; }
	}

	private sealed class Problem
	{
		public Problem(string path, string message) { Path = path; Message = message; }

		public string Path { get; }
		public string Message { get; }
	}

	private static GrantData ReadGrant(JsonElement grant, out List<Problem> problems)
	{
		problems = new List<Problem>();
		if (!JsonValues.IsObject(grant))
		{
			problems.Add(new Problem("", "the grant must be a JSON object"));
			return null;
		}

		// The out parameter cannot be captured by a local function in C#, so the list is aliased
		// to a local first; both names refer to the same list.
		var found = problems;
		void Bad(string path, string message) => found.Add(new Problem(path, message));

		var grantView = new JsonObjectView(grant);

		var versionProblem = Manifest.VersionProblem(grantView.Get("calrizo"));
		if (versionProblem != null) Bad("/calrizo", versionProblem);

		var skillsValue = grantView.Get("skills");
		var skills = new HashSet<string>(StringComparer.Ordinal);
		if (!JsonValues.IsArray(skillsValue))
			Bad("/skills", "\"skills\" must be an array of skill ids");
		else
		{
			var index = 0;
			foreach (var item in skillsValue.EnumerateArray())
			{
				if (JsonValues.IsSkillId(item)) skills.Add(JsonValues.AsString(item));
				else Bad("/skills/" + index.ToString(CultureInfo.InvariantCulture), JsText.Quote(item) + " is not a skill id of the form domain.action");
				index++;
			}
		}

		Money budget = null;
		var budgetValue = grantView.Get("budget");
		if (!JsonValues.IsObject(budgetValue))
			Bad("/budget", "\"budget\" must be an object such as {\"perSession\": \"0.20 USD\"}");
		else
		{
			var budgetView = new JsonObjectView(budgetValue);
			budget = Money.Parse(budgetView.Get("perSession"));
			if (budget == null)
				Bad("/budget/perSession", "\"budget.perSession\" must be a money string such as \"0.20 USD\"");

			// Budget fields the gate does not know are reasons, never silently ignored.
			foreach (var key in budgetView.PresentKeys())
				if (key != "perSession") Bad(JsonValues.Pointer("budget", key), "unknown budget field " + JsText.Quote(key) + "; " + Refused);
		}

		var expiresValue = grantView.Get("expiresAt");
		var expiresAt = Timestamp.Parse(expiresValue);
		if (expiresAt == null) Bad("/expiresAt", "\"expiresAt\" must be an RFC 3339 timestamp such as \"2026-10-10T13:00:00Z\"");

		var limits = new Dictionary<string, double>(StringComparer.Ordinal);
		var limitsValue = grantView.Get("limits");
		if (!JsonValues.IsAbsent(limitsValue))
		{
			if (!JsonValues.IsObject(limitsValue))
				Bad("/limits", "\"limits\" must be an object");
			else
			{
				var limitsView = new JsonObjectView(limitsValue);
				foreach (var key in limitsView.PresentKeys())
				{
					var path = JsonValues.Pointer("limits", key);

					// A limit this version does not know is refused.
					if (!Rules.Has(Rules.KnownLimits, key)) { Bad(path, "unknown limit " + JsText.Quote(key) + "; " + Refused); continue; }

					// A known limit with an invalid value is refused with the manifest's own
					// wording for that limit.
					if (Manifest.LimitProblem(key, limitsView.Get(key)) is { } problem) Bad(path, problem);
					else
					{
						JsonValues.TryGetNumber(limitsView.Get(key), out var number);
						limits[key] = number;
					}
				}
			}
		}

		var localOnly = false;
		var localOnlyValue = grantView.Get("localOnly");
		if (!JsonValues.IsAbsent(localOnlyValue))
		{
			if (!JsonValues.IsBoolean(localOnlyValue)) Bad("/localOnly", "\"localOnly\" must be true or false");
			else localOnly = localOnlyValue.ValueKind == JsonValueKind.True;
		}

		var warnSendsText = false;
		Money warnCallCost = null, warnSpend = null;
		var warnValue = grantView.Get("warnIf");
		if (!JsonValues.IsAbsent(warnValue))
		{
			if (!JsonValues.IsObject(warnValue))
				Bad("/warnIf", "\"warnIf\" must be an object");
			else
			{
				var warnView = new JsonObjectView(warnValue);
				foreach (var key in warnView.PresentKeys())
				{
					var path = JsonValues.Pointer("warnIf", key);
					var condition = warnView.Get(key);
					if (key == "sendsText")
					{
						if (JsonValues.IsBoolean(condition)) warnSendsText = condition.ValueKind == JsonValueKind.True;
						else Bad(path, "\"warnIf.sendsText\" must be true or false");
					}
					else if (key == "callCostAbove" || key == "spendAbove")
					{
						var amount = Money.Parse(condition);
						if (amount == null) Bad(path, "\"warnIf." + key + "\" must be a money string such as \"0.05 USD\"");
						else if (budget != null && amount.Currency != budget.Currency) Bad(path, "\"warnIf." + key + "\" must be in the budget currency (" + budget.Currency + ")");
						else if (key == "callCostAbove") warnCallCost = amount;
						else warnSpend = amount;
					}
					else
					{
						Bad(path, "unknown condition " + JsText.Quote(key) + "; " + Refused);
					}
				}
			}
		}

		// Every unknown top-level field is refused, even when everything else in the grant is
		// valid.
		foreach (var key in grantView.PresentKeys())
			if (!GrantFields.Contains(key)) Bad(JsonValues.Pointer(key), "unknown grant field " + JsText.Quote(key) + "; " + Refused);

		// A null budget or expiry always comes with a recorded problem, so this only guards the
		// .Value below.
		if (problems.Count > 0 || budget == null || expiresAt == null) return null;

		return new GrantData(skills, budget, expiresAt.Value, JsonValues.AsString(expiresValue), limits, localOnly, warnSendsText, warnCallCost, warnSpend);
	}

	private static CallData ReadCall(JsonElement call, out List<Problem> problems)
	{
		problems = new List<Problem>();
		if (!JsonValues.IsObject(call))
		{
			problems.Add(new Problem("", "the call must be a JSON object"));
			return null;
		}

		var found = problems;
		void Bad(string path, string message) => found.Add(new Problem(path, message));

		var callView = new JsonObjectView(call);

		var skill = JsonValues.AsString(callView.Get("skill"));
		if (!JsonValues.IsSkillId(skill)) Bad("/skill", "\"skill\" must be a skill id such as \"audio.transcribe\"");

		var at = Timestamp.Parse(callView.Get("at"));
		if (at == null) Bad("/at", "\"at\" must be an RFC 3339 timestamp such as \"2026-10-10T12:00:00Z\"");

		// A provider kind the gate does not know is refused.
		var provider = JsonValues.AsString(callView.Get("provider"));
		// The provider is checked against the known kinds here, before the local-only rule tests
		// it against the local subset.
		if (!Rules.Has(Rules.ProviderKinds, provider)) Bad("/provider", "\"provider\" must be one of: " + string.Join(", ", Rules.ProviderKinds));

		var cost = Money.Parse(callView.Get("estimatedCost"));
		// A zero cost still has to name a currency, because it is compared with the budget
		// currency.
		if (cost == null) Bad("/estimatedCost", "\"estimatedCost\" must be a money string such as \"0.003 USD\" (\"0 USD\" for a local model)");

		double? clipSeconds = null, textChars = null;
		var inputValue = callView.Get("input");
		if (!JsonValues.IsAbsent(inputValue))
		{
			if (!JsonValues.IsObject(inputValue)) Bad("/input", "\"input\" must be an object");
			else
			{
				var inputView = new JsonObjectView(inputValue);
				var clip = inputView.Get("clipSeconds");
				if (!JsonValues.IsAbsent(clip))
				{
					// Clip length may be fractional; text length below must be a whole count. Both
					// are bounded at 9007199254740991, the largest integer a double holds exactly.
					if (!JsonValues.IsNonNegative(clip)) Bad("/input/clipSeconds", "\"input.clipSeconds\" must be a number from 0 to 9007199254740991");
					else if (JsonValues.TryGetNumber(clip, out var clipNumber)) clipSeconds = clipNumber;
				}

				// The text size a call declares is a count of characters, not tokens.
				var text = inputView.Get("textChars");
				if (!JsonValues.IsAbsent(text))
				{
					if (!JsonValues.IsCount(text)) Bad("/input/textChars", "\"input.textChars\" must be a whole number from 0 to 9007199254740991");
					else if (JsonValues.TryGetNumber(text, out var textNumber)) textChars = textNumber;
				}
			}
		}

		var paramsValue = callView.Get("params");
		// params is only shape-checked; its contents are never read or run.
		if (!JsonValues.IsAbsent(paramsValue) && !JsonValues.IsObject(paramsValue)) Bad("/params", "\"params\" must be an object");

		if (problems.Count > 0 || at == null || cost == null) return null;

		return new CallData(skill, at.Value, provider, cost, clipSeconds, textChars);
	}

	private static StateData ReadState(JsonElement state, out List<Problem> problems)
	{
		problems = new List<Problem>();
		// An absent state is a new session: nothing spent and no earlier calls.
		if (JsonValues.IsAbsent(state)) return new StateData(null, new List<long>());

		if (!JsonValues.IsObject(state))
		{
			problems.Add(new Problem("", "the state must be a JSON object"));
			return null;
		}

		var found = problems;
		void Bad(string path, string message) => found.Add(new Problem(path, message));

		var stateView = new JsonObjectView(state);

		// Money this version cannot read is a reason, and any field the gate does not know is a reason too, so
		// 'spend' cannot slip past in place of 'spent'.
		Money spent = null;
		var spentValue = stateView.Get("spent");
		if (!JsonValues.IsAbsent(spentValue))
		{
			spent = Money.Parse(spentValue);
			if (spent == null) Bad("/spent", "\"spent\" must be a money string such as \"0.04 USD\"");
		}

		var callTimes = new List<long>();
		var timesValue = stateView.Get("callTimes");
		if (!JsonValues.IsAbsent(timesValue))
		{
			if (!JsonValues.IsArray(timesValue))
				Bad("/callTimes", "\"callTimes\" must be an array of RFC 3339 timestamps");
			else
			{
				var index = 0;
				foreach (var item in timesValue.EnumerateArray())
				{
					var parsed = Timestamp.Parse(item);
					if (parsed == null) Bad("/callTimes/" + index.ToString(CultureInfo.InvariantCulture), JsText.Quote(item) + " is not an RFC 3339 timestamp");
					else callTimes.Add(parsed.Value);
					index++;
				}
			}
		}

		// Unknown keys are checked after the known ones, so a misspelt 'spend' is refused even
		// when 'spent' is also present.
		foreach (var key in stateView.PresentKeys())
			if (!StateFields.Contains(key)) Bad(JsonValues.Pointer(key), "unknown state field " + JsText.Quote(key) + "; refused so that a misspelt field cannot reset the spend");

		// A state with any problem is dropped entirely rather than partly used, so a damaged spend
		// cannot lower what the session has already spent.
		if (problems.Count > 0) return null;

		return new StateData(spent, callTimes);
	}

	/// <summary>A grant or call that cannot be read blocks, naming the reason; the gate refuses what it cannot read.</summary>
	private static T NotParsed<T>(string message, out List<Problem> problems) where T : class
	{
		// A null result with one problem at the root path makes an unparseable input block
		// alongside every other reason found.
		problems = new List<Problem> { new Problem("", message) };
		return null;
	}

	/// <summary>The opinion shape the purpose judge returns; null when the value is not one.</summary>
	/// <remarks>
	/// 'decision' is one of the decisions and 'code' / 'message' are optional strings; a 'code' that is present must
	/// not be empty. Anything else is not an opinion.
	/// </remarks>
	private static Opinion ReadOpinion(JsonElement value)
	{
		if (!JsonValues.IsObject(value)) return null;

		var view = new JsonObjectView(value);
		if (!DecisionExtensions.TryParse(JsonValues.AsString(view.Get("decision")), out var decision)) return null;

		var codeValue = view.Get("code");
		// A code that is present but empty, or not a string, makes the whole value not an opinion.
		// An absent code later falls back to "purpose-doubt".
		if (!JsonValues.IsAbsent(codeValue) && string.IsNullOrEmpty(JsonValues.AsString(codeValue))) return null;

		var messageValue = view.Get("message");
		// A message that is present but not a string is rejected the same way. An absent message
		// later gets the default wording.
		if (!JsonValues.IsAbsent(messageValue) && JsonValues.AsString(messageValue) == null) return null;

		return new Opinion(decision, JsonValues.AsString(codeValue), JsonValues.AsString(messageValue));
	}

	// MARK: Results

	/// <summary>Most severe decision wins, and the order of reasons is the order they were found.</summary>
	private static CheckResult MakeResult(IEnumerable<Reason> reasons)
	{
		var collected = reasons.ToList();
		var decision = Decision.Allowed;
		foreach (var reason in collected)
			if ((int)reason.Decision > (int)decision) decision = reason.Decision;

		return new CheckResult(decision, collected);
	}

	private static CheckResult Escalate(CheckResult result, Reason reason)
		=> new((int)reason.Decision > (int)result.Decision ? reason.Decision : result.Decision, result.Reasons.Concat(new[] { reason }));

	private static CheckResult JudgeError(CheckResult result, string message)
		=> Escalate(result, new Reason("purpose-judge-error", Decision.Ask, message, null));
}
