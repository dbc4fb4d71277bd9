/*
 * Declares four decision levels and a judging delegate over manifest, grant and call.
 */
using System.Text.Json;

namespace TalneBex;

public enum Decision
{
    Allowed,
    Warn,
    Ask,
    Blocked
}

public delegate Opinion PurposeJudge(JsonElement manifest, JsonElement grant, JsonElement call);
