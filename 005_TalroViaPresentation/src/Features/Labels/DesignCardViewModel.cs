/*
 * Holds one library card, built either from a design with its paper stock or from an older
 * template; both constructors fill the same name, size, corner and timestamp values. Whether the
 * card is for a template is read back from Template being non-null, and that gates editing,
 * duplicating, renaming and category use. The mutable state is the default flag, selection, open
 * menu, drawn picture and unavailable sentence, changed only through SetDefault, ShowDrawing and
 * the two setters, each raising notifications for the properties derived from it. Meta and the
 * localised texts are rebuilt from the words service on every read.
 */
namespace TalroVia.Presentation.Features.Labels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// One card in the library's middle column: a live sample of a design at
/// its exact proportions, and the handful of words that say what it is.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class DesignCardViewModel : LocalisedViewModel
{
    readonly DesignsWords words;
    readonly IReadOnlyList<string> usedFor;
    /// <summary>
    /// Copied from the design or template; Meta shows an edited date only when this is above zero.
    /// </summary>
    readonly long updatedAtUtc;
    /// <summary>
    /// True only for a design whose stock kind is Custom; the template constructor leaves it false,
    /// so Meta never adds the custom-size words for a template.
    /// </summary>
    readonly bool isYourSize;

    bool isDefault;
    LabelPicturePlan? picture;
    bool isSelected;
    bool isMenuOpen;
    string unavailable = string.Empty;

    public DesignCardViewModel(
        DesignsWords words,
        LabelDesign design,
        LabelStock stock,
        bool isDefault,
        IReadOnlyList<string> usedFor)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(usedFor);

        this.words = words;
        this.usedFor = usedFor;
        this.isDefault = isDefault;

        Design = design;
        Stock = stock;
        Uid = design.Uid;
        Name = design.Name;
        WidthMicrometres = stock.WidthMicrometres;
        HeightMicrometres = stock.HeightMicrometres;
        CornerMicrometres = stock.CornerMicrometres;
        updatedAtUtc = design.UpdatedAtUtc;
        isYourSize = stock.Kind == LabelStockKind.Custom;
    }

    /// <summary>
    /// The card for an older-style template still in use somewhere.
    /// </summary>
    public DesignCardViewModel(
        DesignsWords words,
        LabelTemplate template,
        bool isDefault,
        IReadOnlyList<string> usedFor)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(usedFor);

        this.words = words;
        this.usedFor = usedFor;
        this.isDefault = isDefault;

        Template = template;
        Uid = template.Uid;
        Name = template.Name;
        WidthMicrometres = template.WidthMicrometres;
        HeightMicrometres = template.HeightMicrometres;
        // A template gives no corner, so the card takes a fixed 1500 micrometres, which
        // CornerMillimetres reads as 1.5.
        CornerMicrometres = 1500;
        updatedAtUtc = template.UpdatedAtUtc;
    }

    /// <summary>The design, or <c>null</c> for an older template.</summary>
    public LabelDesign? Design { get; }

    /// <summary>The old template kept for the places still using it, or <c>null</c>.</summary>
    public LabelTemplate? Template { get; }

    public LabelStock Stock { get; }

    public Guid Uid { get; }

    public string Name { get; }

    public int WidthMicrometres { get; }

    public int HeightMicrometres { get; }

    public int CornerMicrometres { get; }

    /// <summary>
    /// Integer micrometres divided by 1000d give fractional millimetres, for example 38000 becomes
    /// 38.0 and 1500 becomes 1.5.
    /// </summary>
    public double PaperWidthMillimetres => WidthMicrometres / 1000d;

    public double PaperHeightMillimetres => HeightMicrometres / 1000d;

    public double CornerMillimetres => CornerMicrometres / 1000d;

    /// <summary>
    /// Width and height in micrometres, a key for grouping by exact size.
    /// </summary>
    public string SizeKey =>
        WidthMicrometres.ToString(CultureInfo.InvariantCulture) + "x" +
        HeightMicrometres.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the template constructor sets Template, so this is what tells the two card kinds apart.
    /// </summary>
    public bool IsOlder => Template is not null;

    public bool CanEdit => !IsOlder;

    public bool CanDuplicate => !IsOlder;

    public bool CanRename => !IsOlder;

    public bool CanUseForCategories => !IsOlder;

    /// <summary>
    /// Read from the mutable flag, so SetDefault must notify this alongside IsDefault.
    /// </summary>
    public bool CanMakeDefault => !isDefault;

    public bool IsDefault => isDefault;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            Notify(nameof(IsSelected));
        }
    }

    public bool IsMenuOpen
    {
        get => isMenuOpen;
        set
        {
            if (isMenuOpen == value)
            {
                return;
            }

            isMenuOpen = value;
            Notify(nameof(IsMenuOpen));
        }
    }

    /// <summary>The live sample, or <c>null</c> while it is being drawn.</summary>
    public LabelPicturePlan? Picture => picture;

    public bool HasPicture => picture is not null;

    /// <summary>
    /// The plain sentence shown on a sample that could not be made.
    /// </summary>
    public string Unavailable => unavailable;

    public bool HasUnavailable => unavailable.Length > 0;

    public string DefaultPill => words.Text(BarcodeLabelsDesignsStringKeys.CardDefault);

    /// <summary>
    /// With no categories the text is empty; otherwise the names are joined with ", ", so Tea and
    /// Rice become "Tea, Rice" in the categories placeholder.
    /// </summary>
    public string UsedForText => usedFor.Count == 0
        ? string.Empty
        : words.Text(
            BarcodeLabelsDesignsStringKeys.CardUsedFor,
            ("categories", string.Join(", ", usedFor)));

    public bool HasUsedFor => usedFor.Count > 0;

    public string OlderPill => words.Text(BarcodeLabelsDesignsStringKeys.CardOlder);

    public string OlderNote => words.Text(BarcodeLabelsDesignsStringKeys.CardOlderNote);

    /// <summary>
    /// The small words under the name: the format's name when it differs
    /// from the design's, its size, whether it is a custom size, and when
    /// it last changed.
    /// </summary>
    public string Meta
    {
        get
        {
            var facts = new List<string>();

            if (Design is { } design)
            {
                // The format's name is added only when the words service returns one and it
                // differs, ignoring case, from the card's name, so a design named after its format
                // does not repeat it.
                string? format = words.FormatName(design.Format);
                if (format is not null &&
                    !string.Equals(format, Name, StringComparison.OrdinalIgnoreCase))
                {
                    facts.Add(format);
                }
            }

            // The size is the one fact always present, so Meta is never empty.
            facts.Add(words.SizeMm(WidthMicrometres, HeightMicrometres));

            if (isYourSize)
            {
                facts.Add(words.Text(BarcodeLabelsDesignsStringKeys.CardYourSize));
            }

            if (updatedAtUtc > 0)
            {
                // The stored value is divided by 1000 and the quotient read as Unix milliseconds
                // before formatting as a date.
                facts.Add(words.Text(
                    BarcodeLabelsDesignsStringKeys.CardEdited,
                    ("date", words.Formatter.DateOf(
                        DateTimeOffset.FromUnixTimeMilliseconds(updatedAtUtc / 1000)))));
            }

            return DesignsWords.Join(facts);
        }
    }

    public string MoreName =>
        words.Text(BarcodeLabelsDesignsStringKeys.CardMore, ("name", Name));

    public string MenuEdit => words.Text(BarcodeLabelsDesignsStringKeys.MenuEdit);

    public string MenuDuplicate => words.Text(BarcodeLabelsDesignsStringKeys.MenuDuplicate);

    public string MenuRename => words.Text(BarcodeLabelsDesignsStringKeys.MenuRename);

    public string MenuMakeDefault => words.Text(BarcodeLabelsDesignsStringKeys.MenuMakeDefault);

    public string MenuUseForCategories =>
        words.Text(BarcodeLabelsDesignsStringKeys.MenuUseForCategories);

    public string MenuArchive => words.Text(BarcodeLabelsDesignsStringKeys.MenuArchive);

    public void ShowDrawing(LabelPicturePlan? drawing, string? reason)
    {
        picture = drawing;
        // The reason is kept only when no drawing came back; a null reason then gives empty text
        // and HasUnavailable false, and a successful drawing clears any earlier reason.
        unavailable = drawing is null ? reason ?? string.Empty : string.Empty;

        // HasPicture and HasUnavailable derive from the two fields just set, so all four names are
        // raised together.
        Notify(nameof(Picture));
        Notify(nameof(HasPicture));
        Notify(nameof(Unavailable));
        Notify(nameof(HasUnavailable));
    }

    public void SetDefault(bool value)
    {
        // Returning early keeps an unchanged value from raising IsDefault and CanMakeDefault
        // again.
        if (isDefault == value)
        {
            return;
        }

        isDefault = value;
        Notify(nameof(IsDefault));
        Notify(nameof(CanMakeDefault));
    }

    /// <summary>
    /// Nothing to rebuild here: every localised text is fetched from the words service each time
    /// its property is read.
    /// </summary>
    protected override void Resolve()
    {
    }
}
