/*
 * Runs the workflow's file and data activities: file copy, move, delete and folder creation, JSON
 * read/write/parse, CSV read/write, JSON-path or XPath extraction from a variable, and HTTP
 * requests. One method branches on the activity type string, then on an "operation" or "format"
 * setting read through Value or RequiredValue from the activity and scope. Results go back into a
 * scope variable through DataOutput or WriteVariableIfRequested, or to disk through
 * AtomicWriteAsync. Unknown types, operations and formats raise exceptions instead of being
 * skipped.
 */
using System.Diagnostics.Eventing.Reader;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Xml;
using System.Xml.XPath;
using ClosedXML.Excel;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;
using EvdeTix.Desktop.Selectors;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Interactions;
using EvdeTix.Desktop.Transport;
using System.Net.Http.Headers;

namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    /// <summary>
    /// Each branch ends by returning or throwing, so only one branch runs per call. A type that
    /// matches no branch reaches the final NotSupportedException.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteFileDataAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
     // Cancellation is checked before any file or network work begins.
     token.ThrowIfCancellationRequested();
        if (activity.Type == "file_operation")
        {
            // The source is resolved to a full path for every operation; for create_folder it
            // names the folder to create.
            var source = Path.GetFullPath(RequiredValue(activity, scope, "sourcePath"));
            switch (Value(activity, scope, "operation", "copy"))
            {
                case "copy":
                    var destination = Path.GetFullPath(RequiredValue(activity, scope, "destPath"));
                    // Copy never overwrites: an existing destination fails before any bytes are
                    // read.
                    if (File.Exists(destination)) throw new IOException("Destination already exists.");
                    // The temporary file sits beside the destination with a random suffix, so the
                    // final move stays in the same folder and a partial copy never appears under
                    // the destination name. For example, out.csv is first written as
                    // out.csv.evdetix-<32 hex digits>.tmp.
                    var temporary = destination + ".evdetix-" + Guid.NewGuid().ToString("N") + ".tmp";
                    // The finally block removes the temporary file after any failure or
                    // cancellation. After a successful move the temporary file no longer exists,
                    // so nothing is deleted.
                    try
                    {
                        // CreateNew fails rather than reuse an existing temporary file. Both
                        // streams are disposed before the move.
                        await using (var input = File.OpenRead(source)) await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) await input.CopyToAsync(output, token);
                        // This is checked again after copying, so a cancellation that arrives
                        // during the last chunk does not publish the file.
                        token.ThrowIfCancellationRequested();
                        File.Move(temporary, destination);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    break;
                case "move":
                case "rename":
                    // Move and rename share one path, and overwrite is false, so an existing
                    // destination makes the move throw.
                    File.Move(source, Path.GetFullPath(RequiredValue(activity, scope, "destPath")), false);
                    break;
                case "delete":
                    // File.Delete does not throw for a missing file, so this check makes a missing
                    // source an error.
                    if (!File.Exists(source)) throw new FileNotFoundException("Source file does not exist.");
                    File.Delete(source);
                    break;
                case "create_folder":
                    // CreateDirectory also creates missing parent folders and does nothing if the
                    // folder already exists.
                    Directory.CreateDirectory(source);
                    break;
                default:
                    throw new ArgumentException("Unknown file operation.");
            }
            return ActivityExecutionResult.None;
        }
        if (activity.Type == "json_operation")
        {
            var operation = Value(activity, scope, "operation", "read");
            // The input text comes from filePath for read, from a variable for write, and from
            // inline content for parse.
            var text = operation is "read"
                ? await File.ReadAllTextAsync(RequiredValue(activity, scope, "filePath"), token)
                : operation is "write" ? VariableValue(activity, scope, "variable") : operation is "parse" ? Value(activity, scope, "content", "") : throw new ArgumentException("Unknown JSON operation.");
            // Parsing validates the JSON in every case, so invalid input throws before anything is
            // written or stored.
            using var document = JsonDocument.Parse(text);
            // Re-serializing the root produces compact JSON, for example { "a" : 1 } becomes
            // {"a":1}.
            var serialized = JsonSerializer.Serialize(document.RootElement);
            if (operation is "write") { await AtomicWriteAsync(RequiredValue(activity, scope, "filePath"), serialized, token); return ActivityExecutionResult.None; }
            return DataOutput(RequiredValue(activity, scope, "variable"), serialized, scope);
        }
        if (activity.Type == "csv_operation")
        {
            var delimiter = Value(activity, scope, "delimiter", ",");
            // Quotes and line breaks are rejected because they would collide with field quoting
            // and row splitting.
            if (delimiter.Length == 0 || delimiter.IndexOfAny(['\r', '\n', '"']) >= 0) throw new ArgumentException("CSV delimiter must be nonempty and contain no quotes or newlines.");
            var path = RequiredValue(activity, scope, "filePath");
            if (Value(activity, scope, "operation", "read") == "read")
            {
                // The whole file is read into memory before parsing. Quoted fields may contain the
                // delimiter, and whitespace around fields is kept.
                using var parser = new TextFieldParser(new StringReader(await File.ReadAllTextAsync(path, token))) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
                parser.SetDelimiters(delimiter);
                if (parser.EndOfData) throw new ArgumentException("CSV must have a header row.");
                var headers = parser.ReadFields()!;
                // Headers become JSON property names, so they must be non-blank and unique under
                // ordinal comparison; "Name" and "name" count as different.
                if (headers.Length == 0 || headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.Ordinal).Count() != headers.Length) throw new ArgumentException("CSV headers must be nonempty and unique.");
                var rows = new JsonArray();
                while (!parser.EndOfData)
                {
                    token.ThrowIfCancellationRequested();
                    var fields = parser.ReadFields()!;
                    // A row with more or fewer fields than the header is an error instead of being
                    // padded or cut.
                    if (fields.Length != headers.Length) throw new ArgumentException("CSV row width differs from its header.");
                    var row = new JsonObject();
                    for (var i = 0; i < headers.Length; i++) row[headers[i]] = fields[i];
                    rows.Add(row);
                }
                // For header a,b and row 1,2, the stored value is
                // {"columns":["a","b"],"rows":[{"a":"1","b":"2"}]}. Every cell stays a string.
                return DataOutput(RequiredValue(activity, scope, "variable"), new JsonObject { ["columns"] = JsonSerializer.SerializeToNode(headers), ["rows"] = rows }.ToJsonString(), scope);
            }
            // A missing operation already took the read branch above, so only an explicit value
            // other than read or write reaches this error.
            if (Value(activity, scope, "operation", "") != "write") throw new ArgumentException("Unknown CSV operation.");
            // The column list from ReadTable fixes both the header order and the order of cells in
            // each row.
            var (_, tableRows, columns) = ReadTable(RequiredValue(activity, scope, "variable"), scope);
            var text = new StringBuilder(string.Join(delimiter, columns.Select(CsvQuote))).Append("\r\n");
            // Each cell is looked up by column name, turned into text by CellText, then quoted
            // like the header. Lines end with CRLF.
            foreach (var row in tableRows) { token.ThrowIfCancellationRequested(); text.Append(string.Join(delimiter, columns.Select(name => CsvQuote(CellText(row![name]))))).Append("\r\n"); }
            await AtomicWriteAsync(path, text.ToString(), token);
            return ActivityExecutionResult.None;
        }
        if (activity.Type == "parse_data")
        {
            var source = VariableValue(activity, scope, "sourceVariable");
            var query = Value(activity, scope, "query", "").Trim();
            if (Value(activity, scope, "format", "json") == "json")
            {
                JsonNode? node = JsonNode.Parse(source);
                // A leading "$" and then a leading "." are removed, so "$.data", ".data" and
                // "data" select the same thing.
                if (query.StartsWith('$')) query = query[1..];
                if (query.StartsWith('.')) query = query[1..];
                if (query.Length > 0) foreach (var part in query.Split('.'))
                {
                    token.ThrowIfCancellationRequested();
                    // Each dot-separated segment is a key, optionally followed by one [n] index;
                    // "items[0]" gives key items and index 0. A bare "[2]" indexes the current
                    // node. A key containing a dot cannot be addressed.
                    var match = Regex.Match(part, @"^(?<key>[^\[\]]*)(?:\[(?<index>[0-9]+)\])?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
                    // The length check catches empty segments such as the middle of "a..b".
                    if (!match.Success || part.Length == 0) throw new ArgumentException("Use a JSON path such as $.data.items[0].name.");
                    var key = match.Groups["key"].Value;
                    // A key step needs the current node to be an object that has the key; an empty
                    // key leaves the node unchanged.
                    if (key.Length > 0 && (node is not JsonObject objectNode || !objectNode.TryGetPropertyValue(key, out node))) throw new ArgumentException("JSON path was not found.");
                    if (match.Groups["index"].Success)
                    {
                        // The regex admits only digits, so the index cannot be negative. An index
                        // too large for int fails TryParse and gets the same error.
                        if (!int.TryParse(match.Groups["index"].Value, out var index) || node is not JsonArray arrayNode || index >= arrayNode.Count) throw new ArgumentException("JSON array index is out of range.");
                        node = arrayNode[index];
                    }
                }
                // String values come back without quotes, and other values as JSON text: "abc"
                // gives abc, 5 gives 5. A null or missing node gives "null".
                var text = node is JsonValue value && value.TryGetValue(out string? content) ? content : node?.ToJsonString() ?? "null";
                return WriteVariableIfRequested(activity, scope, text);
            }
            if (Value(activity, scope, "format", "") == "xml")
            {
                // DTDs are prohibited, no resolver is set, and documents over 8 Mi characters fail
                // while being read.
                using var reader = XmlReader.Create(new StringReader(source), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 });
                var navigator = new XPathDocument(reader).CreateNavigator();
                // An empty query returns the whole document. A node-set result becomes a JSON
                // array of node string values. Other results use invariant text, so count(//item)
                // over three items gives "3".
                var text = query.Length == 0
                        ? navigator.OuterXml
                        : navigator.Evaluate(query) switch
                        {
                            XPathNodeIterator matches => JsonSerializer.Serialize(matches.Cast<XPathNavigator>().Select(node => node.Value)),
                            var result => Convert.ToString(result, CultureInfo.InvariantCulture) ?? ""
                        };
                return WriteVariableIfRequested(activity, scope, text);
            }
            throw new NotSupportedException("Parse Data supports JSON paths and XML XPath; HTML parsing is not yet available.");
        }
        if (activity.Type == "http_request")
        {
            var uri = new Uri(RequiredValue(activity, scope, "url"), UriKind.Absolute);
            // Only absolute http or https URLs without user info are accepted.
            if (uri.Scheme is not "http" and not "https" || uri.UserInfo.Length > 0) throw new ArgumentException("Use an HTTP(S) URL without embedded credentials.");
            var method = Value(activity, scope, "method", "GET").ToUpperInvariant();
            if (method is not ("GET" or "POST" or "PUT" or "DELETE" or "PATCH")) throw new ArgumentException("Unknown HTTP method.");
            // The timeout defaults to 30000 ms and must be between 100 and 300000 ms.
            if (!int.TryParse(Value(activity, scope, "timeoutMs", "30000"), out var timeoutMs) || timeoutMs is < 100 or > 300000) throw new ArgumentException("HTTP timeout must be between 100 and 300,000 ms.");
            // The linked source is cancelled by either the caller's token or the timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(timeoutMs);
            using var request = new HttpRequestMessage(new HttpMethod(method), uri);
            // Only POST, PUT and PATCH send a body, as a UTF-8 string.
            if (method is "POST" or "PUT" or "PATCH") request.Content = new StringContent(Value(activity, scope, "body", ""), Encoding.UTF8);
            var headerJson = Value(activity, scope, "headers", "{}"); if (string.IsNullOrWhiteSpace(headerJson)) headerJson = "{}";
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string,string>>(headerJson) ?? throw new ArgumentException("Headers must be a JSON object."))
            {
                // Content-Type must go on the content headers. Without a body it falls through to
                // the request headers like any other name.
                if (pair.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && request.Content is not null) request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(pair.Value);
                else request.Headers.Add(pair.Key, pair.Value);
            }
            // The catch below turns a cancellation caused only by the timeout into a
            // TimeoutException. Cancellation by the caller propagates unchanged.
            try
            {
                // Because the call returns once headers arrive, the status is checked before any
                // body is read.
                using var response = await WorkflowHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if (!response.IsSuccessStatusCode) throw new HttpRequestException($"HTTP request returned status {(int)response.StatusCode}; no retry was made.");
                await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using var output = new MemoryStream();
                var buffer = new byte[8192]; int count;
                // The body is read in 8 KB chunks. Reading stops with an error once the total
                // would pass 4194304 bytes, so a body of exactly 4 MiB is accepted.
                while ((count = await body.ReadAsync(buffer, timeout.Token)) > 0) { if (output.Length + count > 4194304) throw new IOException("HTTP response exceeds 4 MiB."); await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token); }
                // The charset is taken from Content-Type with surrounding quotes trimmed,
                // defaulting to utf-8. GetEncoding throws for a name it does not know.
                var encoding = response.Content.Headers.ContentType?.CharSet?.Trim('"') ?? "utf-8";
                return WriteVariableIfRequested(activity, scope, Encoding.GetEncoding(encoding).GetString(output.ToArray()));
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("HTTP request timed out; no retry was made."); }
        }
        // Reached only when the activity type matches none of the branches above.
        throw new NotSupportedException("Unknown file/data adapter.");
    }
}
