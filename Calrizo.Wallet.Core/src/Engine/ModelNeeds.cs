using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Engine;

// What a model accepts on input and emits on output, as far as the manifest's `axes` says.
// Empty doesn't mean the model can act on anything; it means it didn't say.
public sealed record ModelNeeds(IReadOnlyList<string>? Input, IReadOnlyList<string>? Output)
{
	public static readonly ModelNeeds Empty = new(null, null);

	// A ceiling on how many values one axis may carry.
	public const int MaxValues = 8;

	public bool Any => Input is not null || Output is not null;

	// The source manifest's `axes`. An axis is either a plain array or an object whose `includes`
	// (or, failing that, `oneOf`) holds the array.
	//
	// Values are the bare terms, trimmed and lower-cased. Anything outside `Known` is dropped
	// rather than carried, since these end up in a query string.
	public static ModelNeeds? From(JsonNode? node)
	{
		if (node is not JsonObject obj) return null;

		// An `axes` object with no usable terms still yields a record equal to Empty, not null.
		return new ModelNeeds(
			Words(obj["input"], Calrizo.Wallet.Sources.Modalities.Known),
			Words(obj["output"], Calrizo.Wallet.Sources.Modalities.Known));
	}

	// a present-but-unusable value (every item dropped) reads like an omitted one, not like Empty:
	// nothing said is nothing said.
	static IReadOnlyList<string>? Words(JsonNode? node, IReadOnlySet<string> known)
	{
		// A non-array `includes` falls through to `oneOf`.
		var array = node as JsonArray ??
			(node as JsonObject)?["includes"] as JsonArray ??
			(node as JsonObject)?["oneOf"] as JsonArray;
		if (array is null) return null;

		var words = new List<string>();
		// Items that aren't JSON strings are skipped.
		foreach (var item in array)
			if (item is JsonValue value && value.TryGetValue<string>(out var raw))
			{
				var w = raw.Trim().ToLowerInvariant();

				if (w.Length is 0 or > 16) continue;

				if (!known.Contains(w)) continue;

				if (!words.Contains(w)) words.Add(w);
				// Duplicates are removed before counting, so the cap keeps the first eight
				// distinct known terms in manifest order.
				if (words.Count >= MaxValues) break;
			}

		return words.Count is 0 ? null : words;
	}

	// Written as `input=a+b;output=c;`, leaving out an axis that wasn't said.
	public string ToAsk()
	{
		// Input [text, image] with no Output gives "input=text+image;".
		var io = Input is null ? "" : "input=" + string.Join('+', Input) + ";";
		return io + (Output is null ? "" : "output=" + string.Join('+', Output) + ";");
	}
}
