using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Chromium;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Firefox;

namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Starts a WorkflowBrowser on Selenium's Edge, Chrome or Firefox driver. A named profile lives
/// under local application data and is kept; an incognito session gets a temporary profile that the
/// browser removes when it is disposed, together with its download folder unless one was given.
/// </summary>
public sealed class SeleniumWorkflowBrowserFactory : IWorkflowBrowserFactory
{
    public async Task<IWorkflowBrowser> StartAsync(WorkflowBrowserOptions options, CancellationToken token)
    {
        var kind = options.Browser.Trim().ToLowerInvariant();
        if (kind is not ("edge" or "chrome" or "firefox")) throw new ArgumentException("Browser must be edge, chrome or firefox.");
        var profileName = string.IsNullOrWhiteSpace(options.ProfileName) ? "default" : options.ProfileName.Trim();
        if (Path.GetFileName(profileName) != profileName || profileName is "." or "..") throw new ArgumentException("Browser profile must be a simple name.");
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeLia");
        var profile = options.Incognito ? Path.Combine(Path.GetTempPath(), "evdetix-profile-" + Guid.NewGuid().ToString("N")) : Path.Combine(appData, "BrowserProfiles", kind, profileName);
        var downloads = options.DownloadDirectory.Length > 0 ? Path.GetFullPath(options.DownloadDirectory)
            : options.Incognito ? Path.Combine(Path.GetTempPath(), "evdetix-downloads-" + Guid.NewGuid().ToString("N")) : Path.Combine(appData, "Downloads");
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(downloads);

        DriverService service = kind switch
        {
            "chrome" => Service(ChromeDriverService.CreateDefaultService, ChromeDriverService.CreateDefaultService, ChromeDriverService.CreateDefaultService),
            "edge" => Service(EdgeDriverService.CreateDefaultService, EdgeDriverService.CreateDefaultService, EdgeDriverService.CreateDefaultService),
            _ => Service(FirefoxDriverService.CreateDefaultService, FirefoxDriverService.CreateDefaultService, FirefoxDriverService.CreateDefaultService),
        };
        service.HideCommandPromptWindow = true;
        // Only the temporary profile is handed over for removal; a named profile stays.
        var browser = new WorkflowBrowser(service, options.Incognito ? profile : "", options.Incognito && options.DownloadDirectory.Length == 0, downloads);
        try
        {
            browser.Driver = await Task.Run(() => kind == "firefox" ? StartFirefox((FirefoxDriverService)service, options, profile, downloads) : StartChromium(service, kind, options, profile, downloads), token);
            return browser;
        }
        catch
        {
            // Stops the driver process if it started and removes the temporary folders.
            await browser.DisposeAsync();
            throw;
        }

        // The driver path may name the driver executable or the folder holding it; without one,
        // Selenium locates the driver itself.
        DriverService Service(Func<DriverService> located, Func<string, DriverService> folder, Func<string, string, DriverService> file)
        {
            if (options.DriverPath.Length == 0) return located();
            var path = Path.GetFullPath(options.DriverPath);
            return File.Exists(path) ? file(Path.GetDirectoryName(path)!, Path.GetFileName(path)) : folder(path);
        }
    }

    private static IWebDriver StartChromium(DriverService service, string kind, WorkflowBrowserOptions options, string profile, string downloads)
    {
        ChromiumOptions settings = kind == "edge" ? new EdgeOptions() : new ChromeOptions();
        if (options.BrowserPath.Length > 0) settings.BinaryLocation = options.BrowserPath;
        settings.AddArgument("--user-data-dir=" + profile);
        if (options.Headless) settings.AddArgument("--headless=new");
        if (options.Incognito) settings.AddArgument(kind == "edge" ? "--inprivate" : "--incognito");
        settings.AddUserProfilePreference("download.default_directory", downloads);
        settings.AddUserProfilePreference("download.prompt_for_download", false);
        return kind == "edge" ? new EdgeDriver((EdgeDriverService)service, (EdgeOptions)settings) : new ChromeDriver((ChromeDriverService)service, (ChromeOptions)settings);
    }

    private static IWebDriver StartFirefox(FirefoxDriverService service, WorkflowBrowserOptions options, string profile, string downloads)
    {
        var settings = new FirefoxOptions();
        if (options.BrowserPath.Length > 0) settings.BinaryLocation = options.BrowserPath;
        settings.AddArguments("-profile", profile);
        if (options.Headless) settings.AddArgument("-headless");
        if (options.Incognito) settings.AddArgument("-private");
        settings.SetPreference("browser.download.folderList", 2);
        settings.SetPreference("browser.download.dir", downloads);
        return new FirefoxDriver(service, settings);
    }
}
