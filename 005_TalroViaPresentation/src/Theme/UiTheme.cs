using Avalonia.Styling;

namespace TalroVia.Presentation.Theme;

/// <summary>
/// The look chosen on this computer: the word "dark" or "light", kept in a small file of its own
/// rather than in shared settings, so one till's choice never reaches another.
/// </summary>
public static class UiTheme
{
    /// <summary>The look used when nothing has been chosen, or the file can't be read.</summary>
    public const string Light = "light";

    /// <summary>The other look the appearance page offers.</summary>
    public const string Dark = "dark";

    /// <summary>
    /// Where the choice is kept unless a caller points elsewhere: this computer's local
    /// application data, under the product's own folder.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "TalroVia",
        "theme.txt");

    /// <summary>
    /// The look recorded at <paramref name="path"/>: "dark" when the file says so, otherwise
    /// "light", including when the file is missing or unreadable.
    /// </summary>
    public static string Load(string path)
    {
        try
        {
            return File.Exists(path)
                && string.Equals(File.ReadAllText(path).Trim(), Dark, StringComparison.OrdinalIgnoreCase)
                ? Dark
                : Light;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Light;
        }
    }

    /// <summary>
    /// Records <paramref name="theme"/> ("dark" or "light") at <paramref name="path"/>; false when
    /// the word is neither or the file can't be written.
    /// </summary>
    public static bool Save(string path, string theme)
    {
        if (!string.Equals(theme, Dark, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(theme, Light, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
            {
                Directory.CreateDirectory(folder);
            }

            File.WriteAllText(path, theme.ToLowerInvariant());
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The Avalonia variant a recorded look stands for.</summary>
    public static ThemeVariant VariantOf(string theme) =>
        string.Equals(theme, Dark, StringComparison.OrdinalIgnoreCase) ? ThemeVariant.Dark : ThemeVariant.Light;
}
