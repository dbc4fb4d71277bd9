using System.Collections.Generic;
using System.Text.Json;

namespace TalneBex.Internal;

/// <summary>
/// A JSON object read as JSON.parse reads it: a repeated key keeps its first place and its last value. A view over
/// anything that is not an object has no keys, so views chain over absent values.
/// </summary>
internal sealed class JsonObjectView
{
    private readonly Dictionary<string, JsonElement> _values = new(System.StringComparer.Ordinal);
    private readonly List<string> _keys = new();

    public JsonObjectView(JsonElement value)
    {
        if (!JsonValues.IsObject(value)) return;
        foreach (var property in value.EnumerateObject())
        {
            var name = JsonValues.Name(property);
            if (!_values.ContainsKey(name)) _keys.Add(name);
            _values[name] = property.Value;
        }
    }

    /// <summary>The keys in the order they first appear.</summary>
    public IReadOnlyList<string> Keys => _keys;

    /// <summary>The keys that are present, for walking every field (unknown ones included).</summary>
    public IEnumerable<string> PresentKeys() => _keys;

    /// <summary>The value under a key, or an absent value when there is none.</summary>
    public JsonElement Get(string key) => key != null && _values.TryGetValue(key, out var value) ? value : default;

    /// <summary>The value under a key taken from <see cref="Keys"/>.</summary>
    public JsonElement Raw(string key) => _values[key];
}
