/*
 * Immutable positional record that groups a device, display and validation flags, values from last
 * time and variant choices for one editor.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Callers may leave out the last two arguments, which gives CanCorrectCost false and LastSaleDay
/// null.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceFactsEditorSetup(
    DevicePassport Device,
    bool ShowsCost,
    bool ShowsPta,
    bool PriceRequired,
    bool RecordEveryFact,
    UnitFactsCopy LastTime,
    IReadOnlyList<DeviceVariantChoice> Variants,
    bool CanCorrectCost = false,
    DateOnly? LastSaleDay = null);
