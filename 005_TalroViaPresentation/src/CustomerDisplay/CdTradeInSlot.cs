using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Catalog;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// One trade-in in the customer's kept set. The item being sold has a <see cref="CdBasketRow"/>;
/// the budget the customer is putting toward it is this. The trade-in's own valuation — what it is
/// worth — is not here; it is arithmetic over what is kept, and the customer is shown the result
/// (<see cref="CustomerDisplayViewState.CreditTotal"/>, <see cref="CustomerDisplayViewState.MissingTotal"/>)
/// rather than each figure.
/// </summary>
/// <remarks>
/// This is <b>not</b> a slot of the item. Putting a basket row next to the bar in its slot was
/// designed first, and it is wrong: trade-ins are kept, so the screen shows several, and they are
/// not a basket — none of them counts, none of them is totalled, and one of them may be nothing but a
/// condition with no model. Mixing them with the basket taught the customer a rule about one of them
/// (that its price is next to it) and the opposite about the others.
/// </remarks>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed class CdTradeInSlot : CustomerDisplayKeptItem<CdTradeInSlot>
{
    // Backing fields only. Only the display module writes these; nothing outside it can change what
    // the customer is shown.
    private string _heading = string.Empty;
    /// <summary>
    /// Every string field starts empty rather than null, so the Length checks in SetWith and the
    /// KindGlyph setter hold before anything is assigned.
    /// </summary>
    private string _name = string.Empty;
    private string _variant = string.Empty;
    private string _kindText = string.Empty;
    private string _kindGlyph = string.Empty;
    private string _conditionText = string.Empty;
    private string _imeiText = string.Empty;
    private string _initials = string.Empty;
    /// <summary>
    /// A slot that is never given a colour still paints on a named palette entry rather than on
    /// nothing.
    /// </summary>
    private string _tileColour = "slate";
    private string _imageHash = string.Empty;

    private bool _isShown;
    private bool _hasVariant;
    /// <summary>
    /// Null until a glyph is set, and null again whenever the glyph goes back to empty; the
    /// template binds this directly.
    /// </summary>
    private Geometry _kindGeometry;
    private IProductImageSource _images;
    private bool _hasKind;
    private bool _hasCondition;
    private bool _hasImei;
    private double _pictureSize;
    private double _nameSize;
    private double _variantSize;
    private double _chipSize;
    private double _headingSize;

    /// <summary>Whether the cart holds a trade-in in this slot. A slot is between sales as readily as the basket is.</summary>
    public bool IsShown
    {
        get => _isShown;
        internal set => Set(ref _isShown, value);
    }

    /// <summary>The trade-in's heading line.</summary>
    public string Heading
    {
        get => _heading;
        internal set => Set(ref _heading, value);
    }

    /// <summary>The trade-in's own name: what the customer handed over.</summary>
    public string Name
    {
        get => _name;
        internal set => Set(ref _name, value);
    }

    /// <summary>Everything about the trade-in's form other than its name, already joined: these are <b>one line, because they are one thought</b> — a 64GB variant in good condition is a single statement about what came in.</summary>
    public string Variant
    {
        get => _variant;
        internal set => SetWith(ref _variant, value, ref _hasVariant, nameof(Variant));
    }

    /// <summary>Whether there is a variant line at all. Read by the template so the variant is not an empty placeholder.</summary>
    public bool HasVariant => _hasVariant;

    /// <summary>The kind's own name, for the row's chip.</summary>
    public string KindText
    {
        get => _kindText;
        internal set => SetWith(ref _kindText, value, ref _hasKind, nameof(KindText));
    }

    /// <summary>The SVG path data of the kind's glyph. Empty for a kind that has none.</summary>
    public string KindGlyph
    {
        get => _kindGlyph;
        internal set
        {
            if (string.Equals(_kindGlyph, value, StringComparison.Ordinal))
                return;
            _kindGlyph = value;
            // Parsed once per distinct path across every slot through the shared cache, so
            // refilling slots between sales never reparses a glyph already seen. An empty path
            // parses to nothing and leaves the geometry null.
            _kindGeometry = value.Length == 0 ? null : Geometries.GetOrAdd(value, Geometry.Parse);
            // Both names are raised because the template binds the parsed geometry, which changes
            // exactly when the path does.
            Raise(nameof(KindGlyph));
            Raise(nameof(KindGeometry));
        }
    }

    /// <summary>The glyph, parsed: what the template binds, so it never parses one.</summary>
    public Geometry KindGeometry => _kindGeometry;

    /// <summary>The trade-in's photograph: the shared, caching, off-the-UI source. <see langword="null"/> where it has none.</summary>
    public IProductImageSource Images
    {
        get => _images;
        // No equality check here, so assigning the same source again still raises the change.
        internal set { _images = value; Raise(nameof(Images)); }
    }

    /// <summary>The diameter of the disc when there is no photograph: the letters at the type ramp's tile size.</summary>
    public double DiscSize => _headingSize * 1.45;

    /// <summary>Whether there is a kind line at all: a kind with none has nothing to show.</summary>
    public bool HasKind => _hasKind;

    /// <summary>The trade-in's condition, as the admitted terms put it.</summary>
    public string ConditionText
    {
        get => _conditionText;
        internal set => SetWith(ref _conditionText, value, ref _hasCondition, nameof(ConditionText));
    }

    /// <summary>Whether there is a condition to show.</summary>
    public bool HasCondition => _hasCondition;

    /// <summary>The IMEI/serial of the device presented as trade-in — only where the device has one.</summary>
    public string ImeiText
    {
        get => _imeiText;
        internal set => SetWith(ref _imeiText, value, ref _hasImei, nameof(ImeiText));
    }

    /// <summary>Whether there is an identifier at all: the slot says nothing where the till said none.</summary>
    public bool HasImei => _hasImei;

    /// <summary>Up to two initials: where there is no photograph, the monogram the catalogue uses, on the tile colour chosen for this trade-in.</summary>
    public string Initials
    {
        get => _initials;
        // The null third argument stands where the other setters pass a paired flag name, because
        // these three values drive no Has flag.
        internal set => Set(ref _initials, value, null);
    }

    /// <summary>The tile background: a named colour from a fixed palette, never a free-form value — the screen is a customer display, and whatever it is told is drawn out loud.</summary>
    public string TileColour
    {
        get => _tileColour;
        internal set => Set(ref _tileColour, value, null);
    }

    /// <summary>The photograph's content hash: the image source turns it into a picture off the UI thread, and an unchanged hash is a cache hit.</summary>
    public string ImageHash
    {
        get => _imageHash;
        internal set => Set(ref _imageHash, value, null);
    }

    /// <summary>The diameter of the photograph: <c>0</c> when the slot has none.</summary>
    public double PictureSize
    {
        get => _pictureSize;
        // A photograph size of 0 means there is no photograph, and ShowsPicture is worked out from
        // that.
        internal set => SetSize(ref _pictureSize, value);
    }

    /// <summary>Whether there is a photograph at all. The picture reserves no space where it has none, so the line reads as the generic above its variant rather than being pushed to one side with an empty square on the left.</summary>
    public bool ShowsPicture => _pictureSize > 0;

    /// <summary>Height: the trade-in's name.</summary>
    public double NameSize
    {
        get => _nameSize;
        internal set => SetSize(ref _nameSize, value);
    }

    /// <summary>Height: the variant line.</summary>
    public double VariantSize
    {
        get => _variantSize;
        internal set => SetSize(ref _variantSize, value);
    }

    /// <summary>Height: the kind chip.</summary>
    public double ChipSize
    {
        get => _chipSize;
        internal set => SetSize(ref _chipSize, value);
    }

    /// <summary>Height of the heading and, at <c>HeadingSize × 1.45</c>, the disc that stands for a trade-in which was never photographed.</summary>
    public double HeadingSize
    {
        get => _headingSize;
        internal set => SetSize(ref _headingSize, value);
    }

    /// <summary>
    /// Goes through the setters rather than the fields, so each change is raised and the Has flags
    /// and derived sizes follow; unchanged values stay quiet.
    /// </summary>
    internal override void CopyFrom(CdTradeInSlot other)
    {
        IsShown = other.IsShown;
        Heading = other.Heading;
        Name = other.Name;
        Variant = other.Variant;
        KindText = other.KindText;
        KindGlyph = other.KindGlyph;
        ConditionText = other.ConditionText;
        ImeiText = other.ImeiText;
        Initials = other.Initials;
        TileColour = other.TileColour;
        // Images is not copied: the image source belongs to the slot, and only the hash that
        // selects the picture moves across.
        ImageHash = other.ImageHash;
        PictureSize = other.PictureSize;
        NameSize = other.NameSize;
        VariantSize = other.VariantSize;
        ChipSize = other.ChipSize;
        HeadingSize = other.HeadingSize;
    }

    // -------------------------------------------------------------------------------------- infrastructure

    // A value that is also a flag the template binds, set in one place: the flag is written before the
    // change is raised, so a listener reading it sees the new value.
    private void SetWith(ref string field, string value, ref bool flag,
        [CallerMemberName] string? name = null)
    {
        // Empty means absent; a value of only spaces still counts as present.
        var has = value.Length > 0;
        flag = has;
        // The paired flag name is picked from the calling property; any caller not named in the
        // list falls through to HasVariant, so a new flagged property needs its own arm here.
        Set(ref field, value, name is "KindText" ? nameof(HasKind)
            : name is "ConditionText" ? nameof(HasCondition)
            : name is "ImeiText" ? nameof(HasImei)
            : nameof(HasVariant), name);
    }

    private void SetSize(ref double field, double value,
        [CallerMemberName] string? name = null)
    {
        // Differences under a hundredth are taken as no change, so layout passes that wobble the
        // size by rounding do not ripple out as change notifications.
        if (Math.Abs(field - value) < 0.01)
            return;
        field = value;
        Raise(name);
        // The derived members have no setters of their own, so they are raised here whenever the
        // size they read from changes.
        if (string.Equals(name, nameof(PictureSize), StringComparison.Ordinal))
            Raise(nameof(ShowsPicture));
        else if (string.Equals(name, nameof(HeadingSize), StringComparison.Ordinal))
            Raise(nameof(DiscSize));
    }

    /// <summary>
    /// Static and concurrent because it is shared by every slot on whatever thread sets a glyph;
    /// entries are never removed, so it grows with each distinct glyph path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Geometry> Geometries =
        new(StringComparer.Ordinal);
}
