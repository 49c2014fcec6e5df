using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EvdeTix.Desktop.Ocr;
using EvdeTix.Desktop.Runtime;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Tests.Runtime;

internal static class RuntimeHarness
{
    /// <summary>The runtime as the Assistant's MainWindowViewModel builds it.</summary>
    public static WorkflowRuntimeHost CreateHost()
    {
        // All hosts built here share this one log file.
        var logger = new FileAppLogger(Path.Combine(Path.GetTempPath(), "evdetix-tests", "assistant.log"));
        var ocrModule = new TesseractOcrModule(OcrInstallation.ResolveDirectory(AppContext.BaseDirectory), new DemoOcrEntitlements());
        return new WorkflowRuntimeHost(new SelectorTargetingService(new UiAutomationSelectorResolver()), new Win32InputDispatcher(logger), new Win32WindowManager(), logger, null, ocrModule);
    }

    public static object Step(string type, object properties, object[]? children = null) => new { type, properties, children = children ?? [] };

    public static async Task<IReadOnlyDictionary<string, string>> RunAsync(object workflow, List<RuntimeExecutionNotification>? notifications = null, WorkflowRuntimeHost? host = null)
    {
        var json = JsonSerializer.SerializeToElement(workflow);
        // The notification list is optional. Every notification is acknowledged at once, so the
        // run never waits on the test.
        return await (host ?? CreateHost()).ExecuteWithResultAsync(json, notification => { notifications?.Add(notification); return Task.CompletedTask; }, CancellationToken.None);
    }

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "evdetix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped so the caller can bind
        // that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Answers every request on 127.0.0.1 with one fixed body until disposed.</summary>
    public sealed class LocalSite : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LocalSite(string contentType, string body)
        {
            // The path is ignored, so any path under Url gets the same body.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.ContentType = contentType;
                        await context.Response.OutputStream.WriteAsync(bytes);
                        context.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening) { }
                    catch (HttpListenerException) { }
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>smtp4dev (the dotnet tool that .ci/run restores) serving SMTP, IMAP and POP3 on loopback.</summary>
    public sealed class MailServer : IDisposable
    {
        private readonly Process _process;

        public MailServer()
        {
            // Climbs from the test output folder until it finds the tool manifest, since `dotnet
            // tool run` resolves local tools from there. It throws once the root is passed.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, ".config", "dotnet-tools.json"))) root = Path.GetDirectoryName(root.TrimEnd('/')) ?? throw new InvalidOperationException("The dotnet tool manifest was not found.");
            (Smtp, Imap, Pop3) = (FreePort(), FreePort(), FreePort());
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "tool", "run", "smtp4dev", $"--smtpport={Smtp}", $"--imapport={Imap}", $"--pop3port={Pop3}", $"--urls=http://127.0.0.1:{FreePort()}", "--db=", "--nousersettings", "--bindaddress=127.0.0.1" })
                start.ArgumentList.Add(argument);
            _process = Process.Start(start)!;
            // Both redirected streams are drained into no-op handlers so a full pipe cannot block
            // the server.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // All three ports must accept a connection within 90 seconds, checked every 250 ms. A
            // server that exits early fails at once.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            foreach (var port in new[] { Smtp, Imap, Pop3 })
                while (!Listening(port))
                {
                    // Disposing before throwing is needed because a constructor that throws leaves
                    // nothing for the caller's using to dispose.
                    if (DateTime.UtcNow > deadline || _process.HasExited) { Dispose(); throw new InvalidOperationException("smtp4dev did not start; run 'dotnet tool restore'."); }
                    Thread.Sleep(250);
                }
        }

        public int Smtp { get; }
        public int Imap { get; }
        public int Pop3 { get; }

        private static bool Listening(int port)
        {
            // A successful connect means the port is accepting. A refused connect means it is not
            // yet ready.
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes. InvalidOperationException is ignored because
            // the process may already be gone.
            try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
