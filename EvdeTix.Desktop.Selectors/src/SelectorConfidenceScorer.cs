/*
 * Scores a selector by adding a fixed weight for each identifying criterion it holds, and compares
 * the total with a threshold chosen by policy mode. Taskbar-like selectors are capped before the
 * comparison.
 */
using System;
using System.Collections.Generic;

namespace EvdeTix.Desktop.Selectors;

public sealed class SelectorConfidenceScorer
{
    public SelectorConfidenceResult Score(
        IReadOnlyDictionary<string, string> criteria,
        string windowTitle,
        SelectorPolicyMode mode)
    {
        // The weights add up to 125, so the returned score is clamped to 100, but the pass check
        // uses the unclamped sum.
        var confidence = 0;

        // Positive signals
        if (criteria.TryGetValue("auto_id", out var autoId) && !string.IsNullOrWhiteSpace(autoId))
            confidence += 45;
        if (criteria.TryGetValue("control_type", out var controlType) && !string.IsNullOrWhiteSpace(controlType))
            confidence += 15;
        if (criteria.TryGetValue("title", out var title) && !string.IsNullOrWhiteSpace(title))
            confidence += 20;
        if (criteria.TryGetValue("class_name", out var className) && !string.IsNullOrWhiteSpace(className))
            confidence += 10;
        if (!string.IsNullOrWhiteSpace(windowTitle))
            confidence += 10;
        // These three checks count a key even when its value is empty.
        if (criteria.ContainsKey("process_name"))
            confidence += 10;
        if (criteria.ContainsKey("window_class"))
            confidence += 5;
        if (criteria.ContainsKey("ancestor_name") || criteria.ContainsKey("ancestor_auto_id"))
            confidence += 10;

        // Negative: Taskbar/Shell index-only selectors are inherently fragile
        if (SelectorNormalizer.IsTaskbarLike(criteria))
            confidence = Math.Min(confidence, 65);

        // With the cap at 65, taskbar-like selectors never reach the Strict threshold of 75.
        var threshold = GetThreshold(mode);
        var meets = confidence >= threshold;

        return new SelectorConfidenceResult(
            Math.Clamp(confidence, 0, 100),
            mode, threshold, meets);
    }

    /// <summary>
    /// Unknown modes use the Balanced threshold. For example, auto_id plus control_type scores 60,
    /// which passes Balanced but not Strict.
    /// </summary>
    public static int GetThreshold(SelectorPolicyMode mode) => mode switch
    {
        SelectorPolicyMode.Strict => 75,
        SelectorPolicyMode.Balanced => 55,
        SelectorPolicyMode.Resilient => 35,
        _ => 55,
    };
}
