/*
 * Opens Chrome through ChromeDriver at a given URL and waits briefly for a form with a password
 * field. It fills that form with the supplied credentials, then watches until the user closes the
 * browser or the host stops. The constructor splits the user name into domain and user once.
 * RunAsync builds the Chrome options from the ChromeOptions configuration section, passes the form
 * work to AutofillService and disposes the driver when it returns.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using website_lib;

namespace launch_worker;

public class ChromeLauncher
{
    private readonly string _password;
    private readonly string _url;
    private readonly string _user;
    private readonly string _domain;
    private readonly IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public ChromeLauncher(string username, string password, string url, IConfiguration configuration, Microsoft.Extensions.Logging.ILogger logger)
    {
        _configuration = configuration;
        _domain = string.Empty;

        // The name is split on a backslash only when the UseDomain flag is set. corp\alice gives
        // domain corp and user alice, a\b\c gives domain a and user b, and a name without a
        // backslash keeps an empty domain.
        if (_configuration.GetValue<bool>("CommandLine:UseDomain"))
        {
            var userParts = username.Split("\\");
            if (userParts.Length > 1)
            {
                _user = userParts[1];
                _domain = userParts[0];
            }
            else
            {
                _user = username;
            }
        }
        else
        {
            _user = username;
        }

        _password = password;
        _url = url;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        var options = new ChromeOptions();

        var addOptsArguments = new List<string>
        {
            "--disable-dev-shm-usage",
            "--disable-popup-blocking"
        };

        if (_configuration.GetValue<bool>("ChromeOptions:FullScreen")) addOptsArguments.Add("--start-fullscreen");
        // App mode opens the URL in a window without browser chrome; the same URL is also
        // navigated to explicitly below.
        if (_configuration.GetValue<bool>("ChromeOptions:AppMode")) addOptsArguments.Add($"--app={_url}");
        if (_configuration.GetValue<bool>("ChromeOptions:DisableExtensions")) addOptsArguments.Add("--disable-extensions");
        if (_configuration.GetValue<bool>("ChromeOptions:StartMaximized")) addOptsArguments.Add("--start-maximized");

        // Extra raw switches from configuration are appended after the built-in ones; the result
        // is null when the section is absent.
        var addlArgs = _configuration
            .GetSection("ChromeOptions:CommandLineArgs")
            .Get<string[]>();

        if (addlArgs != null)
        {
            addOptsArguments.AddRange(addlArgs);
        }

        foreach (var argument in addOptsArguments)
        {
            options.AddArgument(argument);
        }

        // Lets Chrome stay open after the driver is disposed in the finally block.
        options.LeaveBrowserRunning = true;

        // Keeps ChromeDriver from passing the enable-automation switch to Chrome.
        options.AddExcludedArgument("enable-automation");

        var chromeDriverService = ChromeDriverService.CreateDefaultService();
        chromeDriverService.HideCommandPromptWindow = true;
        chromeDriverService.DriverServicePath = _configuration["ChromeDriverPath"] ?? System.AppDomain.CurrentDomain.BaseDirectory;
        chromeDriverService.DriverServiceExecutableName = _configuration["ChromeDriverExecutable"] ?? "chromedriver.exe";

        var driver = new ChromeDriver(chromeDriverService,options);

        try
        {
            driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(30);
            driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(30);

            driver.Navigate().GoToUrl(_url);
            
            AutofillService formAutofill = new AutofillService(_configuration, _logger);
            
            var formsWithPasswordField = formAutofill.GetFormsWithPasswordFields(driver);
            // Polls up to 50 more times at 100 ms intervals, about five seconds beyond the first
            // check, for a form that renders late. Cancellation makes Task.Delay throw, which ends
            // RunAsync.
            var loopTimer = 0;
            while (formsWithPasswordField.Count() == 0 && loopTimer < 50)
            {
                ++loopTimer;
                await Task.Delay(100, stoppingToken);
                formsWithPasswordField = formAutofill.GetFormsWithPasswordFields(driver);
            }

            if (formsWithPasswordField.Count() == 0)
            {
                _logger.LogWarning("No forms found, just opening browser");
            }
            else
            {
                // A failed fill is only logged, so the browser still stays open for the user.
                try
                {
                    foreach (var form in formsWithPasswordField)
                    {
                        formAutofill.FillForm(form, _user, _domain, _password);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error while filling form");
                }
            }

            try
            {
                // WindowHandles throws a WebDriverException once Chrome is gone, and that is taken
                // as the user closing the browser. Until then the window list is checked once a
                // second.
                while (driver.WindowHandles.Any())
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    await Task.Delay(1000, stoppingToken);
                }

            }
            catch (WebDriverException)
            {
                _logger.LogInformation("User closed browser");
            }
        }
        finally
        {
            driver?.Dispose();
        }
    }
}
