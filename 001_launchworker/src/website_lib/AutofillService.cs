/*
 * Finds a page's login forms and fills them in. Every lookup asks the page itself through script,
 * so none of them sits out the driver's implicit wait: a page with no form answers at once. A form
 * is submitted only when a password was typed into it; without one it is left to the user.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenQA.Selenium;

namespace website_lib;

public class AutofillService
{
    private const string UserSelector = "input:is([type=text],[type=email],:not([type])):not([name*=domain i]):not([id*=domain i])";
    private const string DomainSelector = "input[name*=domain i],input[id*=domain i]";
    private const string PasswordSelector = "input[type=password]";

    private readonly ILogger _logger;

    public AutofillService(IConfiguration configuration, ILogger logger)
    {
        _logger = logger;
    }

    public IEnumerable<IWebElement> GetFormsWithPasswordFields(IWebDriver driver)
    {
        var forms = ((IJavaScriptExecutor)driver).ExecuteScript(
            "return Array.from(document.forms).filter(f => f.querySelector(arguments[0]));", PasswordSelector);

        return ((IEnumerable<object>)forms).Cast<IWebElement>().ToList();
    }

    public void FillForm(IWebElement form, string? user, string? domain, string? password)
    {
        TypeInto(form, UserSelector, user);
        TypeInto(form, DomainSelector, domain);
        TypeInto(form, PasswordSelector, password);

        if (string.IsNullOrEmpty(password))
        {
            _logger.LogInformation("No password given, leaving the form to the user");
            return;
        }

        form.Submit();
    }

    private static void TypeInto(IWebElement form, string selector, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;

        var page = (IJavaScriptExecutor)((IWrapsDriver)form).WrappedDriver;
        if (page.ExecuteScript("return arguments[0].querySelector(arguments[1]);", form, selector) is IWebElement input)
        {
            input.Clear();
            input.SendKeys(value);
        }
    }
}
