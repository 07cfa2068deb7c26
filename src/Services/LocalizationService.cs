using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Zenvalia.AV.UI.Resources;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Applies locale culture at startup and at runtime (when user changes language).
/// UI culture = explicit user choice (ui-settings.json) if present, otherwise the best match for the OS culture.
/// Mapping: an OS culture in the supported list resolves to an exact match; otherwise the first supported
/// locale of the same language is used (e.g. en-CA → en-US, de-LU → de-DE); anything else falls back to en-US.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// All supported locale culture names.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedLocales = new[]
    {
        "en-US",   // English (United States) — fallback
        "en-GB",   // English (United Kingdom)
        "en-AU",   // English (Australia)
        "en-NZ",   // English (New Zealand)
        "en-IE",   // English (Ireland)
        "de-DE",   // Deutsch (Deutschland)
        "de-CH",   // Deutsch (Schweiz)
        "de-AT",   // Deutsch (Österreich)
        "nl-NL",   // Nederlands (Nederland)
        "nl-BE",   // Nederlands (België)
    };

    /// <summary>
    /// Called once at app startup, before creating MainWindow.
    /// Determines the best matching locale and applies it both to Thread.CurrentCulture
    /// (affects .NET formatting) and Strings.Culture (affects resource lookups).
    /// </summary>
    public static CultureInfo Initialize()
    {
        // A saved explicit choice wins over the OS culture; null means no choice was made or the
        // saved value is not a supported locale.
        var configuredLocale = LoadConfiguredLocale();
        var locale = configuredLocale ?? ResolveBestMatch(CultureInfo.CurrentUICulture);
        return ApplyLocale(locale);
    }

    /// <summary>
    /// Applies a specific locale at runtime — sets thread culture and the resource culture.
    /// The caller is responsible for refreshing ViewModel properties after this returns.
    /// </summary>
    public static CultureInfo ApplyLocale(string locale)
    {
        var culture = new CultureInfo(locale);
        // The Default* properties apply to threads created later; the two lines below cover the
        // thread already running.
        CultureInfo.DefaultThreadCurrentCulture   = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture   = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Resource lookups read Strings.Culture rather than the thread culture, so it must be set
        // here as well.
        Strings.Culture = culture;
        return culture;
    }

    /// <summary>
    /// Returns the user's explicit language choice from ui-settings.json only if the user has
    /// previously chosen one (LanguageExplicitlySet == true). Returns null otherwise, so the
    /// caller falls back to OS auto-detection.
    /// </summary>
    private static string? LoadConfiguredLocale()
    {
        // Any read or parse failure, including a non-string Language value, is treated as no saved
        // choice.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvalia Antivirus", "ui-settings.json");
            if (!File.Exists(path)) return null;

            using var doc  = JsonDocument.Parse(File.ReadAllText(path));
            // Only a JSON true counts; a missing flag, false or the string "true" leaves the
            // choice to the OS.
            if (!doc.RootElement.TryGetProperty("LanguageExplicitlySet", out var flag)
                || flag.ValueKind != JsonValueKind.True)
                return null;                    // not explicitly chosen → let OS decide

            if (!doc.RootElement.TryGetProperty("Language", out var lang)) return null;

            var value = lang.GetString();
            // This yields the casing from SupportedLocales; an unlisted value yields null, so OS
            // detection takes over.
            return SupportedLocales.FirstOrDefault(s =>
                string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Exact match → same language prefix → en-US fallback.
    /// </summary>
    public static string ResolveBestMatch(CultureInfo os)
    {
        // 1. Exact match  (de-DE, de-AT, nl-BE, en-GB, …)
        var exact = SupportedLocales.FirstOrDefault(s =>
            string.Equals(s, os.Name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // 2. Same language, different country  (de-LU → de-DE,  en-CA → en-US)
        string langPrefix = os.TwoLetterISOLanguageName + "-";
        // The first entry in list order wins, so en-CA resolves to en-US because en-US precedes
        // en-GB.
        var sameLang = SupportedLocales.FirstOrDefault(s =>
            s.StartsWith(langPrefix, StringComparison.OrdinalIgnoreCase));
        if (sameLang != null) return sameLang;

        // 3. Universal fallback
        return "en-US";
    }
}
