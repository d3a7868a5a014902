/*
 * Maps each text key to a dictionary from two-letter language code to translated text, so a lookup
 * finds the key first and then the language. Only six languages appear in the inner tables. For
 * any other code, such as the uk the tests use, the text must come from the other tables that
 * AppLanguageService.T searches.
 */
namespace JallaRen.Windows.Services;

/// <summary>
/// German, Spanish, French, Italian, Portuguese and Turkish for the texts the main window shows.
/// AppLanguageService.T prefers these over every other table in the current language.
/// </summary>
public static class Stage5Language
{
    /// <summary>
    /// Readonly fixes only the reference: both levels are ordinary mutable dictionaries shared by
    /// the whole process, so a change made at run time is seen by every later lookup. The dotted
    /// keys are the ones passed to AppLanguageService.T, as the tests show for account.sign_in and
    /// error.generic.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["error.generic"] = new() { ["de"] = "Etwas ist schiefgelaufen. Bitte versuchen Sie es erneut.", ["es"] = "Algo salió mal. Inténtalo de nuevo.", ["fr"] = "Une erreur s’est produite. Veuillez réessayer.", ["it"] = "Qualcosa è andato storto. Riprova.", ["pt"] = "Algo deu errado. Tente novamente.", ["tr"] = "Bir şeyler ters gitti. Lütfen tekrar deneyin." },
        ["account.key"] = new() { ["de"] = "Kontoschlüssel", ["es"] = "Clave de la cuenta", ["fr"] = "Clé du compte", ["it"] = "Chiave dell’account", ["pt"] = "Chave da conta", ["tr"] = "Hesap anahtarı" },
        ["account.sign_in"] = new() { ["de"] = "Anmelden", ["es"] = "Iniciar sesión", ["fr"] = "Se connecter", ["it"] = "Accedi", ["pt"] = "Entrar", ["tr"] = "Giriş yap" },
        ["connection.enable"] = new() { ["de"] = "Schutz aktivieren", ["es"] = "Activar protección", ["fr"] = "Activer la protection", ["it"] = "Attiva protezione", ["pt"] = "Ativar proteção", ["tr"] = "Korumayı aç" },
        ["connection.import_enable"] = new() { ["de"] = "Importieren und Schutz aktivieren", ["es"] = "Importar y activar protección", ["fr"] = "Importer et activer la protection", ["it"] = "Importa e attiva protezione", ["pt"] = "Importar e ativar proteção", ["tr"] = "İçe aktar ve korumayı aç" },
        ["connection.disable"] = new() { ["de"] = "Schutz deaktivieren", ["es"] = "Desactivar protección", ["fr"] = "Désactiver la protection", ["it"] = "Disattiva protezione", ["pt"] = "Desativar proteção", ["tr"] = "Korumayı kapat" },
        ["connection.allow_local_network"] = new() { ["de"] = "Zugriff auf das lokale Netzwerk erlauben", ["es"] = "Permitir acceso a la red local", ["fr"] = "Autoriser l’accès au réseau local", ["it"] = "Consenti l’accesso alla rete locale", ["pt"] = "Permitir acesso à rede local", ["tr"] = "Yerel ağ erişimine izin ver" },
        ["split_tunneling.open"] = new() { ["de"] = "Split-Tunneling", ["es"] = "Túnel dividido", ["fr"] = "Tunnel fractionné", ["it"] = "Split tunneling", ["pt"] = "Túnel dividido", ["tr"] = "Bölünmüş tünel" },
    };
}
