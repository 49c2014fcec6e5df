using System.Text.Json;
using System.Text.Json.Nodes;
using EvdeTix.Desktop.Runtime;
using static EvdeTix.Tests.Runtime.RuntimeHarness;

namespace EvdeTix.Tests.Runtime;

public class RuntimeTests
{
    [Fact]
    public async Task Variables_math_strings_regex_lists_and_dictionaries_run_in_order()
    {
        var notifications = new List<RuntimeExecutionNotification>();
        var result = await RunAsync(new
        {
            variables = new[] { new { name = "price", value = "12.5" }, new { name = "items", value = "" } },
            activities = new[]
            {
                Step("set_variable", new { variableName = "name", value = "  Ada Lovelace " }),
                Step("math_operation", new { operation = "multiply", operand1 = "price", operand2 = "4", saveToVariable = "total" }),
                Step("string_operation", new { input = "{{name}}", operation = "trim", saveToVariable = "trimmed" }),
                Step("regex", new { pattern = "\\w+$", input = "{{trimmed}}", operation = "match", saveToVariable = "last" }),
                Step("list_add_item", new { listVariable = "items", item = "{{total}}" }),
                Step("list_add_item", new { listVariable = "items", item = "first", position = "start" }),
                Step("list_get_item", new { listVariable = "items", index = "1", saveToVariable = "second" }),
                Step("dict_set_key", new { dictVariable = "person", key = "name", value = "{{last}}" }),
                Step("dict_get_key", new { dictVariable = "person", key = "name", saveToVariable = "who" }),
            },
        }, notifications);

        Assert.Equal("50", result["total"]);
        Assert.Equal("Ada Lovelace", result["trimmed"]);
        Assert.Equal("[\"first\",\"50\"]", result["items"]);
        Assert.Equal("50", result["second"]);
        Assert.Equal("Lovelace", result["who"]);
        // Each of the 9 steps reports running and then completed, giving 18 notifications in
        // order.
        Assert.Equal(Enumerable.Range(0, 9).SelectMany(_ => new[] { "running", "completed" }), notifications.Select(n => n.Status));
        // Index 3 is the completed notification of the second step, and it carries the variable
        // that step wrote.
        Assert.Equal(new RuntimeVariableWrite("total", "50"), notifications[3].VariableWrite);
    }

    [Fact]
    public async Task Dates_and_a_datatable_are_computed()
    {
        var result = await RunAsync(new
        {
            variables = new[] { new { name = "start", value = "2024-01-31" } },
            activities = new[]
            {
                Step("datetime_add", new { datetimeVariable = "start", amount = "1", unit = "months", saveToVariable = "next" }),
                Step("datetime_format", new { datetimeVariable = "next", format = "YYYY/MM/DD", saveToVariable = "shown" }),
                Step("datetime_diff", new { datetime1 = "start", datetime2 = "next", unit = "days", saveToVariable = "days" }),
                Step("datatable_create", new { tableVariable = "people", columns = "name, age" }),
                Step("datatable_add_row", new { tableVariable = "people", rowData = "{\"name\":\"Ada\",\"age\":\"36\"}" }),
                Step("datatable_add_row", new { tableVariable = "people", rowData = "{\"name\":\"Alan\",\"age\":\"41\"}" }),
                Step("datatable_add_row", new { tableVariable = "people", rowData = "{\"name\":\"Grace\",\"age\":\"9\"}" }),
                Step("datatable_set_cell", new { tableVariable = "people", rowIndex = "1", columnName = "age", value = "100" }),
                Step("datatable_sort", new { tableVariable = "people", columnName = "age", order = "descending", outputVariable = "sorted" }),
                Step("datatable_get_cell", new { tableVariable = "sorted", rowIndex = "0", columnName = "name", saveToVariable = "oldest" }),
                Step("datatable_filter", new { tableVariable = "people", columnName = "age", @operator = ">", value = "20", outputVariable = "adults" }),
                Step("datatable_get_row", new { tableVariable = "adults", rowIndex = "1", saveToVariable = "row" }),
            },
        });

        Assert.Equal("2024/02/29", result["shown"]);
        Assert.Equal("29", result["days"]);
        Assert.Equal("Alan", result["oldest"]);
        Assert.Equal(2, JsonNode.Parse(result["adults"])!["rows"]!.AsArray().Count);
        Assert.Equal("{\"name\":\"Alan\",\"age\":\"100\"}", result["row"]);
    }

    [Fact]
    public async Task If_loop_for_each_row_and_try_catch_steer_the_run()
    {
        var result = await RunAsync(new
        {
            variables = new object[]
            {
                new { name = "counter", value = "0" }, new { name = "sum", value = "0" },
                new { name = "people", type = "datatable", value = "[{\"name\":\"a\",\"age\":\"2\"},{\"name\":\"b\",\"age\":\"5\"}]" },
            },
            activities = new[]
            {
                Step("loop", new { loopType = "count", count = "10" },
                [
                    Step("math_operation", new { operation = "add", operand1 = "counter", operand2 = "1", saveToVariable = "counter" }),
                    // A break inside a try block leaves the loop, not the try.
                    new { type = "try_catch", properties = new { catchAction = "continue" }, tryBlock = new[]
                    {
                        new { type = "if", properties = new { variable = "counter", @operator = ">=", value = "3" }, thenBranch = new[] { Step("break", new { }) } },
                    } },
                ]),
                Step("for_each_row", new { tableVariable = "people" },
                [
                    Step("dict_get_key", new { dictVariable = "row", key = "age", saveToVariable = "age" }),
                    Step("math_operation", new { operation = "add", operand1 = "sum", operand2 = "age", saveToVariable = "sum" }),
                ]),
                new
                {
                    type = "try_catch", properties = new { errorVariable = "error" },
                    tryBlock = new[] { Step("math_operation", new { operation = "divide", operand1 = "1", operand2 = "0" }) },
                    catchBlock = new[] { Step("set_variable", new { variableName = "recovered", value = "yes" }) },
                },
            },
        });

        Assert.Equal("3", result["counter"]);
        Assert.Equal("7", result["sum"]);
        Assert.Equal(new DivideByZeroException().Message, result["error"]);
        Assert.Equal("yes", result["recovered"]);
    }

    [Fact]
    public async Task Files_csv_excel_json_and_xml_round_trip()
    {
        var folder = TempDirectory();
        var result = await RunAsync(new
        {
            variables = new[] { new { name = "xml", value = "<r><i>1</i><i>2</i></r>" } },
            activities = new[]
            {
                Step("write_file", new { filePath = Path.Combine(folder, "order.json"), content = "{\"order\":{\"items\":[{\"sku\":\"A1\",\"qty\":2}]}}" }),
                Step("read_file", new { filePath = Path.Combine(folder, "order.json"), saveToVariable = "raw" }),
                Step("parse_data", new { sourceVariable = "raw", format = "json", query = "$.order.items[0].sku", saveToVariable = "sku" }),
                Step("parse_data", new { sourceVariable = "xml", format = "xml", query = "count(//i)", saveToVariable = "count" }),
                Step("write_file", new { filePath = Path.Combine(folder, "in.csv"), content = "name,qty\r\nA1,2\r\n\"B, 2\",5\r\n" }),
                Step("csv_operation", new { operation = "read", filePath = Path.Combine(folder, "in.csv"), variable = "rows" }),
                Step("datatable_add_row", new { tableVariable = "rows", rowData = "{\"name\":\"C\",\"qty\":null}" }),
                Step("excel_write", new { filePath = Path.Combine(folder, "out.xlsx"), sheetName = "Data", dataVariable = "rows" }),
                Step("excel_read", new { filePath = Path.Combine(folder, "out.xlsx"), sheetName = "Data", saveToVariable = "sheet" }),
                Step("csv_operation", new { operation = "write", filePath = Path.Combine(folder, "out.csv"), variable = "sheet" }),
                Step("file_operation", new { operation = "copy", sourcePath = Path.Combine(folder, "out.csv"), destPath = Path.Combine(folder, "copy.csv") }),
                Step("list_files", new { folderPath = folder, filter = "*.csv", saveToVariable = "csvFiles" }),
            },
        });

        Assert.Equal("A1", result["sku"]);
        Assert.Equal("2", result["count"]);
        // Every field is written quoted, and every line ends with CRLF.
        Assert.Equal("\"name\",\"qty\"\r\n\"A1\",\"2\"\r\n\"B, 2\",\"5\"\r\n\"C\",\"\"\r\n", File.ReadAllText(Path.Combine(folder, "copy.csv")));
        // in.csv, out.csv and copy.csv match the filter. The json and xlsx files do not.
        Assert.Equal(3, JsonSerializer.Deserialize<string[]>(result["csvFiles"])!.Length);
        // A blank header cell (column C) is refused rather than read as a column.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(new { activities = new[] { Step("excel_read", new { filePath = Path.Combine(folder, "out.xlsx"), sheetName = "Data", range = "A1:C3", saveToVariable = "sheet" }) } }));
        Assert.Contains("Header cells must be nonempty", error.Message);
    }

    [Fact]
    public async Task Sqlite_query_takes_variables_as_parameters_and_leaves_the_text_as_written()
    {
        var database = Path.Combine(TempDirectory(), "shop.db");
        var result = await RunAsync(new
        {
            variables = new[] { new { name = "customer", value = "O'Brien" } },
            activities = new[]
            {
                Step("database_query", new { databasePath = database, query = "CREATE TABLE orders(name TEXT, note TEXT)" }),
                Step("database_query", new { databasePath = database, query = "INSERT INTO orders VALUES(@name, '{{customer}}')", parameters = "{\"name\":\"{{customer}}\"}", saveToVariable = "inserted" }),
                Step("database_query", new { databasePath = database, query = "SELECT name, note FROM orders WHERE name = @name", parameters = "{\"name\":\"{{customer}}\"}", saveToVariable = "found" }),
                Step("datatable_get_cell", new { tableVariable = "found", rowIndex = "0", columnName = "note", saveToVariable = "note" }),
            },
        });

        // A write reports its affected row count.
        Assert.Equal("1", result["inserted"]);
        Assert.Equal("{{customer}}", result["note"]);
        Assert.Equal("O'Brien", JsonNode.Parse(result["found"])!["rows"]![0]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task Http_request_reads_a_local_endpoint()
    {
        using var site = new LocalSite("application/json", "{\"status\":\"ok\"}");
        var result = await RunAsync(new
        {
            activities = new[]
            {
                Step("http_request", new { url = site.Url + "api", method = "GET", saveToVariable = "body" }),
                Step("parse_data", new { sourceVariable = "body", format = "json", query = "$.status", saveToVariable = "status" }),
            },
        });

        Assert.Equal("ok", result["status"]);
    }

    [Fact]
    public async Task Mail_is_sent_over_smtp_and_read_back_over_imap_and_pop3()
    {
        using var server = new MailServer();
        var result = await RunAsync(new
        {
            variables = new[] { new { name = "order", value = "A-17" } },
            activities = new[]
            {
                Step("send_email", new { server = "127.0.0.1", port = server.Smtp.ToString(), security = "none", from = "robot@example.test", to = "clerk@example.test", subject = "Order {{order}}", body = "Shipped." }),
                Step("read_email", new { server = "127.0.0.1", port = server.Imap.ToString(), security = "none", protocol = "imap", username = "clerk", password = "any", saveToVariable = "imap" }),
                Step("read_email", new { server = "127.0.0.1", port = server.Pop3.ToString(), security = "none", protocol = "pop3", username = "clerk", password = "any", saveToVariable = "pop3" }),
            },
        });

        // Each protocol must see exactly the one sent message, with the subject placeholder filled
        // in.
        foreach (var read in new[] { result["imap"], result["pop3"] })
        {
            var message = Assert.Single(JsonNode.Parse(read)!.AsArray())!;
            Assert.Equal("Order A-17", message["subject"]!.GetValue<string>());
            Assert.Equal("Shipped.", message["body"]!.GetValue<string>().Trim());
        }
    }

    [Fact]
    public async Task Browser_workflow_drives_a_local_page_in_headless_chromium()
    {
        using var site = new LocalSite("text/html", "<html><body><h1 id='title'>Orders</h1><input id='q'><button id='go' onclick=\"document.getElementById('out').textContent='Searched '+document.getElementById('q').value\">Go</button><p id='out'></p><p id='busy' hidden>Loading</p></body></html>");
        // Debian's Chromium refuses to run as root without --no-sandbox; the wrapper adds it.
        var browser = Path.Combine(TempDirectory(), "chromium");
        // Extra arguments from the driver are passed through by "$@".
        File.WriteAllText(browser, "#!/bin/sh\nexec /usr/bin/chromium --no-sandbox --disable-gpu --disable-dev-shm-usage --disable-background-networking --disable-component-update --no-first-run \"$@\"\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var result = await RunAsync(new
        {
            activities = new[]
            {
                Step("open_browser", new { browser = "chrome", headless = true, incognito = true, driverPath = "/usr/bin/chromedriver", browserPath = browser, url = site.Url },
                [
                    Step("wait_element", new { selector = "#busy", waitFor = "hidden", timeout = 1000 }),
                    Step("read_text", new { selector = "#title", saveToVariable = "title" }),
                    Step("type", new { selector = "#q", text = "widgets" }),
                    Step("click", new { selector = "#go" }),
                    Step("read_text", new { selector = "#out", saveToVariable = "out" }),
                ]),
            },
        });

        Assert.Equal("Orders", result["title"]);
        Assert.Equal("Searched widgets", result["out"]);
    }

    [Fact]
    public async Task Execution_timeout_stops_a_long_activity()
    {
        var notifications = new List<RuntimeExecutionNotification>();
        // The 100 ms limit cuts the 10 s delay short. WaitAsync keeps the test bounded if the run
        // hangs.
        var run = RunAsync(new { activities = new[] { Step("delay", new { duration = 10_000, executionTimeoutMs = 100 }) } }, notifications);

        await Assert.ThrowsAsync<TimeoutException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("failed", notifications.Last().Status);
    }

    [Fact]
    public async Task Breakpoint_pauses_until_the_debugger_resumes_with_changes()
    {
        var host = CreateHost();
        var notifications = new List<RuntimeExecutionNotification>();
        var result = await host.ExecuteWithResultAsync(JsonSerializer.SerializeToElement(new
        {
            variables = new[] { new { name = "x", value = "before" } },
            activities = new[] { Step("set_variable", new { variableName = "y", value = "{{x}}", breakpoint = true }) },
        }), notification =>
        {
            notifications.Add(notification);
            // Resuming with x set to "after" changes the value the paused step then evaluates, so
            // y takes the new value.
            if (notification.Debug is { } pause) Assert.True(host.Debugger.Resume(pause.PauseId, new Dictionary<string, string> { ["x"] = "after" }, false));
            return Task.CompletedTask;
        }, CancellationToken.None);

        // The breakpoint pauses before the step reports running.
        Assert.Equal("paused", notifications[0].Status);
        Assert.Equal("after", result["y"]);
    }

    [Fact]
    public async Task Invoke_workflow_passes_arguments_and_keeps_a_secure_value_hidden_in_the_child()
    {
        var child = Path.Combine(TempDirectory(), "child.json");
        File.WriteAllText(child, JsonSerializer.Serialize(new
        {
            variables = new[] { new { name = "login", value = "" }, new { name = "greeting", value = "" } },
            activities = new[] { Step("set_variable", new { variableName = "greeting", value = "Hi {{login}}", breakpoint = true }) },
        }));
        var host = CreateHost();
        var pauses = new List<DebugPause>();
        var result = await host.ExecuteWithResultAsync(JsonSerializer.SerializeToElement(new
        {
            variables = new object[] { new { name = "password", value = "s3cret", isSecure = true } },
            activities = new[] { Step("invoke_workflow", new { workflowPath = child, arguments = "{\"login\":\"{{password}}\"}", outputMappings = "{\"greeting\":\"reply\"}" }) },
        }), notification =>
        {
            if (notification.Debug is { } pause) { pauses.Add(pause); host.Debugger.Resume(pause.PauseId, new Dictionary<string, string>(), false); }
            return Task.CompletedTask;
        }, CancellationToken.None);

        // The secure value still reaches the child through the argument, and greeting maps back to
        // reply.
        Assert.Equal("Hi s3cret", result["reply"]);
        // The one pause is inside the child. Its variables leave out login, because login holds a
        // secure value.
        Assert.False(Assert.Single(pauses).Variables.ContainsKey("login"));
    }

    [Fact]
    public async Task Wait_element_with_a_zero_timeout_checks_the_target_once()
    {
        // Passes only if the single check completes without throwing.
        await RunAsync(new { activities = new[] { Step("wait_element", new { selectorEngine = "coordinates", x = 5, y = 5, timeout = 0 }) } });
    }

    public static TheoryData<object, string> RefusedWorkflows => new()
    {
        { Step("send_fax", new { }), "not supported" },
        { Step("break", new { }), "must be inside a loop" },
        { Step("delay", new { executionTimeoutMs = 3_600_001 }), "Execution timeout" },
    };

    [Theory]
    [MemberData(nameof(RefusedWorkflows))]
    public async Task Invalid_workflows_are_refused_before_any_activity_runs(object refused, string reason)
    {
        var notifications = new List<RuntimeExecutionNotification>();
        // The valid step placed first must not run, which proves the whole workflow is checked up
        // front.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(new { activities = new[] { Step("set_variable", new { variableName = "ran", value = "yes" }), refused } }, notifications));

        Assert.Contains(reason, error.Message);
        Assert.Empty(notifications);
    }

    [Fact]
    public void Ocr_matcher_returns_the_centre_of_the_one_match_on_screen()
    {
        // Words are text, confidence, x, y, width, height. The second "Save" falls below the
        // minimum of 70 and is skipped.
        OcrWord[] words = [new("Save", 95, 10, 20, 40, 10), new("As", 90, 55, 20, 20, 10), new("Save", 40, 10, 60, 40, 10)];

        // "Save As" spans x 10..75 and y 20..30. Its centre, 42 by 25, is offset by the region
        // origin 100,200.
        Assert.Equal(new ScreenPoint(100 + 42, 200 + 25), OcrTextTargetMatcher.FindUnique(words, "Save As", 70, 100, 200, 300, 100));
    }

    /// <summary>
    /// Lowering the minimum to 30 lets both "Save" words count. The only "Cancel" lies at x 400,
    /// beyond the 300-wide region.
    /// </summary>
    [Theory]
    [InlineData("Cancel", 70, "did not find")]
    [InlineData("Save", 30, "2 times")]
    public void Ocr_matcher_refuses_no_match_and_several_matches(string text, int confidence, string reason)
    {
        OcrWord[] words = [new("Save", 95, 10, 20, 40, 10), new("Save", 40, 10, 60, 40, 10), new("Cancel", 95, 400, 20, 40, 10)];

        var error = Assert.Throws<InvalidOperationException>(() => OcrTextTargetMatcher.FindUnique(words, text, confidence, 0, 0, 300, 100));
        Assert.Contains(reason, error.Message);
    }
}
