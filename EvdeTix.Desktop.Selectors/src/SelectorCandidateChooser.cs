/*
 * Picks the one visible element a selector resolves to by trying the selector variants in the
 * given order and stopping at the first variant that matches anything. Elements that are disabled,
 * offscreen or lack non-empty bounds are dropped first. A variant is only tried if it has an
 * auto_id, title or name key and its confidence meets the policy. Two or more distinct matches
 * give an ambiguous result with no element, one match gives that element, and running out of
 * variants gives a zero-count result.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvdeTix.Desktop.Selectors;

public sealed record SelectorChoice(ElementSnapshot? Element, int Count, string Reason, SelectorConfidenceResult? Confidence = null);

public static class SelectorCandidateChooser
{
    public static SelectorChoice Choose(IEnumerable<ElementSnapshot> snapshots, IReadOnlyList<SelectorCandidateVariant> variants, string? windowTitle, SelectorPolicyMode mode)
    {
        var matcher = new SelectorMatcher();
        var scorer = new SelectorConfidenceScorer();
        var usable = snapshots
            .Where(snapshot => snapshot.IsEnabled && !snapshot.IsOffscreen && snapshot.Bounds is not null && !snapshot.Bounds.IsEmpty)
            .ToArray();
        foreach (var variant in variants)
        {
            // Variants keyed only on context such as process, window class or session are skipped,
            // so a choice always rests on an identifying label.
            if (!variant.Criteria.Keys.Any(key => key is "auto_id" or "title" or "name")) continue;
            var confidence = scorer.Score(variant.Criteria, windowTitle, mode);
            if (!confidence.MeetsPolicy) continue;
            var matches = usable
                .Where(candidate => matcher.Score(candidate, variant.Criteria) is not null)
                .DistinctBy(candidate => (candidate.ProcessId, candidate.Bounds, candidate.AutomationId, candidate.Name))
                .ToArray();
            // Ambiguity ends the search at once; later, looser variants are never tried.
            if (matches.Length > 1)
                return new SelectorChoice(null, matches.Length, $"Ambiguous selector: {matches.Length} visible matches for {variant.Reason}. Add an ancestor or more specific name; no input was sent.", confidence);
            if (matches.Length == 1)
                return new SelectorChoice(matches[0], 1, $"Resolved unique visible target using {variant.Reason}.", confidence);
        }
        // Confidence stays null here, and the resolver falls back to its whole-selector score.
        return new SelectorChoice(null, 0, "No unique visible target meets the selected policy. No input was sent.");
    }
}
