/*
 * Resolves six editor labels from the localiser once, in the constructor. The properties are
 * read-only, so a change of language needs a new instance; the categories view model builds one in
 * each Resolve.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Categories;

/// <summary>The categories page's editor words, resolved in the current language for the panels' bindings.</summary>
public sealed class CategoriesPageStrings
{
    public CategoriesPageStrings(ILocaliser localiser)
    {
        Archive = localiser.Text(CategoriesPageStringKeys.Archive);
        CancelHint = localiser.Text(CategoriesPageStringKeys.BrandCancels);
        SaveAndAddAnother = localiser.Text(CategoriesPageStringKeys.BrandSaveAnother);
        Save = localiser.Text(CategoriesPageStringKeys.BrandSave);
        BrandName = localiser.Text(CategoriesPageStringKeys.FieldName);
        BrandNameHint = localiser.Text(CategoriesPageStringKeys.BrandHint);
    }

    /// <summary>
    /// Each value is fixed at construction and raises no change notification.
    /// </summary>
    public string Archive { get; }
    public string CancelHint { get; }
    public string SaveAndAddAnother { get; }
    public string Save { get; }
    public string BrandName { get; }
    public string BrandNameHint { get; }
}
