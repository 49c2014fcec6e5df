/*
 * Expands one criteria dictionary into labelled candidate variants, kept in the order they are
 * added with the full criteria first. Strict mode returns only that full copy. Other modes also
 * add copies without weak keys or without the title, and Resilient adds narrow auto_id and title
 * pairings. Anchor keys are then copied into every variant, and variants with identical criteria
 * collapse to the first one. ISelectorResolver declares the asynchronous contract that resolves a
 * definition under a policy mode.
 */
namespace EvdeTix.Desktop.Selectors;

public sealed class SelectorVariantBuilder
{
    public IReadOnlyList<SelectorCandidateVariant> Build(IReadOnlyDictionary<string, string> criteria, SelectorPolicyMode mode = SelectorPolicyMode.Resilient)
    {
        // Empty criteria always produce one "empty" variant, whatever the mode.
        if (criteria.Count == 0)
        {
            return [new SelectorCandidateVariant(new Dictionary<string, string>(), "empty")];
        }

        var variants = new List<SelectorCandidateVariant>
        {
            new(new Dictionary<string, string>(criteria), "strict")
        };

        if (mode == SelectorPolicyMode.Strict)
        {
            return variants;
        }

        var weakKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "class_name", "help_text", "framework_id", "process_id", "window_handle", "window_session"
        };

        // The drop_weak_keys variant is only added when at least one weak key is present.
        if (criteria.Keys.Any(weakKeys.Contains))
        {
            variants.Add(new SelectorCandidateVariant(
                criteria
                    .Where(pair => !weakKeys.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
                "drop_weak_keys"));
        }

        // The only mode check is against Strict, so Legacy gets the same variants here as
        // Balanced.
        if (criteria.ContainsKey("title") && criteria.ContainsKey("auto_id"))
        {
            variants.Add(new SelectorCandidateVariant(
                criteria
                    .Where(pair => !string.Equals(pair.Key, "title", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
                "drop_title"));
        }

        if (mode == SelectorPolicyMode.Resilient && criteria.TryGetValue("auto_id", out var autoId))
        {
            // The stricter pair comes before auto_id_only. Without control_type it would equal
            // auto_id_only, so only that one is added.
            if (criteria.TryGetValue("control_type", out var controlType))
            {
                variants.Add(new SelectorCandidateVariant(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["auto_id"] = autoId,
                    ["control_type"] = controlType
                }, "auto_id_plus_control_type"));
            }

            variants.Add(new SelectorCandidateVariant(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["auto_id"] = autoId
            }, "auto_id_only"));
        }

        // The title_plus_control_type pairing, like the auto_id variants, is added only in
        // Resilient mode.
        if (mode == SelectorPolicyMode.Resilient
            && criteria.TryGetValue("title", out var title)
            && criteria.TryGetValue("control_type", out var titleControlType))
        {
            variants.Add(new SelectorCandidateVariant(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["title"] = title,
                ["control_type"] = titleControlType
            }, "title_plus_control_type"));
        }

        // The pattern compares keys exactly, so "Process_Name" is not treated as an anchor.
        var anchors = criteria
            .Where(pair => pair.Key is "process_name" or "window_class" or "ancestor_name" or "ancestor_auto_id")
            .ToArray();
        // Example: {auto_id=ok, control_type=Button, process_name=app} in Resilient mode turns
        // auto_id_only into {auto_id=ok, process_name=app}, so no loosened variant loses its
        // anchors.
        variants = variants
            .Select(variant =>
            {
                var withAnchors = new Dictionary<string, string>(variant.Criteria, StringComparer.OrdinalIgnoreCase);
                foreach (var pair in anchors)
                {
                    withAnchors[pair.Key] = pair.Value;
                }

                // The with expression keeps each variant's label.
                return variant with { Criteria = withAnchors };
            })
            .ToList();

        // The grouping key is the criteria sorted by key and joined as "k=v|...". The first
        // variant in each group is kept, so the earlier, stricter label wins. Example:
        // {auto_id=ok, class_name=x} yields drop_weak_keys {auto_id=ok}, and the identical
        // auto_id_only is discarded.
        return variants
            .GroupBy(variant => string.Join("|", variant.Criteria.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}={pair.Value}")))
            .Select(group => group.First())
            .ToArray();
    }
}

public interface ISelectorResolver
{
    Task<SelectorResolutionResult> ResolveAsync(SelectorDefinition definition, SelectorPolicyMode policyMode, CancellationToken cancellationToken = default);
}
