using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalneBex.Internal;

namespace TalneBex;

/// <summary>One thing wrong with a manifest: a stable code, a message for people, and the JSON pointer to the value.</summary>
public sealed class ManifestError
{
    public ManifestError(string code, string message, string path)
    {
        Code = code;
        Message = message;
        Path = path;
    }

    public string Code { get; }
    public string Message { get; }
    public string Path { get; }
}

/// <summary>The manifest's errors, in the order found; a manifest with none is Ok.</summary>
public sealed class ManifestValidation
{
    public ManifestValidation(IEnumerable<ManifestError> errors) => Errors = errors.ToList().AsReadOnly();

    public bool Ok => Errors.Count == 0;
    public IReadOnlyList<ManifestError> Errors { get; }
}

/// <summary>
/// The site's side of the contract. The gate reads four things from it: the format version ("calrizo"), the declared
/// skills (an object keyed by skill id), the privacy setting ("any" or "local-only") and the limits under
/// "purpose.limits". Other fields are the site's own and left alone; a limit this version does not know is ignored.
/// </summary>
public static class Manifest
{
    /// <summary>The one format version this gate reads.</summary>
    internal const string Version = "1";

    /// <summary>Validate raw JSON; text that does not parse is a manifest that is not an object.</summary>
    public static ManifestValidation Validate(string manifest)
        => JsonInput.TryParse(manifest, out var element)
            ? Validate(element)
            : new ManifestValidation(new[] { new ManifestError("manifest-not-object", "the manifest is not valid JSON", "") });

    public static ManifestValidation Validate(JsonElement manifest)
    {
        var errors = new List<ManifestError>();
        void Bad(string code, string path, string message) => errors.Add(new ManifestError(code, message, path));

        if (!JsonValues.IsObject(manifest))
        {
            Bad("manifest-not-object", "", "the manifest must be a JSON object");
            return new ManifestValidation(errors);
        }

        var view = new JsonObjectView(manifest);
        if (VersionProblem(view.Get("calrizo")) is { } versionProblem) Bad("version-unsupported", "/calrizo", versionProblem);

        var skills = view.Get("skills");
        if (!JsonValues.IsObject(skills))
            Bad("skills-invalid", "/skills", "\"skills\" must be an object keyed by skill id, such as {\"audio.transcribe\": {}}");
        else
        {
            var skillsView = new JsonObjectView(skills);
            foreach (var key in skillsView.PresentKeys())
            {
                if (!JsonValues.IsSkillId(key)) Bad("skill-invalid", JsonValues.Pointer("skills", key), JsText.Quote(key) + " is not a skill id of the form domain.action");
                else if (!JsonValues.IsObject(skillsView.Get(key))) Bad("skill-invalid", JsonValues.Pointer("skills", key), "skill " + JsText.Quote(key) + " must be an object");
            }
        }

        // A privacy value the gate does not know is an error: read as "any", it would quietly drop a local-only wish.
        var privacy = view.Get("privacy");
        if (!JsonValues.IsAbsent(privacy) && !Rules.Has(Rules.PrivacyValues, JsonValues.AsString(privacy)))
            Bad("privacy-invalid", "/privacy", "\"privacy\" must be one of: " + string.Join(", ", Rules.PrivacyValues));

        var purpose = view.Get("purpose");
        if (!JsonValues.IsAbsent(purpose))
        {
            if (!JsonValues.IsObject(purpose)) Bad("purpose-invalid", "/purpose", "\"purpose\" must be an object");
            else
            {
                var limits = new JsonObjectView(purpose).Get("limits");
                if (!JsonValues.IsAbsent(limits) && !JsonValues.IsObject(limits))
                    Bad("limits-invalid", "/purpose/limits", "\"purpose.limits\" must be an object");
                else
                {
                    var limitsView = new JsonObjectView(limits);
                    foreach (var key in limitsView.PresentKeys())
                        if (LimitProblem(key, limitsView.Get(key)) is { } problem)
                            Bad("limit-invalid", JsonValues.Pointer("purpose", "limits", key), problem);
                }
            }
        }

        return new ManifestValidation(errors);
    }

    /// <summary>What is wrong with a format version ("calrizo" in a manifest or a grant); null when it is this gate's.</summary>
    internal static string VersionProblem(JsonElement value)
    {
        if (JsonValues.AsString(value) == Version) return null;
        return JsonValues.IsAbsent(value)
            ? "\"calrizo\" is required: the format version, \"" + Version + "\""
            : "\"calrizo\" is " + JsText.Quote(value) + "; this version reads only \"" + Version + "\"";
    }

    /// <summary>What is wrong with a known limit's value; null when it is fine or when the limit is not known.</summary>
    internal static string LimitProblem(string key, JsonElement value) => key switch
    {
        // A clip may be fractional seconds; text and calls are whole counts. Zero is a limit too: none at all.
        "maxClipSeconds" => JsonValues.IsNonNegative(value) ? null : "\"maxClipSeconds\" must be a number from 0 to 9007199254740991",
        "maxTextChars" or "maxCallsPerMinute" => JsonValues.IsCount(value) ? null : "\"" + key + "\" must be a whole number from 0 to 9007199254740991",
        _ => null,
    };
}
