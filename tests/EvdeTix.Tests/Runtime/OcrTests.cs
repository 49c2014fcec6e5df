using EvdeTix.Desktop.Runtime;
using static EvdeTix.Tests.Runtime.RuntimeHarness;

namespace EvdeTix.Tests.Runtime;

public class OcrTests
{
    [Theory]
    [InlineData("click", "selectorEngine", "ocr")]
    [InlineData("read_text", "source", "ocr")]
    public async Task Ocr_workflow_is_refused_by_the_activation_check_before_any_activity_runs(string type, string key, string value)
    {
        // An add-on installed as Setup lays it out beside the application's folder, so only the
        // activation check stands in the way.
        var modules = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!, "ZenbeLiaModules", "ocr");
        // A version folder, an x64 library file and current.json pointing at that version make up
        // the layout. The library file is empty.
        Directory.CreateDirectory(Path.Combine(modules, "1.0.0", "x64"));
        File.WriteAllText(Path.Combine(modules, "1.0.0", "x64", "tesseract50.dll"), "");
        File.WriteAllText(Path.Combine(modules, "current.json"), "{\"version\":\"1.0.0\"}");
        var properties = new Dictionary<string, object> { [key] = value, ["x"] = 0, ["y"] = 0, ["width"] = 200, ["height"] = 50, ["ocrText"] = "Save" };
        var notifications = new List<RuntimeExecutionNotification>();
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(new
            {
                activities = new[] { Step("set_variable", new { variableName = "ran", value = "yes" }), Step(type, properties) },
            }, notifications));

            Assert.StartsWith("Offline OCR add-on is not installed or activated.", error.Message);
            // No notifications at all proves that even the preceding set_variable never started.
            // The refusal happens before the run.
            Assert.Empty(notifications);
        }
        finally { Directory.Delete(Path.GetDirectoryName(modules)!, true); }
    }
}
