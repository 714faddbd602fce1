/*
 * Looks up localized text through the TranslationService given to Use. Get returns the key itself
 * when no service is set or the entry is null. Language then defaults to "da".
 */
using Seltabex.Display.Services;

namespace Seltabex.Display.Core;

public static class Strings
{
    private static TranslationService? _service;
    public static void Use(TranslationService service) => _service = service;
    public static string Get(string key) => _service?[key] ?? key;
    public static string Language => _service?.CurrentLanguage ?? "da";
    public static string Format(string key, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), args);
}
