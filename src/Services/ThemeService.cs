using System.Windows;
using System.Windows.Media;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Applies the "Light" or "Dark" theme by setting the brushes that the views use through
/// DynamicResource: WindowBrush, PanelBrush, TextBrush and AccentBrush. Any other value applies "Light".
/// </summary>
public static class ThemeService
{
    public static void Apply(string? theme)
    {
        // Exact, case-sensitive match, so "dark" and null both apply Light.
        var dark = theme == "Dark";
        // Replacing the entries updates DynamicResource references in place. Must run on the UI
        // thread.
        var resources = Application.Current.Resources;
        resources["WindowBrush"] = Brush(dark ? "#1E1F24" : "#F4F6F8");
        resources["PanelBrush"] = Brush(dark ? "#2A2C33" : "#FFFFFF");
        resources["TextBrush"] = Brush(dark ? "#ECEFF4" : "#1F2328");
        resources["AccentBrush"] = Brush(dark ? "#4FA3FF" : "#0B6BCB");
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable and can be shared across threads.
        brush.Freeze();
        return brush;
    }
}
