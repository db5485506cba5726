namespace TalroVia.Presentation.Categories;

/// <summary>What a row of the categories table is: a category, the archived header, or an archived category.</summary>
public enum CategoryRowKind
{
    Category,
    ArchivedHeader,
    ArchivedCategory,
}
