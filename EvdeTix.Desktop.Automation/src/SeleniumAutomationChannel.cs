/*
 * Runs browser automation through Selenium against one Edge session at a time, identified by a
 * caller-chosen session id. StartSessionAsync must run first; ExecuteAsync and QueryStateAsync
 * then work only when their request's session id equals the active one. Every public operation
 * except GetCapability waits on a single-permit semaphore, so driver, session id and profile
 * directory change together for one caller at a time. Blocking WebDriver calls run on the thread
 * pool. StopSessionCoreAsync tears down the driver and deletes the throwaway profile; stop,
 * restart, dispose and failed starts all use it.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Edge;

namespace EvdeTix.Desktop.Automation;

public sealed record SeleniumSessionOptions(
    string SessionId,
    string ProfileRoot,
    string? BrowserBinary = null,
    string? DriverExecutable = null,
    bool Headless = true);

public sealed class SeleniumAutomationChannel : IAutomationChannelAdapter, IAsyncDisposable
{
    /// <summary>
    /// One permit. DisposeAsync releases and then disposes it, so later waits on it throw
    /// ObjectDisposedException.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// These three fields are set together by StartSessionAsync and cleared together by
    /// StopSessionCoreAsync.
    /// </summary>
    private IWebDriver? _driver;
    private string? _sessionId;
    private string? _profileDirectory;
    private bool _disposed;

    public string Channel => "browser_selenium";

    /// <summary>
    /// Reads _driver without taking the gate, so the result is a snapshot of whether a driver is
    /// held.
    /// </summary>
    public AutomationCapability GetCapability()
    {
        return new AutomationCapability(
            Channel,
            ["navigate", "click", "type", "read", "query", "wait"],
            _driver is not null,
            _driver is null
                ? "Selenium is available but no Station-owned browser session is active."
                : "A Station-owned Selenium browser session is active.");
    }

    public async Task StartSessionAsync(
        SeleniumSessionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProfileRoot);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            // Starting replaces any existing session: the previous driver is quit and its profile
            // deleted before a new one is built.
            await StopSessionCoreAsync();

            Directory.CreateDirectory(options.ProfileRoot);
            _profileDirectory = Path.Combine(
                options.ProfileRoot,
                options.SessionId);
            // A leftover directory for the same session id is removed, so each session begins with
            // an empty profile.
            if (Directory.Exists(_profileDirectory))
            {
                Directory.Delete(_profileDirectory, recursive: true);
            }
            Directory.CreateDirectory(_profileDirectory);
            // The cache sits beside the profile root. For example, a root of C:\data\profiles
            // gives C:\data\profiles\..\selenium-cache, which GetFullPath resolves to
            // C:\data\selenium-cache.
            var driverCache = Path.Combine(
                options.ProfileRoot,
                "..",
                "selenium-cache");
            Directory.CreateDirectory(driverCache);
            // Environment variables are process-wide. They are set before the driver is created so
            // its startup sees them.
            Environment.SetEnvironmentVariable(
                "SE_CACHE_PATH",
                Path.GetFullPath(driverCache));
            Environment.SetEnvironmentVariable("SE_AVOID_STATS", "true");
            Environment.SetEnvironmentVariable(
                "SE_AVOID_BROWSER_DOWNLOAD",
                "true");

            var edgeOptions = new EdgeOptions();
            // A configured binary is checked up front, so a wrong path fails with the path
            // attached before any driver is launched.
            if (!string.IsNullOrWhiteSpace(options.BrowserBinary))
            {
                if (!File.Exists(options.BrowserBinary))
                {
                    throw new FileNotFoundException(
                        "The configured Selenium browser binary was not found.",
                        options.BrowserBinary);
                }

                edgeOptions.BinaryLocation = options.BrowserBinary;
            }

            if (options.Headless)
            {
                edgeOptions.AddArgument("--headless=new");
            }
            // Points Edge at the per-session directory, which StopSessionCoreAsync deletes
            // afterwards.
            edgeOptions.AddArgument("--user-data-dir=" + _profileDirectory);
            edgeOptions.AddArgument("--inprivate");
            edgeOptions.AddArgument("--no-first-run");
            edgeOptions.AddArgument("--no-default-browser-check");
            edgeOptions.AddArgument("--disable-sync");
            edgeOptions.AddArgument("--disable-features=msEdgeSignin");
            edgeOptions.AddArgument("--window-size=1280,900");

            // Driver creation blocks, so it runs on the thread pool. The token only stops the work
            // if cancellation comes before it starts.
            _driver = await Task.Run(
                () => CreateDriver(edgeOptions, options.DriverExecutable),
                cancellationToken);
            // With no implicit wait, FindElements returns immediately, so match counts in FindOne
            // and EvaluateCondition reflect the page at that instant.
            _driver.Manage().Timeouts().ImplicitWait = TimeSpan.Zero;
            _driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(30);
            _sessionId = options.SessionId;
        }
        catch
        {
            // On any failure, including a missing binary or driver, partial state is rolled back:
            // a created driver is quit and the new profile directory deleted.
            await StopSessionCoreAsync();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AutomationActionResult> ExecuteAsync(
        AutomationActionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A channel mismatch is rejected before the gate is taken.
        if (!request.Channel.Equals(
            Channel,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Selenium cannot execute channel '{request.Channel}'.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Throws if disposed or if the request names a session other than the active one.
            var driver = GetRequiredDriver(request.SessionId);
            cancellationToken.ThrowIfCancellationRequested();

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                switch (request.Action)
                {
                    case "navigate":
                        // Only absolute http or https URLs are accepted. A relative path or a
                        // file: URL throws before the browser is touched.
                        if (!Uri.TryCreate(
                                request.Value,
                                UriKind.Absolute,
                                out var uri)
                            || (uri.Scheme is not "http" and not "https"))
                        {
                            throw new ArgumentException(
                                "Navigate requires an absolute HTTP or HTTPS URL.");
                        }

                        driver.Navigate().GoToUrl(uri);
                        // The reported URL is the browser's current one, which can differ from the
                        // requested URL after redirects.
                        return new AutomationActionResult(
                            true,
                            Channel,
                            "Browser navigation completed.",
                            driver.Url);

                    case "click":
                        FindOne(driver, GetRequiredBrowserTarget(request)).Click();
                        return new AutomationActionResult(
                            true,
                            Channel,
                            "Browser element clicked.");

                    case "type":
                        var element = FindOne(driver, GetRequiredBrowserTarget(request));
                        // Clearing first makes the typed text replace the existing value. A null
                        // Value leaves the field empty.
                        element.Clear();
                        element.SendKeys(request.Value ?? string.Empty);
                        return new AutomationActionResult(
                            true,
                            Channel,
                            "Text entered in the browser element.");

                    case "read":
                        var source = FindOne(driver, GetRequiredBrowserTarget(request));
                        // Falls back to rendered text when the value attribute is null or empty,
                        // so both inputs and plain elements can be read.
                        var value = source.GetAttribute("value");
                        if (string.IsNullOrEmpty(value))
                        {
                            value = source.Text;
                        }
                        return new AutomationActionResult(
                            true,
                            Channel,
                            "Browser value read.",
                            value);

                    default:
                        // Unknown actions throw instead of being routed to another channel.
                        throw new NotSupportedException(
                            $"Selenium action '{request.Action}' is not supported. No fallback was attempted.");
                }
            }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reports a missing session and most failures as result objects rather than exceptions.
    /// Argument and channel errors throw before the gate, and cancellation propagates.
    /// </summary>
    public async Task<StateProbeResult> QueryStateAsync(
        StateProbeDefinition definition,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!definition.Channel.Equals(Channel, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Selenium cannot query channel '{definition.Channel}'.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Unlike GetRequiredDriver, this path does not check disposal. After dispose _driver
            // is null, so it lands here.
            if (_driver is null
                || !string.Equals(
                    _sessionId,
                    definition.SessionId,
                    StringComparison.Ordinal))
            {
                return StateProbeResult.Unavailable(
                    definition.Name,
                    Channel,
                    "The required Station-owned browser session is unavailable.");
            }

            return await Task.Run(
                () => EvaluateDefinition(_driver, definition, cancellationToken),
                cancellationToken);
        }
        catch (WebDriverException exception)
        {
            // Only the exception type name is kept as detail.
            return StateProbeResult.Error(
                definition.Name,
                Channel,
                "The browser state could not be queried.",
                SanitizeWebDriverError(exception));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Covers other failures, such as NotSupportedException for an unknown condition kind
            // or locator strategy, again keeping only the type name.
            return StateProbeResult.Error(
                definition.Name,
                Channel,
                "The state probe failed safely.",
                exception.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopSessionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await StopSessionCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The check is repeated under the gate, so two concurrent disposers stop the session only
        // once.
        if (_disposed)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            await StopSessionCoreAsync();
        }
        finally
        {
            // Released before disposal so the semaphore is not disposed while held.
            _gate.Release();
            _gate.Dispose();
        }
    }

    private static IWebDriver CreateDriver(
        EdgeOptions options,
        string? configuredDriver)
    {
        // Without a configured path, EdgeDriver locates a driver itself. Otherwise a service is
        // built from the file's directory and name, with a 60-second command timeout.
        if (string.IsNullOrWhiteSpace(configuredDriver))
        {
            return new EdgeDriver(options);
        }

        if (!File.Exists(configuredDriver))
        {
            throw new FileNotFoundException(
                "The configured Selenium driver was not found.",
                configuredDriver);
        }

        var service = EdgeDriverService.CreateDefaultService(
            Path.GetDirectoryName(configuredDriver)!,
            Path.GetFileName(configuredDriver));
        service.HideCommandPromptWindow = true;
        service.SuppressInitialDiagnosticInformation = true;

        return new EdgeDriver(
            service,
            options,
            TimeSpan.FromSeconds(60));
    }

    private IWebDriver GetRequiredDriver(string sessionId)
    {
        ThrowIfDisposed();
        // Session ids are compared ordinally and case-sensitively.
        if (_driver is null
            || !string.Equals(_sessionId, sessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The requested Station-owned Selenium session is unavailable.");
        }

        return _driver;
    }

    private static BrowserDomTarget GetRequiredBrowserTarget(
        AutomationActionRequest request)
    {
        var target = request.Target?.BrowserDom;
        if (target is null)
        {
            throw new ArgumentException(
                "This browser action requires a DOM target.");
        }
        // A target naming a frame is refused, so locators only search the top-level document.
        if (!string.IsNullOrWhiteSpace(target.Frame))
        {
            throw new NotSupportedException(
                "Frame targeting is not implemented in this technical proof.");
        }

        return target;
    }

    private static IWebElement FindOne(
        IWebDriver driver,
        BrowserDomTarget target)
    {
        // Exactly one match is required. Zero matches throw NoSuchElementException, and two or
        // more throw InvalidOperationException, so an action never picks an element arbitrarily.
        var matches = driver.FindElements(ToBy(target.Locator));
        return matches.Count switch
        {
            0 => throw new NoSuchElementException(
                "The browser target was not found."),
            1 => matches[0],
            _ => throw new InvalidOperationException(
                "The browser target is ambiguous.")
        };
    }

    /// <summary>
    /// Conditions are evaluated in order, and evaluation stops at the first ambiguous one. The
    /// evidence then ends with that item, and the overall status is "ambiguous". Otherwise the
    /// status is "matched" only when every item matched. For example, results true, false, true
    /// give "not_matched" with NotMatchedSummary. An empty condition list makes All return true, so
    /// it reports "matched".
    /// </summary>
    private static StateProbeResult EvaluateDefinition(
        IWebDriver driver,
        StateProbeDefinition definition,
        CancellationToken cancellationToken)
    {
        var evidence = new List<StateEvidence>();
        foreach (var condition in definition.Conditions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (item, ambiguous) = EvaluateCondition(driver, condition);
            if (ambiguous)
            {
                evidence.Add(item);
                return new StateProbeResult(
                    "ambiguous",
                    definition.Name,
                    "browser_selenium",
                    DateTimeOffset.UtcNow,
                    null,
                    "The browser evidence was ambiguous.",
                    evidence);
            }
            evidence.Add(item);
        }

        var matched = evidence.All(item => item.Matched);
        return new StateProbeResult(
            matched
                ? "matched"
                : "not_matched",
            definition.Name,
            "browser_selenium",
            DateTimeOffset.UtcNow,
            null,
            matched
                ? definition.MatchedSummary
                : definition.NotMatchedSummary,
            evidence);
    }

    /// <summary>
    /// Only the element text and value checks can report ambiguity. Presence checks just count
    /// matches, so several matches still count as present.
    /// </summary>
    private static (StateEvidence Evidence, bool Ambiguous) EvaluateCondition(
        IWebDriver driver,
        StateCondition condition)
    {
        switch (condition.Kind)
        {
            case "url_contains":
                // A null Expected becomes an empty string, which Contains finds in any URL, so
                // that condition always matches.
                var urlMatches = driver.Url.Contains(
                    condition.Expected ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
                return (
                    new StateEvidence(
                        condition.Kind,
                        urlMatches,
                        condition.Name,
                        SanitizeUrl(driver.Url),
                        condition.Expected),
                    false);

            case "title_equals":
                // Exact, case-sensitive comparison. A null Expected never equals a non-null title.
                var titleMatches = string.Equals(
                    driver.Title,
                    condition.Expected,
                    StringComparison.Ordinal);
                return (
                    new StateEvidence(
                        condition.Kind,
                        titleMatches,
                        condition.Name,
                        driver.Title,
                        condition.Expected),
                    false);

            case "element_present":
            case "element_absent":
                var found = driver.FindElements(
                    ToBy(GetRequiredLocator(condition))).Count > 0;
                // For example, element_absent with no matches gives found false and
                // expectedPresence false, so the condition matches with evidence
                // "absent"/"absent".
                var expectedPresence = condition.Kind
                    == "element_present";
                return (
                    new StateEvidence(
                        condition.Kind,
                        found == expectedPresence,
                        condition.Name,
                        found ? "present" : "absent",
                        expectedPresence ? "present" : "absent"),
                    false);

            case "element_text_equals":
            case "element_value_equals":
                var matches = driver.FindElements(
                    ToBy(GetRequiredLocator(condition)));
                if (matches.Count > 1)
                {
                    return (
                        new StateEvidence(
                            condition.Kind,
                            false,
                            condition.Name,
                            "multiple_matches",
                            condition.Expected),
                        true);
                }
                if (matches.Count == 0)
                {
                    return (
                        new StateEvidence(
                            condition.Kind,
                            false,
                            condition.Name,
                            "missing",
                            condition.Expected),
                        false);
                }
                // The value check reads the value attribute, treating null as empty. The text
                // check reads rendered text. Unlike the read action, neither falls back to the
                // other.
                var actualValue = condition.Kind
                    == "element_value_equals"
                        ? matches[0].GetAttribute("value") ?? string.Empty
                        : matches[0].Text;
                return (
                    new StateEvidence(
                        condition.Kind,
                        string.Equals(
                            actualValue,
                            condition.Expected,
                            StringComparison.Ordinal),
                        condition.Name,
                        actualValue,
                        condition.Expected),
                    false);

            default:
                throw new NotSupportedException(
                    $"State condition '{condition.Kind}' is not supported.");
        }
    }

    private static DomLocator GetRequiredLocator(StateCondition condition)
    {
        return condition.Locator
            ?? throw new ArgumentException(
                $"State condition '{condition.Kind}' requires a DOM locator.");
    }

    private static By ToBy(DomLocator locator)
    {
        // The strategy is trimmed and lower-cased, so " CSS " selects By.CssSelector. The locator
        // value is passed unchanged.
        return locator.Strategy.Trim().ToLowerInvariant() switch
        {
            "css" => By.CssSelector(locator.Value),
            "xpath" => By.XPath(locator.Value),
            "id" => By.Id(locator.Value),
            "name" => By.Name(locator.Value),
            "tag" => By.TagName(locator.Value),
            _ => throw new NotSupportedException(
                $"DOM locator strategy '{locator.Strategy}' is not supported.")
        };
    }

    /// <summary>
    /// Callers hold the gate. The fields are cleared before the blocking work, so the instance
    /// already reports no session while the browser shuts down.
    /// </summary>
    private async Task StopSessionCoreAsync()
    {
        if (_driver is not null)
        {
            var driver = _driver;
            _driver = null;
            _sessionId = null;
            await Task.Run(() =>
            {
                driver.Quit();
                driver.Dispose();
            });
        }

        if (_profileDirectory is not null)
        {
            var profileDirectory = _profileDirectory;
            _profileDirectory = null;
            await Task.Run(() =>
            {
                // Deletion is tried up to five times, waiting 100, 200, 300 and 400 ms after the
                // first four IO or access failures. A fifth failure propagates.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        if (Directory.Exists(profileDirectory))
                        {
                            Directory.Delete(profileDirectory, recursive: true);
                        }
                        break;
                    }
                    catch (IOException) when (attempt < 4)
                    {
                        Thread.Sleep(100 * (attempt + 1));
                    }
                    catch (UnauthorizedAccessException) when (attempt < 4)
                    {
                        Thread.Sleep(100 * (attempt + 1));
                    }
                }
            });
        }
    }

    private static string SanitizeUrl(string raw)
    {
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Path)
            : "unavailable";
    }

    private static string SanitizeWebDriverError(WebDriverException exception)
    {
        // Only the type name is returned, so the exception message does not reach the probe
        // result.
        return exception.GetType().Name;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
