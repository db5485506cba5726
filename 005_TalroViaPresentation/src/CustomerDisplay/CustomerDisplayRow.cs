using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// One item on the customer display: what the customer sees as it is
/// scanned and totalled.
/// </summary>
/// <remarks>
/// A kept item patched in place through <see cref="CopyFrom"/>, so the
/// list is not rebuilt from fresh row objects on every change.
/// <see cref="IsNewest"/> is a settable property rather than something
/// the UI derives.
/// </remarks>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CustomerDisplayRow : CustomerDisplayKeptItem<CustomerDisplayRow>
{
    private string _number = string.Empty;
    private string _name = string.Empty;
    private string _listQuantity = string.Empty;
    private string _detailQuantity = string.Empty;
    private string _discount = string.Empty;
    private string _discountLabelled = string.Empty;
    private string _tax = string.Empty;
    private string _amount = string.Empty;
    private string _initials = string.Empty;
    /// <summary>
    /// Starts on a named colour rather than empty, so a row never yet copied still has a tile
    /// colour to draw.
    /// </summary>
    private string _tileColour = "slate";
    private string _imageHash = string.Empty;
    private string _badge = string.Empty;
    private bool _isNewest;
    private bool _isMore;

    /// <summary>Position in the cart; -1 when the row has none.</summary>
    internal int Index { get; init; } = -1;

    public string Number { get => _number; internal set => Set(ref _number, value); }

    public string Name { get => _name; internal set => Set(ref _name, value); }

    /// <summary>The quantity shown in the list.</summary>
    public string ListQuantity
    { get => _listQuantity; internal set => Set(ref _listQuantity, value); }

    /// <summary>The detailed quantity, empty when there is none.</summary>
    public string DetailQuantity
    { get => _detailQuantity; internal set => Set(ref _detailQuantity, value, derived: nameof(HasDetailQuantity)); }

    /// <summary>The discount amount, empty without a discount.</summary>
    public string Discount { get => _discount; internal set => Set(ref _discount, value, derived: nameof(HasDiscount)); }

    /// <summary>
    /// The same discount carrying a label, meaningful only alongside
    /// <see cref="Discount"/>.
    /// </summary>
    public string DiscountLabelled
    { get => _discountLabelled; internal set => Set(ref _discountLabelled, value); }
    public string Tax { get => _tax; internal set => Set(ref _tax, value); }
    public string Amount { get => _amount; internal set => Set(ref _amount, value); }

    /// <summary>True for the row holding the newest line.</summary>
    public bool IsNewest { get => _isNewest; internal set => Set(ref _isNewest, value); }

    /// <summary>True for the single fold row standing for the rest of the order.</summary>
    public bool IsMore { get => _isMore; internal set => Set(ref _isMore, value, derived: nameof(IsLine)); }
    public bool IsLine => !IsMore;

    /// <summary>True exactly when <see cref="Discount"/> is non-empty.</summary>
    public bool HasDiscount => Discount.Length > 0;

    /// <summary>True exactly when <see cref="DetailQuantity"/> is non-empty.</summary>
    public bool HasDetailQuantity => DetailQuantity.Length > 0;

    /// <summary>The item's initials, shown in place of a picture.</summary>
    public string Initials { get => _initials; internal set => Set(ref _initials, value); }

    /// <summary>The name of the colour the item's placeholder tile is drawn in.</summary>
    public string TileColour { get => _tileColour; internal set => Set(ref _tileColour, value); }

    /// <summary>Identifies the item's picture.</summary>
    public string ImageHash { get => _imageHash; internal set => Set(ref _imageHash, value); }

    /// <summary>A badge shown with the row, empty when there is none.</summary>
    public string Badge { get => _badge; internal set => Set(ref _badge, value, derived: nameof(HasBadge)); }
    /// <summary>
    /// Notified from Badge's setter; reading it alone never raises anything.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>
    /// Each assignment goes through Set, so copying an identical row raises no notifications, and
    /// only the properties that changed are notified.
    /// </summary>
    internal override void CopyFrom(CustomerDisplayRow other)
    {
        // `Index` is position, not content.
        Number = other.Number;
        Name = other.Name;
        ListQuantity = other.ListQuantity;
        DetailQuantity = other.DetailQuantity;
        Discount = other.Discount;
        DiscountLabelled = other.DiscountLabelled;
        Tax = other.Tax;
        Amount = other.Amount;
        // IsNewest is copied like content, so the newest marker follows whatever row the source
        // marks.
        IsNewest = other.IsNewest;
        IsMore = other.IsMore;
        Initials = other.Initials;
        TileColour = other.TileColour;
        ImageHash = other.ImageHash;
        Badge = other.Badge;
    }
}
