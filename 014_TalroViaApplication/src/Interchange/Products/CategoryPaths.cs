using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

// One rendering and one comparison key for category paths.
[EditionFeature(Feature.PluginInterchange)]
internal static class CategoryPaths
{
    /// <summary>
    /// Display form, with a spaced '&gt;' between segments.
    /// </summary>
    internal static string Join(System.Collections.Generic.IEnumerable<string> segments) =>
        string.Join(" > ", segments);

    /// <summary>
    /// Comparison form: each segment is folded and joined with a bare '&gt;', so spacing and folded
    /// differences do not split one category into two.
    /// </summary>
    internal static string KeyOf(System.Collections.Generic.IEnumerable<string> segments) =>
        string.Join(
            '>',
            System.Linq.Enumerable.Select(segments, ImportText.Fold));

    // Reuses the cell cleaner's run collapse; empty segments are skipped.
    internal static System.Collections.Generic.List<string> Split(string path)
    {
        var segments = new System.Collections.Generic.List<string>();
        // Unlike CategoryCell, empty segments are skipped silently, so "A >> B" yields two
        // segments.
        foreach (var raw in path.Split('>'))
        {
            var text = CellParser.CollapseSpaces(raw);
            if (text.Length > 0) segments.Add(text);
        }

        return segments;
    }
}
