using System.Globalization;

namespace Zenvalia.AV.UI.Presentation;

/// <summary>Display formatting for the quarantine rows.</summary>
public static class FileSizeText
{
    /// <summary>A size in bytes as short text: "512 B", "12 KB", "3.4 MB", "1.2 GB".</summary>
    public static string Format(long bytes)
    {
        const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
        // Binary steps of 1024. For example, 1536 gives "2 KB" because KB shows no decimals, and
        // 3,565,158 gives "3.4 MB". Negative values fall in the bytes arm.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => (bytes / Kb).ToString("0", CultureInfo.CurrentCulture) + " KB",
            < 1024L * 1024 * 1024 => (bytes / Mb).ToString("0.#", CultureInfo.CurrentCulture) + " MB",
            _ => (bytes / Gb).ToString("0.#", CultureInfo.CurrentCulture) + " GB",
        };
    }
}
