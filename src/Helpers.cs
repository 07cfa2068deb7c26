using System.Text.RegularExpressions;

namespace Zenvalia.AV.UI;

internal static class Helpers
{
    /// <summary>
    /// Removes a trailing time-zone offset and turns "dd-dd" pairs such as "16-03" into "16:03".
    /// </summary>
    internal static string CleanSignatureVersion(string raw)
    {
        // Null, empty or whitespace-only input returns an em dash instead of throwing.
        if (string.IsNullOrWhiteSpace(raw)) return "—";
        // remove " +HHMM" or " -HHMM" tail
        var clean = Regex.Replace(raw, @"\s[+-]\d{4}\b", "");
        // turn "16-03" into "16:03"
        clean = Regex.Replace(clean, @"(\d{2})-(\d{2})", "$1:$2");
        // Trims whitespace around the original input.
        return clean.Trim();
    }
}
