/*
 * Lists, finds and saves tax groups and components; FindGroup's nullable result allows for no
 * group having the uid.
 */
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

public interface ITaxGroupStore
{
    IReadOnlyList<TaxGroup> ListGroups();
    IReadOnlyList<TaxComponent> ListComponents();
    TaxGroup? FindGroup(Guid uid);
    void SaveComponent(TaxComponent component);
    void SaveGroup(TaxGroup group);
}
