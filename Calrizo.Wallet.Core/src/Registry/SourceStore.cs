/*
 * Defines input records for registry sources: SourceDraft requires Kind and may carry Service,
 * while every SourceUpdate field is optional and it has no Service.
 */
using System.Text.Json;

namespace Calrizo.Wallet.Registry;

public sealed record SourceDraft(string Kind, string? Model = null, string? Endpoint = null, IReadOnlyList<string>? Skills = null, IReadOnlyList<string>? Languages = null, string? Label = null, string? Service = null);
public sealed record SourceUpdate(string? Kind = null, string? Model = null, string? Endpoint = null, IReadOnlyList<string>? Skills = null, IReadOnlyList<string>? Languages = null, string? Label = null);
