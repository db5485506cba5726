using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The device's cover in one row each, for the wizard to show and ask across.
/// <para>
/// <paramref name="Asked"/> is the device's cover with nothing asked — its seeded lines, else any free
/// text the tenant still put on the device. One of those, never both: the operator never enters the
/// same cover twice. <paramref name="AlsoGivenAtSale"/> is the shop's plain warranty — which the labour
/// wizard gives the device unasked — shown once, labelled "also given at sale", and asked for only by
/// unticking it off rather than shown twice. <paramref name="Startable"/> is the cover that can be
/// started at intake; <c>null</c> when there is none.
/// </para>
/// </summary>
[EditionFeature(Feature.UntenanteBusinessUnit)]
public sealed record DeviceWarrantyAsk(IReadOnlyList<WarrantyCover> Asked,
    IReadOnlyList<WarrantyCover> AlsoGivenAtSale, IReadOnlyList<WarrantyCover> Startable = null)
{
    /// <summary>Whether there's any device cover to ask about; if not, the intake needs no cover step.</summary>
    public bool AsksAnything => Asked.Count > 0;

    /// <summary>The cover that can be started at intake, never <c>null</c>.</summary>
    public IReadOnlyList<WarrantyCover> StartableAtIntake => Startable ?? Array.Empty<WarrantyCover>();

    /// <summary>
    /// Whether any cover can be started at intake; if not, the operator isn't prompted for a start date.
    /// </summary>
    public bool AsksStart => StartableAtIntake.Count > 0;

    /// <summary>Whether the only asked cover is the plain shop brand.</summary>
    public bool AsksPlainBrand => Asked.Count == 1 && DeviceWarranty.IsBrandKey(Asked[0].Name);
}
