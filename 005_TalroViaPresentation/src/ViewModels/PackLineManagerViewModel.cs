/*
 * Holds one pack-size line as the page edits it: the typed unit, holds, barcode and price strings,
 * the sell and buy switches, and the messages the owner writes into it. Each public setter turns
 * null into an empty string, ignores a value equal to the current one, and then calls the edited
 * callback. The setters raise no change notice themselves. The internal Seed methods write the
 * same fields without the callback, so loading a saved line does not count as an edit. After
 * seeding, the owner has to call the matching Notify method before the screen shows the values.
 * Resolve does nothing here: every label and message arrives through internal setters, and
 * AnnounceDisplay republishes them.
 */
using System.Collections.ObjectModel;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A unit a pack line can hold, as the holds choice carries it.
/// </summary>
public sealed record PackHoldsChoice(Guid Key, string Name);

/// <summary>
/// One pack-size line as the page edits it: the strings exactly as
/// typed, the issues it carries, and the messages it shows.
/// </summary>
public sealed class PackRowViewModel : LocalisedViewModel
{
    /// <summary>
    /// Called after every real change made through a public setter, with this row as the argument.
    /// The Seed methods never call it, and the constructor rejects a null callback.
    /// </summary>
    private readonly Action<PackRowViewModel> edited;
    private string unitCode = string.Empty;
    private PackHoldsChoice? holdsOf;
    private PickerOption? unitOption;
    private string holdsText = string.Empty;
    /// <summary>
    /// Set by the HoldsText and HoldsOf setters and by TouchHolds, and cleared only by SeedHolds.
    /// It therefore tells a holds value the user changed from one that was loaded.
    /// </summary>
    private bool holdsTouched;
    private string barcodeText = string.Empty;
    private string priceText = string.Empty;
    private bool isSold = true;
    private bool isBought = true;

    /// <summary>
    /// These are the names AnnounceDisplay raises change notices for. A display property left off
    /// this list is not refreshed by that call. The typed values, such as HoldsText or BarcodeText,
    /// are absent and have their own Notify methods.
    /// </summary>
    private static readonly string[] DisplayProperties =
    [
        nameof(Factor), nameof(Issue),
        nameof(ResultText), nameof(ResultIsError), nameof(ResultIsPlain), nameof(HoldsInvalid),
        nameof(UnitError), nameof(HasUnitError), nameof(PriceError), nameof(HasPriceError),
        nameof(SaveError), nameof(HasSaveError),
        nameof(PriceSub), nameof(HasPriceSub), nameof(PriceWarning), nameof(HasPriceWarning),
        nameof(PricePlaceholder),
        nameof(SuggestionLine), nameof(OffersSuggestion), nameof(UseSuggestionLabel),
        nameof(CanUseSuggestion),
        nameof(RemoveLabel),
        nameof(UnitName), nameof(HoldsName), nameof(HoldsOfName), nameof(BarcodeName),
        nameof(PriceName), nameof(SellName), nameof(BuyName),
        nameof(LockTip), nameof(BarcodePlaceholder), nameof(BarcodeTip),
        nameof(PendingLabel), nameof(ArchiveMarkText), nameof(UndoLabel), nameof(OpenHolderLabel),
        nameof(OffersOpenHolder), nameof(IsLocked), nameof(IsLockPending),
        nameof(IsContentReadOnly), nameof(IsContentEditable),
        nameof(BarcodeError), nameof(HasBarcodeError),
    ];

    internal string UnitOptionsKey { get; set; } = string.Empty;

    public IReadOnlyList<PickerOption> UnitOptions { get; internal set; } = [];

    public ObservableCollection<PackHoldsChoice> HoldsChoices { get; } = [];

    public string StagedBarcode { get; internal set; } = string.Empty;

    public string SavedBarcode { get; internal set; } = string.Empty;

    public string BarcodeError { get; internal set; } = string.Empty;

    public string ResultText { get; internal set; } = string.Empty;
    public string UnitError { get; internal set; } = string.Empty;
    public string PriceError { get; internal set; } = string.Empty;
    public string SaveError { get; internal set; } = string.Empty;
    public string PriceSub { get; internal set; } = string.Empty;
    public string PriceWarning { get; internal set; } = string.Empty;
    public string PricePlaceholder { get; internal set; } = string.Empty;
    public string SuggestionLine { get; internal set; } = string.Empty;
    public string UseSuggestionLabel { get; internal set; } = string.Empty;
    public string RemoveLabel { get; internal set; } = string.Empty;
    public string UnitName { get; internal set; } = string.Empty;
    public string HoldsName { get; internal set; } = string.Empty;
    public string HoldsOfName { get; internal set; } = string.Empty;
    public string BarcodeName { get; internal set; } = string.Empty;
    public string PriceName { get; internal set; } = string.Empty;
    public string SellName { get; internal set; } = string.Empty;
    public string BuyName { get; internal set; } = string.Empty;
    public string BarcodePlaceholder { get; internal set; } = string.Empty;
    public string BarcodeTip { get; internal set; } = string.Empty;
    public string LockTip { get; internal set; } = string.Empty;
    public string PendingLabel { get; internal set; } = string.Empty;
    public string ArchiveMarkText { get; internal set; } = string.Empty;
    public string UndoLabel { get; internal set; } = string.Empty;
    public string OpenHolderLabel { get; internal set; } = string.Empty;

    internal string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// A null saved level makes this a staged line that has never been saved. A non-null one makes
    /// it a saved line, and IsSaved and IsStaged are always opposites.
    /// </summary>
    internal PackRowViewModel(Guid rowId, PackLevel? saved, Action<PackRowViewModel> edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        RowId = rowId;
        Saved = saved;
        this.edited = edited;
    }

    public Guid RowId { get; }

    public PackLevel? Saved { get; }

    public bool IsSaved => Saved is not null;
    public bool IsStaged => Saved is null;
    public bool IsRestoring { get; internal set; }

    public bool IsMarkedArchived { get; internal set; }

    internal bool HoldsTouched => holdsTouched;

    public string UnitCode
    {
        get => unitCode;
        set
        {
            // The ordinal comparison counts a change of case as an edit. Setting the same text
            // again, as a binding echo would, triggers no callback.
            var normalised = value ?? string.Empty;
            if (string.Equals(unitCode, normalised, StringComparison.Ordinal))
            {
                return;
            }

            unitCode = normalised;
            edited(this);
        }
    }

    public PickerOption? UnitOption
    {
        get => unitOption;
        set
        {
            // The option is stored even when its key matches the current code. Picking another
            // option with the same key therefore changes UnitOption without calling edited.
            unitOption = value;
            // A null option or a key that is not a string yields an empty code. The code then goes
            // through the UnitCode setter, so its duplicate check decides whether edited runs.
            UnitCode = value?.Key as string ?? string.Empty;
        }
    }

    internal PackRowViewModel? ConflictWith { get; set; }

    public PackRowIssue? UnitIssue { get; internal set; }

    public PackRowIssue? HoldsIssue { get; internal set; }

    public PackRowIssue? PriceIssue { get; internal set; }

    public string HoldsText
    {
        get => holdsText;
        set
        {
            var normalised = value ?? string.Empty;
            if (string.Equals(holdsText, normalised, StringComparison.Ordinal))
            {
                return;
            }

            holdsText = normalised;
            holdsTouched = true;
            edited(this);
        }
    }

    public PackHoldsChoice? HoldsOf
    {
        get => holdsOf;
        set
        {
            // PackHoldsChoice is a record, so two choices are equal when both Key and Name match,
            // even if they are different instances.
            if (Equals(holdsOf, value))
            {
                return;
            }

            holdsOf = value;
            holdsTouched = true;
            edited(this);
        }
    }

    public string BarcodeText
    {
        get => barcodeText;
        set
        {
            var normalised = value ?? string.Empty;
            if (string.Equals(barcodeText, normalised, StringComparison.Ordinal))
            {
                return;
            }

            barcodeText = normalised;
            // The error and the conflicting holder described the previous text, so both are
            // cleared as soon as the barcode changes.
            BarcodeError = string.Empty;
            BarcodeHolderUid = null;
            edited(this);
        }
    }

    /// <summary>
    /// Once a barcode has been saved, the field stays read-only, whatever the staged value is.
    /// </summary>
    public bool IsBarcodeReadOnly => SavedBarcode.Length > 0;

    /// <summary>
    /// A barcode is pending when it is staged but not yet saved. For example, a staged code with an
    /// empty saved code gives true, and if both are set it gives false.
    /// </summary>
    public bool IsBarcodePending => StagedBarcode.Length > 0 && SavedBarcode.Length == 0;

    /// <summary>
    /// The holder of the barcode this line typed, when another one
    /// already holds it.
    /// </summary>
    public Guid? BarcodeHolderUid { get; internal set; }

    public bool HasBarcodeError => BarcodeError.Length > 0;

    public string PriceText
    {
        get => priceText;
        set
        {
            var normalised = value ?? string.Empty;
            if (string.Equals(priceText, normalised, StringComparison.Ordinal))
            {
                return;
            }

            priceText = normalised;
            edited(this);
        }
    }

    public bool IsSold
    {
        get => isSold;
        set
        {
            if (isSold == value)
            {
                return;
            }

            isSold = value;
            edited(this);
        }
    }

    public bool IsBought
    {
        get => isBought;
        set
        {
            if (isBought == value)
            {
                return;
            }

            isBought = value;
            edited(this);
        }
    }

    public bool IsLocked { get; internal set; }

    public bool IsLockPending { get; internal set; }

    /// <summary>
    /// The lock, standing or pending, holds every field of a saved
    /// line; a line that never saved is always editable.
    /// </summary>
    public bool IsContentReadOnly => IsSaved && (IsLocked || IsLockPending);

    public bool IsContentEditable => !IsContentReadOnly;

    /// <summary>Units per holding unit, once the page has worked the pair out.</summary>
    public long? Factor { get; internal set; }

    public PackRowIssue? Issue { get; internal set; }

    /// <summary>Whether the result line is rendered as a problem.</summary>
    public bool ResultIsError { get; internal set; }

    public bool HoldsInvalid { get; internal set; }

    public bool ResultIsPlain => !ResultIsError;

    public bool HasUnitError => UnitError.Length > 0;

    public bool HasPriceError => PriceError.Length > 0;

    public bool HasSaveError => SaveError.Length > 0;

    public bool HasPriceSub => PriceSub.Length > 0;

    public bool HasPriceWarning => PriceWarning.Length > 0;

    public bool OffersSuggestion => SuggestionLine.Length > 0;

    public bool CanUseSuggestion { get; internal set; }

    /// <summary>
    /// Both conditions must hold. A known holder that cannot be opened from this page offers no
    /// link.
    /// </summary>
    public bool OffersOpenHolder => BarcodeHolderUid is not null && CanOpenHolder;

    /// <summary>Whether the barcode's holder can be opened from here.</summary>
    internal bool CanOpenHolder { get; set; }

    /// <summary>Staged and restoring rows wear the editable tint.</summary>
    public bool IsTinted => IsStaged || IsRestoring;

    /// <summary>
    /// A saved line that is not being restored is removed only by saving, while staged lines are
    /// not. For example, IsSaved true with IsRestoring false gives true.
    /// </summary>
    public bool RemovesBySaving => IsSaved && !IsRestoring;

    public bool IsArchiveMarked => IsMarkedArchived;

    public bool IsLive => !IsMarkedArchived;

    internal void TouchHolds() => holdsTouched = true;

    /// <summary>
    /// Loads the holds pair as untouched, so a value read from storage is not mistaken for user
    /// input. NotifyHolds has to follow for the screen to update.
    /// </summary>
    internal void SeedHolds(string text, PackHoldsChoice? of)
    {
        holdsText = text;
        holdsOf = of;
        holdsTouched = false;
    }

    /// <summary>
    /// Unlike SeedHolds, this replaces only the holds unit and keeps the current touched state.
    /// </summary>
    internal void SeedHoldsOf(PackHoldsChoice? of) => holdsOf = of;

    internal void NotifyHolds()
    {
        Notify(nameof(HoldsText));
        Notify(nameof(HoldsOf));
    }

    internal void NotifyUnitOption() => Notify(nameof(UnitOption));

    /// <summary>
    /// Writes the code and option straight to the fields, skipping the UnitCode setter and its
    /// callback. NotifyUnitOption then shows the option.
    /// </summary>
    internal void SeedUnit(string code, PickerOption? option)
    {
        unitCode = code;
        unitOption = option;
    }

    internal void SeedPrice(string text) => priceText = text;

    internal void SeedBarcode(string text) => barcodeText = text;

    internal void SeedSwitches(bool sold, bool bought)
    {
        isSold = sold;
        isBought = bought;
    }

    // Every derived message reads the current culture at the moment it
    // renders, so after a language switch the message has to be
    // recomputed and told to the screen.
    internal void AnnounceDisplay()
    {
        foreach (var name in DisplayProperties)
        {
            Notify(name);
        }
    }

    /// <summary>
    /// An empty property name is the INotifyPropertyChanged convention for saying that every
    /// property may have changed.
    /// </summary>
    internal void AnnounceAll() => Notify(string.Empty);

    internal void NotifyUnitOptions() => Notify(nameof(UnitOptions));

    internal void NotifyBarcode()
    {
        Notify(nameof(BarcodeText));
        Notify(nameof(StagedBarcode));
        Notify(nameof(SavedBarcode));
        Notify(nameof(IsBarcodeReadOnly));
        Notify(nameof(IsBarcodePending));
        Notify(nameof(BarcodeError));
        Notify(nameof(HasBarcodeError));
        Notify(nameof(OffersOpenHolder));
    }

    internal void NotifyMarks()
    {
        Notify(nameof(IsMarkedArchived));
        Notify(nameof(IsArchiveMarked));
        Notify(nameof(IsLive));
        Notify(nameof(IsRestoring));
        Notify(nameof(IsTinted));
        Notify(nameof(RemovesBySaving));
    }

    /// <summary>
    /// Left empty because this row computes no localised text itself. The owner assigns the
    /// messages and calls AnnounceDisplay after a language switch.
    /// </summary>
    protected override void Resolve()
    {
    }
}
