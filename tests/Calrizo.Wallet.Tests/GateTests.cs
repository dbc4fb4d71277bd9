/*
 * Feeds Gate.CheckCall four JSON texts (manifest, grant, call and session state) that together
 * describe one allowed call. Each case changes a single value in one of them: Check parses the
 * chosen input, walks or creates objects along a dotted path, sets the new value and passes the
 * other texts unchanged, with an optional PurposeJudge. The tests check the decision and the
 * reason codes. Hard limits and malformed or unknown input block, visitor warnings warn, and a
 * judge's opinion can only push a decision towards Ask or Blocked.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TalneBex;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The TalneBex gate decides one call against the site's manifest, the visitor's grant and the session's state.
public class GateTests
{
    /// <summary>
    /// The manifest allows clips up to 60 seconds.
    /// </summary>
    private const string ManifestJson = """{"calrizo":"1","privacy":"any","purpose":{"summary":"notes","limits":{"maxClipSeconds":60}},"skills":{"audio.transcribe":{}}}""";
    /// <summary>
    /// The grant allows 0.20 USD per session, 4000 text characters and 2 calls a minute, and warns
    /// when text is sent or a call costs more than 0.05 USD.
    /// </summary>
    private const string GrantJson = """{"calrizo":"1","skills":["audio.transcribe"],"budget":{"perSession":"0.20 USD"},"expiresAt":"2026-10-10T13:00:00Z","limits":{"maxTextChars":4000,"maxCallsPerMinute":2},"warnIf":{"sendsText":true,"callCostAbove":"0.05 USD"}}""";
    /// <summary>
    /// The call falls an hour before the grant expires and sends a 30-second clip with no text for
    /// 0.01 USD, inside every limit.
    /// </summary>
    private const string CallJson = """{"skill":"audio.transcribe","at":"2026-10-10T12:00:00Z","provider":"api-key","estimatedCost":"0.01 USD","input":{"clipSeconds":30,"textChars":0}}""";
    /// <summary>
    /// One earlier call two minutes before this one, and 0.05 USD spent; with this call that makes
    /// 0.06 of 0.20.
    /// </summary>
    private const string StateJson = """{"spent":"0.05 USD","callTimes":["2026-10-10T11:58:00Z"]}""";

    // Changes one value of one input ("manifest", "grant", "call" or "state"), e.g. "input.clipSeconds" to 61, and checks.
    private static CheckResult Check(string input = null, string path = null, string json = null, PurposeJudge judge = null)
    {
        string Changed(string name, string text)
        {
            // Inputs other than the chosen one are passed on unchanged.
            if (name != input) return text;
            // Without a path, json replaces the whole input text, which is how an unparsable
            // manifest is fed in.
            if (path == null) return json;
            var node = JsonNode.Parse(text)!.AsObject();
            var keys = path.Split('.');
            // Missing parents are created on the way, e.g. "warnIf.spendAbove" adds spendAbove
            // under warnIf; a key containing "/" such as "scope/all" stays one name.
            foreach (var key in keys[..^1]) node = (JsonObject)(node[key] ??= new JsonObject());
            node[keys[^1]] = JsonNode.Parse(json);
            // The walk moved node down to the parent, so Root is used to write the whole document
            // back out.
            return node.Root.ToJsonString();
        }
        return Gate.CheckCall(Changed("manifest", ManifestJson), Changed("grant", GrantJson), Changed("call", CallJson), Changed("state", StateJson), judge);
    }

    /// <summary>
    /// Reason codes in the order the gate gave them.
    /// </summary>
    private static string[] Codes(CheckResult result) => result.Reasons.Select(r => r.Code).ToArray();

    [Fact]
    public void OneCallIsDecidedAndTheJudgeCanOnlyRaiseIt()
    {
        var allowed = Check();
        Assert.Equal(Decision.Allowed, allowed.Decision);
        Assert.Empty(allowed.Reasons);
        // A null state is a new session with nothing spent.
        Assert.Equal(Decision.Allowed, Gate.CheckCall(ManifestJson, GrantJson, CallJson, null).Decision);

        // A judge answering Ask turns an allowed call into Ask with the purpose-doubt reason.
        var doubted = Check(judge: (_, _, _) => new Opinion(Decision.Ask, null, null));
        Assert.Equal(Decision.Ask, doubted.Decision);
        Assert.Equal(["purpose-doubt"], Codes(doubted));

        // A Blocked opinion appends its own code after the earlier purpose-doubt.
        var blocked = Gate.ApplyOpinion(doubted, new Opinion(Decision.Blocked, "off-purpose", "not what the site said"));
        Assert.Equal(Decision.Blocked, blocked.Decision);
        Assert.Equal(["purpose-doubt", "off-purpose"], Codes(blocked));
        // A weaker opinion leaves the result as it was, the very same object.
        Assert.Same(blocked, Gate.ApplyOpinion(blocked, new Opinion(Decision.Allowed, null, null)));
    }

    /// <summary>
    /// Each row breaks one limit, e.g. 0.195 + 0.01 = 0.205 over the 0.20 budget, 60.5 over 60 clip
    /// seconds, and two earlier calls within the last minute plus this one making three where two
    /// are allowed.
    /// </summary>
    [Theory]
    [InlineData("call", "at", "\"2026-10-10T13:00:00Z\"", "grant-expired")]
    [InlineData("call", "skill", "\"text.generate\"", "skill-not-declared,skill-not-granted")]
    [InlineData("grant", "localOnly", "true", "not-local")]
    [InlineData("manifest", "privacy", "\"local-only\"", "not-local")]
    [InlineData("call", "input.clipSeconds", "60.5", "clip-too-long")]
    [InlineData("call", "input.textChars", "4001", "text-too-long")]
    [InlineData("call", "input", "{}", "call-invalid")]
    [InlineData("state", "callTimes", "[\"2026-10-10T11:59:00.001Z\",\"2026-10-10T12:00:00Z\"]", "rate-exceeded")]
    [InlineData("state", "spent", "\"0.195 USD\"", "budget-exceeded")]
    [InlineData("call", "estimatedCost", "\"0.01 EUR\"", "currency-mismatch")]
    public void HardLimitsBlock(string input, string path, string json, string codes)
    {
        var result = Check(input, path, json);
        Assert.Equal(Decision.Blocked, result.Decision);
        // text-sent is dropped because a row such as textChars 4001 also sends text, and Distinct
        // folds repeated codes, so only the blocking codes are compared.
        Assert.Equal(codes.Split(','), Codes(result).Where(c => c != "text-sent").Distinct());
        // The judge is not asked about a blocked call.
        Assert.Equal(Decision.Blocked, Check(input, path, json, (_, _, _) => throw new InvalidOperationException()).Decision);
    }

    [Theory]
    [InlineData("call", "input.textChars", "12", "text-sent")]
    [InlineData("call", "estimatedCost", "\"0.06 USD\"", "call-cost-high")]
    [InlineData("grant", "warnIf.spendAbove", "\"0.055 USD\"", "spend-high")]
    public void VisitorWarningsWarn(string input, string path, string json, string code)
    {
        // Each row crosses one visitor warning: 12 characters of text sent, a 0.06 call over 0.05,
        // and 0.05 spent plus 0.01 making 0.06 over 0.055.
        var result = Check(input, path, json);
        Assert.Equal(Decision.Warn, result.Decision);
        Assert.Equal([code], Codes(result));
    }

    [Theory]
    [InlineData("""{"decision":"maybe"}""", Decision.Ask, "purpose-judge-error")]
    [InlineData("""{"decision":"warn","code":""}""", Decision.Ask, "purpose-judge-error")]
    [InlineData("""{"decision":"Blocked"}""", Decision.Ask, "purpose-judge-error")]
    [InlineData("""{"decision":"blocked","code":"off-purpose"}""", Decision.Blocked, "off-purpose")]
    public void AnOpinionThatIsNotOneAsks(string opinion, Decision decision, string code)
    {
        // The opinion needs a known lower-case decision and, where given, a non-empty code;
        // anything else gives Ask with purpose-judge-error in place of its own reason.
        var result = Gate.ApplyOpinion(Check(), JsonDocument.Parse(opinion).RootElement);
        Assert.Equal(decision, result.Decision);
        Assert.Equal([code], Codes(result));
    }

    [Fact]
    public void AFailingJudgeAsks()
    {
        // A judge that throws does not fail the check; the call is held at Ask.
        var result = Check(judge: (_, _, _) => throw new InvalidOperationException("down"));
        Assert.Equal(Decision.Ask, result.Decision);
        Assert.Equal(["purpose-judge-error"], Codes(result));
    }

    [Theory]
    [InlineData("grant", "limits.maxTokens", "5", "grant-invalid", "/limits/maxTokens")]
    [InlineData("grant", "warnIf.sendsImages", "true", "grant-invalid", "/warnIf/sendsImages")]
    [InlineData("grant", "budget.perDay", "\"1 USD\"", "grant-invalid", "/budget/perDay")]
    [InlineData("grant", "scope/all", "1", "grant-invalid", "/scope~1all")]
    [InlineData("call", "provider", "\"cloud\"", "call-invalid", "/provider")]
    [InlineData("state", "spend", "\"0 USD\"", "state-invalid", "/spend")]
    public void UnknownNamesAreRefused(string input, string path, string json, string code, string pointer)
    {
        // An unknown name gives one blocking reason whose Path is a JSON Pointer, so the "/" in
        // "scope/all" appears escaped as "~1".
        var result = Check(input, path, json);
        Assert.Equal(Decision.Blocked, result.Decision);
        var reason = Assert.Single(result.Reasons);
        Assert.Equal((code, pointer), (reason.Code, reason.Path));
    }

    [Theory]
    [InlineData(null, "{", "manifest-not-object")]
    [InlineData("calrizo", "\"2\"", "version-unsupported")]
    [InlineData("skills", "[\"audio.transcribe\"]", "skills-invalid")]
    [InlineData("skills.Audio", "{}", "skill-invalid")]
    [InlineData("privacy", "\"local\"", "privacy-invalid")]
    [InlineData("purpose.limits.maxClipSeconds", "-1", "limit-invalid")]
    public void AMalformedManifestBlocks(string path, string json, string code)
    {
        // Every manifest fault is reported as manifest-invalid, with the specific code at the
        // start of the first reason's message.
        var result = Check("manifest", path, json);
        Assert.Equal(Decision.Blocked, result.Decision);
        Assert.All(result.Reasons, r => Assert.Equal("manifest-invalid", r.Code));
        Assert.StartsWith(code + ": ", result.Reasons[0].Message);
    }
}
