/*
 * Maps an account action name and a language code to an absolute account-site URI. Unknown actions
 * and languages throw ArgumentException before any URI is built.
 */
namespace PelbeTor.Desktop.Infrastructure;

public static class AccountLinks
{
    public static Uri For(string action, string language = "es")
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported account language.", nameof(language));
        string route = action switch
        {
            "account" => "/laboratorio/account",
            "login" => "/laboratorio/login",
            "register" => "/laboratorio/register",
            "recover" => "/laboratorio/forgot",
            "verify" => "/laboratorio/resend",
            "help" => "/laboratorio/help",
            _ => throw new ArgumentException("Unknown account action.", nameof(action))
        };
        // The language becomes the lang query value, so For("recover", "en") yields the
        // /laboratorio/forgot route with lang=en.
        return new Uri($"https://lab-account.example{route}?lang={language}");
    }
}
