/*
 * Exercises the process-wide language state. Each test calls SetLanguage before asserting, because
 * T, Translate and PricingUrlForPlan all read the language last set. xUnit runs the tests of one
 * class one after another, so these tests do not race on that state. T resolves a key, Translate
 * resolves text already shown on screen, and Normalize cleans a language code.
 */
using System.Xml.Linq;
using JallaRen.Windows.Services;

namespace JallaRen.Windows.Tests;

public class AppLanguageServiceTests
{
    [Fact]
    public void TLooksInStage5ThenTextsThenStage2AndFallsBackToTheKey()
    {
        AppLanguageService.SetLanguage("de");
        Assert.Equal("Anmelden", AppLanguageService.T("account.sign_in"));
        // nav.plan and app.title have no Stage5 entry, so these come from the later tables; an
        // unknown key comes back unchanged rather than throwing or giving null.
        Assert.Equal("Plan", AppLanguageService.T("nav.plan"));
        Assert.Equal("JallaRen", AppLanguageService.T("app.title"));
        Assert.Equal("no.such.key", AppLanguageService.T("no.such.key"));

        AppLanguageService.SetLanguage("uk");
        // Ukrainian has no column in Stage5Language, so all three texts here come from the other
        // tables.
        Assert.Equal("Увійти", AppLanguageService.T("account.sign_in"));
        Assert.Equal("Щось пішло не так. Спробуйте ще раз.", AppLanguageService.T("error.generic"));
        Assert.Equal("Windows-бекенд готовий", AppLanguageService.T("footer.ready"));
    }

    [Fact]
    public void TranslateMapsShownTextAndKnownPrefixesToTheCurrentLanguage()
    {
        AppLanguageService.SetLanguage("en");
        // Translate keeps the spaces around the shown text. For a known prefix such as the plan or
        // traffic label, it translates the prefix and keeps the rest, and the unit in 5 ГБ also
        // becomes GB.
        Assert.Equal(" Sign in ", AppLanguageService.Translate(" Войти "));
        Assert.Equal("Plan: PREMIUM", AppLanguageService.Translate("Тариф: PREMIUM"));
        Assert.Equal("Traffic: 5 GB", AppLanguageService.Translate("Трафик: 5 ГБ"));

        AppLanguageService.SetLanguage("ru");
        // Translation also runs from English to Russian, so the shown text need not be Russian.
        Assert.Equal("Раздельное туннелирование", AppLanguageService.Translate("Split tunneling"));
    }

    [Fact]
    public void EveryMainWindowTextIsTranslated()
    {
        // Takes every Text and Content attribute in the window's XAML, skipping values that start
        // with a brace, which are bindings or other markup extensions rather than literal text.
        var texts = XDocument.Load(TestSetup.RepositoryPath("src/MainWindow.xaml")).Descendants()
            .SelectMany(element => element.Attributes())
            .Where(attribute => attribute.Name.LocalName is "Text" or "Content" && !attribute.Value.StartsWith('{'))
            .Select(attribute => attribute.Value).ToList();
        Assert.NotEmpty(texts);

        AppLanguageService.SetLanguage("en");
        var english = texts.Select(AppLanguageService.Translate).ToList();
        AppLanguageService.SetLanguage("de");
        var german = texts.Select(AppLanguageService.Translate).ToList();
        // Russian source, English from Texts, German from Stage5: all three differ.
        Assert.All(texts.Zip(english, german), shown =>
        {
            Assert.NotEqual(shown.First, shown.Second);
            Assert.NotEqual(shown.Second, shown.Third);
        });
    }

    [Fact]
    public void NormalizeAcceptsPaddedCodesAndFallsBackToEnglish()
    {
        Assert.Equal("ru", AppLanguageService.Normalize(" RU "));
        Assert.Equal("en", AppLanguageService.Normalize("ja"));
        Assert.Equal("en", AppLanguageService.Normalize(null));
    }

    [Fact]
    public void PricingUrlForPlanAddsTheEscapedPlanInTheCurrentLanguage()
    {
        AppLanguageService.SetLanguage("en");
        // The plan is trimmed, lowercased and URL-escaped (space as %20); a blank plan drops the
        // plan parameter altogether.
        Assert.Equal("https://jallaren.example/en/pricing?device=windows&plan=pro%20max", AppSettings.PricingUrlForPlan(" Pro Max "));
        Assert.Equal("https://jallaren.example/en/pricing?device=windows", AppSettings.PricingUrlForPlan(" "));
    }
}
