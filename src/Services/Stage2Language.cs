namespace JallaRen.Windows.Services;

/// <summary>
/// Keys the code asks AppLanguageService.T for that Texts lacks, in English, Russian and
/// Ukrainian.
/// </summary>
public static class Stage2Language
{
    public static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["app.title"] = new() { ["en"] = "JallaRen", ["ru"] = "JallaRen", ["uk"] = "JallaRen" },
        ["error.generic"] = new() { ["en"] = "Something went wrong. Please try again.", ["ru"] = "Что-то пошло не так. Попробуйте ещё раз.", ["uk"] = "Щось пішло не так. Спробуйте ще раз." },
    };
}
