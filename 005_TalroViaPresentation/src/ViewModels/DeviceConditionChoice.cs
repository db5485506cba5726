/*
 * Pairs a device condition with a name, which its text conversion returns instead of record
 * syntax.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.SerializedStock)]
public sealed record DeviceConditionChoice(DeviceCondition Value, string Name)
{
    public override string ToString() => Name;
}
