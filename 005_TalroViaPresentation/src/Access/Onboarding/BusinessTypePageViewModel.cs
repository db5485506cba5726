using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// The business-type step: the screen's tiles. Chosen one at a time — a business has one kind — and the
/// choice fills the next step's preview; continuing is refused until one is chosen
/// (<c>DisabledReason</c>).
/// </summary>
public sealed class BusinessTypePageViewModel : AccessPageViewModel
{
    private BusinessTypeTile? _selected;
    private bool _refused;
    private IReadOnlyList<BusinessTypeTile> _tiles = System.Array.Empty<BusinessTypeTile>();

    /// <summary>The business-type page over <paramref name="flow"/>.</summary>
    /// <param name="flow">The core that owns the draft and the step order.</param>
    /// <param name="localiser">The UI localiser.</param>
    public BusinessTypePageViewModel(IAccessSetupFlow flow, ILocaliser localiser)
        : base(flow, localiser)
    {
        // Resolve must run before the draft's choice is matched, since the lookup searches the
        // tiles it builds; a kind that is now coming soon, or absent from the tiles, leaves
        // nothing selected.
        Resolve();
        var chosen = Flow.Current.BusinessType;
        // This assigns the field directly rather than going through Selected, because nothing is
        // bound to the page yet and no refusal can be showing.
        _selected = chosen is null ? null : _tiles.FirstOrDefault(tile => tile.Type == chosen && tile.IsAvailable);
    }

    /// <inheritdoc />
    public override int CurrentStep => 2;

    /// <summary>The step's heading.</summary>
    public string Heading => Text(AccessOnboardingStringKeys.TypeHeading);

    /// <summary>The lede under it.</summary>
    public string Lede => Text(AccessOnboardingStringKeys.TypeLede);

    /// <summary>The tiles, in catalogue order.</summary>
    public IReadOnlyList<BusinessTypeTile> Tiles => _tiles;

    /// <summary>The chosen tile; selecting an unavailable one is ignored.</summary>
    public BusinessTypeTile? Selected
    {
        get => _selected;
        set
        {
            // A coming-soon tile is dropped here rather than disabled in the view alone, so a
            // binding or keyboard path cannot select it. Null is still accepted and clears the
            // choice.
            if (value is { IsAvailable: false }) return;

            // Re-selecting the same tile would otherwise clear a refusal the owner has not acted
            // on.
            if (_selected != value)
            {
                _selected = value;
                // A new choice answers the earlier refusal, so its message goes away before the
                // preview and Continue state are raised.
                ClearRefusal();
                // Every property derived from the choice is raised here because none of them keeps
                // its own state; leaving one out would show a stale preview or Continue state.
                Notify(nameof(Selected));
                Notify(nameof(PresetHeading));
                Notify(nameof(PresetLines));
                Notify(nameof(HasPresetLines));
                Notify(nameof(CanContinue));
                Notify(nameof(DisabledReason));
            }
        }
    }

    /// <summary>"What [name] starts with" — the preview's heading; empty before a tile is chosen.</summary>
    public string PresetHeading => _selected is null
        ? string.Empty
        : Text(AccessOnboardingStringKeys.TypePresetHeading, ("type", _selected.Name));

    /// <summary>The chosen type's one-line answers, in the preset's order.</summary>
    public IReadOnlyList<string> PresetLines => _selected is null
        ? System.Array.Empty<string>()
        : new List<string>(
            BusinessTypePresetLines.For(_selected.Type)
                .Select(line => Text(BusinessTypePresetText.KeyFor(line), BusinessTypePresetText.Arguments(line))));

    /// <summary>The control line printed above the answers.</summary>
    public string PresetPrompt => Text(AccessOnboardingStringKeys.TypePresetPrompt);

    /// <summary>True once a tile is chosen — the preview shows only then.</summary>
    public bool HasPresetLines => PresetLines.Count > 0;

    /// <summary>The refusal's line once an attempt to continue came back refused; empty otherwise.</summary>
    public string RefusalMessage => _refused
        ? Text(AccessFinishingStringKeys.FieldRefused)
        : string.Empty;

    /// <summary>True while the last attempt to continue came back refused.</summary>
    public bool HasRefusal => _refused;

    /// <summary>Shows the refusal a finish left behind (<c>AccessFlowRefused.StepRevisited</c>).</summary>
    public void ShowServerRefusal()
    {
        // A finish can send the owner back to this step, and this only raises the message; the
        // next change of tile clears it.
        _refused = true;
        Notify(nameof(RefusalMessage));
        Notify(nameof(HasRefusal));
    }

    /// <summary>True once a tile is chosen.</summary>
    public bool CanContinue => _selected is not null;

    /// <summary>"Choose a kind of shop to continue" while nothing is chosen — shown, not hidden.</summary>
    public string DisabledReason =>
        CanContinue ? string.Empty : Text(AccessOnboardingStringKeys.TypeChooseFirst);

    /// <summary>
    /// Only raises change notifications when a refusal was actually showing, so an ordinary
    /// selection stays quiet.
    /// </summary>
    private void ClearRefusal()
    {
        if (_refused)
        {
            _refused = false;
            Notify(nameof(RefusalMessage));
            Notify(nameof(HasRefusal));
        }
    }

    /// <summary>
    /// Records the chosen type; the core fills the preset preview. Refused with nothing chosen.
    /// </summary>
    /// <returns>Whether the flow accepted it.</returns>
    public bool Continue()
    {
        // Without a choice there is no event to send; the view shows DisabledReason instead.
        if (_selected is null) return false;
        // The flow decides whether the choice stands; the page keeps its own selection either way.
        return Apply(new AccessFlowEvent.BusinessTypeChosen(_selected.Type)).Accepted;
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // The base class reloads the localiser first, so every Text call below reads the current
        // language.
        base.Resolve();
        // The chosen type is captured before the tiles are rebuilt, because the new tile records
        // replace the old ones and the old selection would no longer match any of them.
        var chosen = _selected?.Type;
        _tiles =
        [
            Tile(AccessBusinessType.GroceryGeneral, FluentIcons.Common.Symbol.AppGeneric,
                AccessOnboardingStringKeys.TypeGrocery, AccessOnboardingStringKeys.TypeGroceryLine),
            Tile(AccessBusinessType.Supermarket, FluentIcons.Common.Symbol.Cart,
                AccessOnboardingStringKeys.TypeSupermarket, AccessOnboardingStringKeys.TypeSupermarketLine),
            Tile(AccessBusinessType.Bakery, FluentIcons.Common.Symbol.FoodCake,
                AccessOnboardingStringKeys.TypeBakery, AccessOnboardingStringKeys.TypeBakeryLine),
            Tile(AccessBusinessType.Pharmacy, FluentIcons.Common.Symbol.Stethoscope,
                AccessOnboardingStringKeys.TypePharmacy, AccessOnboardingStringKeys.TypePharmacyLine),
            Tile(AccessBusinessType.Cosmetics, FluentIcons.Common.Symbol.HeartCircle,
                AccessOnboardingStringKeys.TypeCosmetics, AccessOnboardingStringKeys.TypeCosmeticsLine),
            Tile(AccessBusinessType.ClothingFootwear, FluentIcons.Common.Symbol.ShoppingBag,
                AccessOnboardingStringKeys.TypeClothing, AccessOnboardingStringKeys.TypeClothingLine),
            Tile(AccessBusinessType.Shoes, FluentIcons.Common.Symbol.Shirt,
                AccessOnboardingStringKeys.TypeShoes, AccessOnboardingStringKeys.TypeShoesLine),
            Tile(AccessBusinessType.Stationery, FluentIcons.Common.Symbol.Notepad,
                AccessOnboardingStringKeys.TypeStationery, AccessOnboardingStringKeys.TypeStationeryLine),
            Tile(AccessBusinessType.MobilesElectronics, FluentIcons.Common.Symbol.Phone,
                AccessOnboardingStringKeys.TypeMobiles, AccessOnboardingStringKeys.TypeMobilesLine),
            Tile(AccessBusinessType.Computers, FluentIcons.Common.Symbol.Laptop,
                AccessOnboardingStringKeys.TypeComputers, AccessOnboardingStringKeys.TypeComputersLine),
            Tile(AccessBusinessType.Appliances, FluentIcons.Common.Symbol.Heart,
                AccessOnboardingStringKeys.TypeAppliances, AccessOnboardingStringKeys.TypeAppliancesLine),
            Tile(AccessBusinessType.Other, FluentIcons.Common.Symbol.MoreHorizontal,
                AccessOnboardingStringKeys.TypeOther, AccessOnboardingStringKeys.TypeOtherLine),
            Tile(AccessBusinessType.RestaurantCafe, FluentIcons.Common.Symbol.DrinkCoffee,
                AccessOnboardingStringKeys.TypeRestaurant, AccessOnboardingStringKeys.TypeRestaurantLine),
            Tile(AccessBusinessType.WholesaleDistribution, FluentIcons.Common.Symbol.Group,
                AccessOnboardingStringKeys.TypeWholesale, AccessOnboardingStringKeys.TypeWholesaleLine),
            Tile(AccessBusinessType.Services, FluentIcons.Common.Symbol.Toolbox,
                AccessOnboardingStringKeys.TypeServices, AccessOnboardingStringKeys.TypeServicesLine),
        ];
        // The selection is matched again against the rebuilt tiles so that it follows the new
        // language. No notification is raised here.
        _selected = chosen is null ? null : _tiles.FirstOrDefault(tile => tile.Type == chosen && tile.IsAvailable);
    }

    /// <summary>
    /// A coming-soon kind keeps its name and icon but shows the coming-soon line in place of its
    /// description, and it is built unavailable so that Selected refuses it.
    /// </summary>
    private BusinessTypeTile Tile(
        AccessBusinessType type,
        FluentIcons.Common.Symbol glyph,
        ResourceKey name,
        ResourceKey line) =>
        AccessBusinessTypes.IsComingSoon(type)
            ? new BusinessTypeTile(
                type,
                glyph,
                Text(name),
                Text(AccessOnboardingStringKeys.TypeComingSoon),
                IsAvailable: false)
            : new BusinessTypeTile(type, glyph, Text(name), Text(line), IsAvailable: true);
}
