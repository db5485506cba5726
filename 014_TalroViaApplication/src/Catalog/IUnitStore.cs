using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The units products are counted, weighed and sold in.</summary>
public interface IUnitStore
{
    /// <summary>The unit with the code, archived or not, null when there is none.</summary>
    UnitDefinition? Find(string code);

    /// <summary>Every unit, archived ones included.</summary>
    IReadOnlyList<UnitDefinition> List();

    /// <summary>How many products are counted in the unit with the code.</summary>
    int CountProductsUsing(string code);

    /// <summary>Adds a new unit.</summary>
    void Add(UnitDefinition unit);

    /// <summary>Saves an existing unit.</summary>
    void Update(UnitDefinition unit);
}
