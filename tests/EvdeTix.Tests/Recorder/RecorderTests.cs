using System.Drawing;
using EvdeTix.Desktop.Recorder;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Tests.Recorder;

public class RecorderTests
{
    /// <summary>
    /// This is a strong UIA target clicked at 100,100. Only the control type and bounds vary
    /// between tests.
    /// </summary>
    private static ElementInspectionResult Target(string controlType, ElementBounds? bounds) =>
        new(100, 100, bounds, new Dictionary<string, object?> { ["control_type"] = controlType }, "uia:auto_id=a", "uia", "Editor",
            [new SelectorPart("auto_id", "a")], 80, "strong");

    /// <summary>
    /// Only some modifiers still let a key count as typed text. The others turn it into a shortcut.
    /// Control characters and empty text are never text.
    /// </summary>
    [Theory]
    [InlineData("a", new uint[0], true)]
    [InlineData("A", new uint[] { 0xA0 }, true)]
    [InlineData("c", new uint[] { 0xA2 }, false)]
    [InlineData("q", new uint[] { 0x12 }, false)]
    [InlineData("r", new uint[] { 0x5B }, false)]
    [InlineData("\r", new uint[0], false)]
    [InlineData("", new uint[0], false)]
    public void Keyboard_text_excludes_shortcuts_and_control_characters(string text, uint[] modifiers, bool expected) =>
        Assert.Equal(expected, KeyboardTextTranslator.IsTextInput(text, modifiers));

    /// <summary>
    /// The target was stored at time 1000, clicked at 100,100, with bounds 90..200. Within a few
    /// pixels of that click a hit lasts up to 750 ms (1750 hits, 1751 misses). Elsewhere inside the
    /// bounds it lasts only 250 ms (1250 hits, 1251 misses). Reads before the store, or outside the
    /// bounds, always miss.
    /// </summary>
    [Theory]
    [InlineData(102, 103, 1500, true)]
    [InlineData(103, 97, 1750, true)]
    [InlineData(104, 100, 1100, true)]
    [InlineData(150, 150, 1250, true)]
    [InlineData(150, 150, 1251, false)]
    [InlineData(100, 100, 1751, false)]
    [InlineData(100, 100, 999, false)]
    [InlineData(300, 300, 1100, false)]
    public void Pointer_cache_hits_near_and_fresh_targets_only(int x, int y, long now, bool hit)
    {
        var cache = new PointerTargetCache();
        var target = Target("Button", new ElementBounds(90, 90, 200, 200));
        cache.Store(target, 1000);

        Assert.Equal(hit ? target : null, cache.Get(x, y, now));
    }

    /// <summary>
    /// With a target, the crop is the target grown by 144 wide and 112 tall: 40x20 gives 184x132,
    /// and 20x20 gives 164x132. Without one, it is a fixed 520x300 around the cursor. At an edge
    /// the crop is moved back inside the monitor, never cut smaller. For example, 1920-164 gives x
    /// 1756, and 1080-300 gives y 780. The last row checks a monitor at negative coordinates.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1920, 1080, 0, 0, 40, 20, 5, 5, 0, 0, 184, 132)]
    [InlineData(0, 0, 1920, 1080, 1900, 1060, 1920, 1080, 1910, 1070, 1756, 948, 164, 132)]
    [InlineData(0, 0, 1920, 1080, null, null, null, null, 10, 1075, 0, 780, 520, 300)]
    [InlineData(-1280, 0, 1280, 1024, null, null, null, null, -1275, 5, -1280, 0, 520, 300)]
    public void Preview_crop_stays_on_the_monitor_at_its_edges(int screenX, int screenY, int screenWidth, int screenHeight,
        int? left, int? top, int? right, int? bottom, int cursorX, int cursorY, int x, int y, int width, int height)
    {
        var target = left is null ? null : new ElementBounds(left.Value, top!.Value, right!.Value, bottom!.Value);

        var crop = PreviewCropGeometry.Compute(new Rectangle(screenX, screenY, screenWidth, screenHeight), target, new Point(cursorX, cursorY));

        Assert.Equal(new Rectangle(x, y, width, height), crop);
    }

    /// <summary>
    /// Only large Pane or Window targets are swapped. A small pane, or a large control of another
    /// type, is kept as it is.
    /// </summary>
    [Theory]
    [InlineData("Pane", 800, 600, true)]
    [InlineData("Window", 1000, 320, true)]
    [InlineData("Pane", 100, 100, false)]
    [InlineData("Button", 800, 600, false)]
    public void Late_large_container_becomes_the_click_point(string controlType, int width, int height, bool replaced)
    {
        var target = Target(controlType, new ElementBounds(0, 0, width, height));

        var result = RecordedClickCapture.RejectLateContainer(target, 40, 50, prefetched: false);

        if (!replaced)
        {
            Assert.Same(target, result);
            return;
        }
        // The replacement is a bare coordinates selector at the click point, with confidence 0 and
        // no parts. The metadata selector is rewritten to match.
        Assert.Equal(("coordinates:40,50", "coordinates", 40, 50, 0), (result.Selector, result.SelectorEngine, result.X, result.Y, result.SelectorConfidence));
        Assert.Empty(result.SelectorParts);
        Assert.Equal("coordinates:40,50", result.Metadata["selector"]);
        Assert.StartsWith("The transient control disappeared", (string)result.Metadata["capture_warning"]!);
    }

    /// <summary>
    /// The low word is ignored, and the high word is read as signed. 0x0078 is 120, 0xFF88 is -120,
    /// and 0x00F0 is 240 even with a full low word.
    /// </summary>
    [Theory]
    [InlineData(0x00780000u, 120)]
    [InlineData(0xFF880000u, -120)]
    [InlineData(0x00F0FFFFu, 240)]
    public void Wheel_delta_is_the_signed_high_word(uint mouseData, int delta) =>
        Assert.Equal(delta, MouseWheelCapture.DecodeDelta(mouseData));

    [Fact]
    public void Preview_cache_reads_back_its_own_session_files_only()
    {
        var root = Path.Combine(Path.GetTempPath(), "evdetix-preview-" + Guid.NewGuid().ToString("N"));
        using var cache = new PreviewCaptureCache(root);
        var stored = Path.Combine(cache.SessionDirectory, "step.png");
        File.WriteAllBytes(stored, [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(root, "outside.png"), [4]);

        Assert.True(cache.TryReadDataUrl(stored, out var dataUrl));
        // "AQID" is the base64 of the bytes 1, 2, 3.
        Assert.Equal("data:image/png;base64,AQID", dataUrl);
        Assert.False(cache.TryReadDataUrl(Path.Combine(cache.SessionDirectory, "missing.png"), out var missing));
        Assert.Null(missing);
        // The file exists but lies outside the session directory, so it is refused.
        Assert.False(cache.TryReadDataUrl(Path.Combine(root, "outside.png"), out _));

        // A new session makes files from the previous one unreadable, even though they remain on
        // disk.
        cache.BeginSession();
        Assert.False(cache.TryReadDataUrl(stored, out _));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Inspected_element_selector_parses_back_to_its_parts_and_window()
    {
        // The value holds a backslash, a comma, "=" and "@window=". The window title holds a
        // backslash and a dash. All of these must survive being written into the selector and
        // parsed back.
        var element = new ElementSnapshot("txtPath", "Edit", "Edit", @"C:\Temp, a=b@window=x", "Win32", "42", "", @"Save As - C:\Users", 0,
            new ElementBounds(10, 20, 110, 40), ProcessName: "notepad", WindowClass: "#32770");

        var result = new DesktopElementInspector().Describe(element, 30, 25);
        var parsed = new SelectorParser().Parse(result.Selector).Definition;

        Assert.Equal(result.SelectorParts, parsed.Parts);
        Assert.Equal(@"Save As - C:\Users", parsed.WindowTitle);
        Assert.Equal(@"Save As - C:\Users", result.WindowTitle);
        Assert.Equal(("uia", 100, "strong"), (result.SelectorEngine, result.SelectorConfidence, result.SelectorQuality));
        // Metadata keeps a real boolean here, not its string form.
        Assert.Equal(false, result.Metadata["is_password"]);
    }

    /// <summary>
    /// Candidate count and element are the only inputs that vary. The resolution path follows
    /// whether an element was found.
    /// </summary>
    private static SelectorResolutionResult Resolution(ElementSnapshot? element, int candidates) =>
        new(element is not null, null, element is null ? SelectorResolutionPath.None : SelectorResolutionPath.Uia, element,
            new SelectorConfidenceResult(60, SelectorPolicyMode.Balanced, 55, true), [], new SelectorDiagnostics(), false, candidates);

    [Fact]
    public async Task Highlight_resolves_parts_in_the_request_window_and_outlines_the_element()
    {
        var save = new ElementSnapshot("save", "Button", "Btn", "Save", "Win32", "7", "", "Editor", 1, new ElementBounds(10, 10, 50, 30));
        var resolver = new Resolver(Resolution(save, 1));
        var highlights = new Highlights();

        var outcome = await new SelectorHighlightCoordinator(resolver, highlights).HighlightAsync(
            new HighlightRequest("", [new SelectorPart("auto_id", "save")], "Editor", 5, 5, SelectorHealing: false, Policy: SelectorPolicyMode.Balanced));

        Assert.Equal(new HighlightOutcome(1, "Save", "good", 60), outcome);
        // The request window title is copied into the definition, and Strict is used although the
        // request asked for Balanced.
        Assert.Equal("Editor", resolver.Definition!.WindowTitle);
        Assert.Equal(SelectorPolicyMode.Strict, resolver.Mode);
        Assert.Equal(save.Bounds, Assert.Single(highlights.Shown).Bounds);
    }

    /// <summary>
    /// No candidates falls back to highlighting the click point. Two candidates means an ambiguous
    /// selector, so nothing is shown and the count is 0.
    /// </summary>
    [Theory]
    [InlineData(0, 1, true)]
    [InlineData(2, 0, false)]
    public async Task Highlight_falls_back_to_the_point_unless_the_selector_is_ambiguous(int candidates, int count, bool fallback)
    {
        var highlights = new Highlights();

        var outcome = await new SelectorHighlightCoordinator(new Resolver(Resolution(null, candidates)), highlights).HighlightAsync(
            new HighlightRequest("uia:auto_id=save", null, "", 5, 6));

        Assert.Equal((count, fallback), (outcome.Count, outcome.UsedCoordinatesFallback));
        Assert.Equal(fallback ? [(5, 6)] : Array.Empty<(int?, int?)>(), highlights.Shown.Select(shown => (shown.X, shown.Y)));
    }

    private sealed class Resolver(SelectorResolutionResult result) : ISelectorResolver
    {
        public SelectorDefinition? Definition { get; private set; }
        public SelectorPolicyMode Mode { get; private set; }

        public Task<SelectorResolutionResult> ResolveAsync(SelectorDefinition definition, SelectorPolicyMode policyMode, CancellationToken cancellationToken = default)
        {
            (Definition, Mode) = (definition, policyMode);
            return Task.FromResult(result);
        }
    }

    private sealed class Highlights : IHighlightService
    {
        public List<HighlightPresentation> Shown { get; } = [];

        public Task ShowAsync(HighlightPresentation presentation, CancellationToken cancellationToken = default)
        {
            Shown.Add(presentation);
            return Task.CompletedTask;
        }
    }
}
