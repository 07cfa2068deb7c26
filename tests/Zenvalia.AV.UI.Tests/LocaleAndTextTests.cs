/*
 * Checks three things: how the OS culture is matched to a locale, how signature version strings
 * are cleaned up, and whether the resource tables are complete. Every string property of Strings
 * must have text in each culture, with the same set of numbered placeholders as the invariant
 * table.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.Tests;

public sealed class LocaleAndTextTests
{
    [Fact]
    public void The_os_culture_resolves_to_an_exact_match_then_the_same_language_then_en_US()
    {
        Assert.Equal("de-AT", LocalizationService.ResolveBestMatch(new CultureInfo("de-AT")));
        // de-LU has no table of its own, so it falls back to a table of the same language, de-DE.
        // fr-FR has no French match at all and ends on en-US.
        Assert.Equal("de-DE", LocalizationService.ResolveBestMatch(new CultureInfo("de-LU")));
        Assert.Equal("en-US", LocalizationService.ResolveBestMatch(new CultureInfo("en-CA")));
        Assert.Equal("en-US", LocalizationService.ResolveBestMatch(new CultureInfo("fr-FR")));
    }

    [Fact]
    public void CleanSignatureVersion_drops_the_offset_and_writes_the_time_with_a_colon()
    {
        Assert.Equal("daily 27012 (10 Dec 2026 16:03)", Helpers.CleanSignatureVersion("daily 27012 (10 Dec 2026 16-03 +0000)"));
        // Input that is only whitespace yields the dash, not an empty string.
        Assert.Equal("—", Helpers.CleanSignatureVersion("  "));
    }

    [Fact]
    public void Every_string_has_a_text_in_each_table_with_the_placeholders_of_the_neutral_one()
    {
        var keys = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).ToList();
        var saved = Strings.Culture;
        try
        {
            Strings.Culture = CultureInfo.InvariantCulture;
            var neutral = keys.ToDictionary(p => p.Name, p => Placeholders((string)p.GetValue(null)!));
            foreach (var culture in new[] { "", "de", "nl" })
            {
                Strings.Culture = new CultureInfo(culture);
                foreach (var p in keys)
                {
                    var text = (string)p.GetValue(null)!;
                    // A lookup that returns the property's own name counts as missing text for
                    // that culture.
                    Assert.True(text != p.Name, $"{culture}: {p.Name} has no text");
                    Assert.True(neutral[p.Name] == Placeholders(text), $"{culture}: {p.Name} placeholders differ");
                }
            }

            // Switching locale through the service must change what the static Strings properties
            // return.
            LocalizationService.ApplyLocale("de-AT");
            var german = Strings.Status_Protected;
            LocalizationService.ApplyLocale("en-GB");
            Assert.NotEqual(german, Strings.Status_Protected);
        }
        finally
        {
            // Strings.Culture is static, so it is restored even when an assertion fails, and later
            // tests keep the culture they started with.
            Strings.Culture = saved;
        }
    }

    /// <summary>
    /// Collects placeholders such as {0} or {1:N0}, sorted and comma-joined, so their order in a
    /// translation does not matter: "{1} of {0}" gives "{0},{1}".
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
}
