/*
 * Keeps the zoom on a fixed list of steps, multiplies it by Base for the applied scale, and
 * persists it as invariant-culture text in a per-user file.
 */
using System.Globalization;
using System.Text.Json;

namespace TalroVia.Presentation.Views;

/// <summary>Display zoom applied on top of a fixed base scale.</summary>
public static class UiZoom
{
    public const double Base = 0.85, Maximum = 1.75, Default = 1.0;
    public static IReadOnlyList<double> Steps { get; } = [0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75];
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeZo", "TalroVia", "ui-zoom.txt");
    /// <summary>
    /// Zoom 1.5 gives 0.85 × 1.5 = 1.275.
    /// </summary>
    public static double Scale(double zoom) => Base * zoom;
    public static double Step(double current, int direction)
    {
        var nearest = 0;
        // Ties keep the lower index; 1.2 picks 1.25, which is 0.05 away versus 0.1 for 1.1.
        for (var index = 1; index < Steps.Count; index++) if (Math.Abs(Steps[index] - current) < Math.Abs(Steps[nearest] - current)) nearest = index;
        // Only the sign counts: zero returns the nearest step, and steps past either end stay
        // there.
        var target = Math.Clamp(nearest + Math.Sign(direction), 0, Steps.Count - 1);
        return Steps[target];
    }
    public static double Load(string path)
    {
        try
        {
            // Values above Maximum up to 2.0 are capped, so "2" loads as 1.75; anything else gives
            // Default.
            if (File.Exists(path) && double.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom)
                && (Steps.Contains(zoom) || (zoom > Maximum && zoom <= 2.0))) return Math.Min(zoom, Maximum);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return Default;
    }
    public static void Save(string path, double zoom)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, zoom.ToString("0.##", CultureInfo.InvariantCulture)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
