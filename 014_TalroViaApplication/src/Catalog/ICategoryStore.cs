using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The catalogue's categories.</summary>
public interface ICategoryStore
{
    /// <summary>Every category, archived ones included.</summary>
    IReadOnlyList<Category> List();

    /// <summary>The category with the uid, null when there is none.</summary>
    Category? Find(Guid categoryUid);

    /// <summary>How many products sit in the category.</summary>
    int CountProductsIn(Guid categoryUid);

    /// <summary>Adds a new category.</summary>
    void Add(Category category);

    /// <summary>Saves an existing category.</summary>
    void Update(Category category);
}
