using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Tests.Selectors;

public class SelectorTests
{
    [Fact]
    public void Parser_reads_parts_and_window_anchor()
    {
        // A backslash-comma stays inside the value. Everything after "@window=" is the window
        // anchor, not another part.
        var result = new SelectorParser().Parse(@"uia:auto_id=btnSave,name=Save\, all,control_type=Button@window=Report - Editor");

        Assert.Equal(SelectorSourceKind.Uia, result.Definition.Source);
        Assert.Equal("Report - Editor", result.Definition.WindowTitle);
        // The "name" key is read back as "title".
        Assert.Equal(["auto_id", "title", "control_type"], result.Definition.Parts.Select(part => part.Key));
        Assert.Equal("Save, all", result.Definition.Parts[1].Value);
        Assert.Empty(result.Warnings);
        // A doubled backslash reads as one literal backslash.
        Assert.Equal(@"C:\Reports", new SelectorParser().Parse(@"uia:name=C:\\Reports").Definition.Parts[0].Value);
    }

    [Fact]
    public void Parser_warns_and_drops_unstable_anchor_of_taskbar_selector()
    {
        // A taskbar button class marks both the window anchor and the process id as unstable, so
        // both are dropped with a single warning.
        var result = new SelectorParser().Parse("uia:class_name=Taskbar.TaskListButton,process_id=42@window=Report - Editor");

        Assert.Single(result.Warnings);
        Assert.Equal(string.Empty, result.Definition.WindowTitle);
        Assert.DoesNotContain(result.Definition.Parts, part => part.Key == "process_id");
    }

    [Fact]
    public void Normalizer_trims_marks_whitespace_and_taskbar_suffixes()
    {
        // Marks such as U+200E are removed, runs of spaces collapse to one, the ends are trimmed
        // and case is folded.
        Assert.Equal("save as", SelectorNormalizer.NormalizeText("\u200E  Save   As "));
        Assert.Equal("docs", SelectorNormalizer.NormalizeTaskbarTitle("Docs - 3 Running Windows"));
        Assert.Equal("myapp", SelectorNormalizer.NormalizeAppId("My App"));
        Assert.True(SelectorNormalizer.WildcardMatch("Untitled - Notepad", "*notepad"));
        // Only "*" acts as a wildcard here; "?" must match itself.
        Assert.False(SelectorNormalizer.WildcardMatch("Notepad", "Note?ad"));
    }

    /// <summary>
    /// Only the name and left edge vary. Buttons are 20 wide, so lefts 0 and 40 never overlap.
    /// </summary>
    private static ElementSnapshot Button(string name, int left) =>
        new("save", "Button", "Btn", name, "Win32", "7", "", "Editor", 1, new ElementBounds(left, 0, left + 20, 20));

    [Fact]
    public void Chooser_accepts_one_match_and_reports_ambiguity()
    {
        var variants = new SelectorVariantBuilder().Build(new Dictionary<string, string> { ["auto_id"] = "save", ["control_type"] = "Button" }, SelectorPolicyMode.Balanced);

        var single = SelectorCandidateChooser.Choose([Button("Save", 0)], variants, "Editor", SelectorPolicyMode.Balanced);
        Assert.Equal(1, single.Count);
        Assert.NotNull(single.Element);
        Assert.True(single.Confidence!.MeetsPolicy);

        // Two matches are never settled by position: no element is returned and both are counted.
        var several = SelectorCandidateChooser.Choose([Button("Save", 0), Button("Save", 40)], variants, "Editor", SelectorPolicyMode.Balanced);
        Assert.Null(several.Element);
        Assert.Equal(2, several.Count);
        Assert.StartsWith("Ambiguous selector", several.Reason);
    }

    [Fact]
    public void Confidence_below_policy_is_not_tried()
    {
        var criteria = new Dictionary<string, string> { ["title"] = "Save" };
        // A title on its own scores 20, which Strict does not accept.
        var score = new SelectorConfidenceScorer().Score(criteria, "", SelectorPolicyMode.Strict);
        Assert.Equal(20, score.Score);
        Assert.False(score.MeetsPolicy);

        var choice = SelectorCandidateChooser.Choose([Button("Save", 0)], [new SelectorCandidateVariant(criteria, "title")], null, SelectorPolicyMode.Strict);
        Assert.Null(choice.Element);
        // A variant below policy is never searched, so nothing is counted.
        Assert.Equal(0, choice.Count);
    }
}
