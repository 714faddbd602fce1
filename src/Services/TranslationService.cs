/*
 * Loads translation tables from JSON files in the app package and answers lookups by key, with the
 * source language "da" as the fallback. InitializeAsync has to run first: it reads the list of
 * locales, loads the source table, picks the preferred language or the current UI culture, and
 * switches to it through SetLanguageAsync. Switching also changes the process culture and raises
 * PropertyChanged so that bindings to the indexer refresh. A missing or malformed file gives an
 * empty table or a source-only list, and it is logged instead of thrown.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Seltabex.Display.Services;

/// <summary>
/// Oversætter appens tekster.
/// </summary>
public sealed class TranslationService : INotifyPropertyChanged
{
    public const string SourceLanguage = "da";

    private const string AssetFolder = "i18n";

    private readonly ILogger<TranslationService>? _logger;
    /// <summary>
    /// When the source language is chosen, this refers to the same dictionary as _fallback.
    /// </summary>
    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallback = new();

    public IReadOnlyList<string> AvailableLanguages { get; private set; } = [SourceLanguage];

    public string CurrentLanguage { get; private set; } = SourceLanguage;

    public TranslationService(ILogger<TranslationService>? logger = null)
    {
        _logger = logger;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // A key that is missing from both tables comes back unchanged, so an untranslated text
            // shows its key.
            return _current.TryGetValue(key, out var hit) ? hit
                : _fallback.TryGetValue(key, out var basis) ? basis
                : key;
        }
    }

    public async Task InitializeAsync(string? preferredLanguage = null)
    {
        // The list must be loaded first because ResolveAvailable reads AvailableLanguages.
        AvailableLanguages = await LoadLocaleListAsync().ConfigureAwait(false);
        _fallback = await LoadLanguageAsync(SourceLanguage).ConfigureAwait(false);
        var valgt = ResolveAvailable(preferredLanguage ?? CultureInfo.CurrentUICulture.Name);
        await SetLanguageAsync(valgt).ConfigureAwait(false);
    }

    public async Task SetLanguageAsync(string language)
    {
        // The language is not checked against AvailableLanguages here; if its file is missing, the
        // table is empty and every lookup falls through to the fallback.
        CurrentLanguage = language;
        _current = language == SourceLanguage
            ? _fallback
            : await LoadLanguageAsync(language).ConfigureAwait(false);

        ApplyCulture(language);
        // An empty property name means that all properties changed, which is what makes bindings
        // to the indexer re-read.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Sætter appens kultur til det valgte sprog, så Strings.Get,
    /// formattering af tal, datoer og valutaer følger det samme valg.
    /// </summary>
    private static void ApplyCulture(string language)
    {
        try
        {
            // An unknown name throws CultureNotFoundException; setting both the defaults and the
            // current values covers new threads as well as this one.
            var culture = CultureInfo.GetCultureInfo(language);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            // Ugyldig kode i locales.json — lad systemets kultur stå
        }
    }

    public string ResolveAvailable(string cultureName)
    {
        // An exact match ignores case and returns the list's own spelling, so "DA" gives "da".
        if (AvailableLanguages.Contains(cultureName, StringComparer.OrdinalIgnoreCase))
            return AvailableLanguages.First(l => l.Equals(cultureName, StringComparison.OrdinalIgnoreCase));

        // With no exact match, the first entry in the same family is used; for example, "nb-NO"
        // has family "no" and can match "no" or "nn-NO", and otherwise "da" is used.
        var familie = LanguageFamily(cultureName);
        return AvailableLanguages.FirstOrDefault(l => LanguageFamily(l).Equals(familie, StringComparison.OrdinalIgnoreCase))
            ?? SourceLanguage;
    }

    private static string LanguageFamily(string cultureName)
    {
        // A name with no hyphen comes back whole from Split.
        var id = cultureName.Split('-')[0];  // kulturer uden bindestreg, fx "de"
        return id.Equals("nb", StringComparison.OrdinalIgnoreCase)
            || id.Equals("nn", StringComparison.OrdinalIgnoreCase)
            ? "no" : id;
    }

    private async Task<IReadOnlyList<string>> LoadLocaleListAsync()
    {
        var json = await ReadAssetAsync($"{AssetFolder}/locales.json").ConfigureAwait(false);
        if (json is not null)
        {
            try
            {
                var liste = JsonSerializer.Deserialize<List<string>>(json);
                // A null or empty list is treated like a missing file.
                if (liste is { Count: > 0 }) return liste;
            }
            catch (JsonException e)
            {
                _logger?.LogWarning(e, "Oversættelser: locales.json kunne ikke læses");
            }
        }

        return [SourceLanguage];
    }

    private async Task<Dictionary<string, string>> LoadLanguageAsync(string language)
    {
        var json = await ReadAssetAsync($"{AssetFolder}/{language}.json").ConfigureAwait(false);
        if (json is null) return new();

        try
        {
            // A JSON literal null deserialises to null and becomes an empty table.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch (JsonException e)
        {
            _logger?.LogWarning(e, "Oversættelser: {Language}.json kunne ikke læses", language);
            return new();
        }
    }

    private async Task<string?> ReadAssetAsync(string path)
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(path).ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            // A missing file is expected for an unlisted language, so it is not logged.
            return null;
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "Oversættelser: kunne ikke læse {Path}", path);
            return null;
        }
    }
}
