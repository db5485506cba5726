using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The catalogue's brands.</summary>
public interface IBrandStore
{
    /// <summary>Every brand, archived ones included.</summary>
    IReadOnlyList<Brand> List();

    /// <summary>The brand with the uid, null when there is none.</summary>
    Brand? Find(Guid brandUid);

    /// <summary>Adds a new brand.</summary>
    void Add(Brand brand);

    /// <summary>Saves an existing brand.</summary>
    void Update(Brand brand);
}
