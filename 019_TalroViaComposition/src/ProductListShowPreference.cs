using TalroVia.Application.Catalog;
using TalroVia.Persistence.Location;

namespace TalroVia.Composition;

/// <summary>
/// How the product list last showed its rows (all rows, grouped, main products only), kept as one
/// small text file in the data folder so the list opens the way it was left. A missing or
/// unreadable file reads as <see cref="ProductListShow.AllRows"/>.
/// </summary>
public static class ProductListShowPreference
{
    private const string FileName = "product-list-show.txt";

    /// <summary>The file in this machine's data folder (TALROVIA_DATA_FOLDER when set).</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetEnvironmentVariable("TALROVIA_DATA_FOLDER") is { Length: > 0 } folder
                ? folder
                : DataLocationResolver.DefaultFolder(),
            FileName);

    /// <summary>The stored choice, or all rows when none is stored or it cannot be read.</summary>
    public static ProductListShow Load(string path)
    {
        try
        {
            return File.Exists(path)
                && Enum.TryParse(File.ReadAllText(path).Trim(), out ProductListShow show)
                && Enum.IsDefined(show)
                ? show
                : ProductListShow.AllRows;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return ProductListShow.AllRows;
        }
    }

    /// <summary>Stores the choice; a folder that cannot be written leaves the old choice in place.</summary>
    public static void Save(string path, ProductListShow show)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, show.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
