/*
 * Records describe a named state probe, its conditions, requests to probe or wait for a state, and
 * a result carrying per-condition evidence. StateProbeCatalog stores definitions keyed by name
 * without regard to case, so TryGet finds a state however its name is capitalised.
 */
using System.Collections.ObjectModel;

namespace EvdeTix.Desktop.Automation;

public sealed record StateProbeResult(
    string Status,
    string State,
    string Source,
    DateTimeOffset Timestamp,
    long? ElapsedMs,
    string Summary,
    IReadOnlyList<StateEvidence> Evidence,
    string? SanitizedTechnicalDetail = null)
{
    /// <summary>
    /// Both factories stamp the current UTC time and attach no evidence; only Error carries a
    /// technical detail.
    /// </summary>
    public static StateProbeResult Unavailable(string state, string source, string summary, long? elapsedMs = null) =>
        new("unavailable", state, source, DateTimeOffset.UtcNow, elapsedMs, summary, []);

    public static StateProbeResult Error(string state, string source, string summary, string? detail = null, long? elapsedMs = null) =>
        new("error", state, source, DateTimeOffset.UtcNow, elapsedMs, summary, [], detail);
}

public sealed record StateEvidence(
    string Kind,
    bool Matched,
    string? Name = null,
    string? Observed = null,
    string? Expected = null);

public sealed record StateCondition(
    string Kind,
    string Name,
    DomLocator? Locator = null,
    string? Expected = null);

public sealed record StateProbeDefinition(
    string Name,
    string Channel,
    string? SessionId,
    IReadOnlyList<StateCondition> Conditions,
    string MatchedSummary,
    string NotMatchedSummary);

public sealed record StateProbeRequest(string State);

public sealed record StateWaitRequest(string State, int TimeoutMs = 30_000, int PollIntervalMs = 200);

/// <summary>Declares named domain states and their semantic DOM conditions.</summary>
public sealed class StateProbeCatalog
{
    private readonly Dictionary<string, StateProbeDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    public void Register(StateProbeDefinition definition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Name);
        // Empty condition lists are rejected so every registered probe has something to evaluate.
        if (definition.Conditions.Count == 0)
        {
            throw new ArgumentException("A state probe requires at least one explicit condition.", nameof(definition));
        }

        // Because this is an indexer assignment, registering a name again, in any case, replaces
        // the earlier definition instead of throwing.
        _definitions[definition.Name] = definition;
    }

    /// <summary>
    /// When the state is unknown this returns false and definition is null despite the non-nullable
    /// signature.
    /// </summary>
    public bool TryGet(string state, out StateProbeDefinition definition) => _definitions.TryGetValue(state, out definition!);

    /// <summary>
    /// Each read builds a new sorted array, so callers get a snapshot that later registrations do
    /// not change.
    /// </summary>
    public IReadOnlyList<string> Names =>
        new ReadOnlyCollection<string>(_definitions.Keys.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToArray());
}
