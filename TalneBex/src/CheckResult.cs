using System.Collections.Generic;
using System.Linq;

namespace TalneBex;

/// <summary>
/// What the gate said about one call: the most severe decision and every reason found, in the order found.
/// </summary>
public sealed class CheckResult
{
    public CheckResult(Decision decision, IEnumerable<Reason> reasons)
    {
        Decision = decision;
        Reasons = (reasons ?? Enumerable.Empty<Reason>()).ToList().AsReadOnly();
    }

    public Decision Decision { get; }
    public IReadOnlyList<Reason> Reasons { get; }
}

/// <summary>
/// One reason behind a decision: a stable code, the decision it calls for, a message for people and, where the
/// reason is about one value of the input, the JSON pointer to it (null otherwise).
/// </summary>
public sealed class Reason
{
    public Reason(string code, Decision decision, string message, string path)
    {
        Code = code;
        Decision = decision;
        Message = message;
        Path = path;
    }

    public string Code { get; }
    public Decision Decision { get; }
    public string Message { get; }
    public string Path { get; }
}
