using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One sized variant in the <see cref="VariantGridViewModel">grid</see>.</summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantGridRowViewModel : LocalisedViewModel
{
  private readonly Action changed;

  private int extraBarcodes;
  private bool barcodeKnown;
  private bool canGiveBarcode;
  private bool barcodeStaged;
  private bool isSelected;
  private Func<string, string>? priceMrpJudge;
  private string barcode = string.Empty;
  private string barcodeText = string.Empty;
  private string sku = string.Empty;
  private string price = string.Empty;
  private string cost = string.Empty;
  private string minPrice = string.Empty;
  private string minimum = string.Empty;
  private string reorderPoint = string.Empty;
  private string reorderQuantity = string.Empty;
  private string adjustment = string.Empty;

  /// <summary>The coordinate that names each level on this variant, in the shape's level order.</summary>
  internal IReadOnlyList<VariantCoordinate> Coordinates { get; set; } = [];

  /// <summary>The on-hand stock of this size as a quantity. Null when it is not known.</summary>
  internal Quantity? OnHandQuantity { get; set; }

  /// <summary>What is on this variant's shelf, shown beside the typed figure.</summary>
  public string OnHand { get; internal set; } = string.Empty;

  /// <summary>What it was loaded at, so a click-through without a keystroke counts for nothing.</summary>
  internal string LoadedPrice { get; set; } = string.Empty;
  internal string LoadedCost { get; set; } = string.Empty;
  internal string LoadedMinPrice { get; set; } = string.Empty;
  internal string LoadedSku { get; set; } = string.Empty;
  internal string LoadedLevelCells { get; set; } = string.Empty;
  internal ReplenishmentLevels LoadedLevels { get; set; }

  /// <summary>
  /// The change callback is required up front because every setter calls it.
  /// </summary>
  public VariantGridRowViewModel(Product variant, Action changed)
  {
    ArgumentNullException.ThrowIfNull(variant);
    ArgumentNullException.ThrowIfNull(changed);

    Variant = variant;
    this.changed = changed;
    Resolve();
  }

  public Product Variant { get; }
  public Guid Uid => Variant.Uid;
  public string Name => Variant.Name;
  /// <summary>
  /// Any state other than Active counts as archived.
  /// </summary>
  public bool IsArchived => Variant.State is not ProductState.Active;

  public string Sku
  {
    get => sku;
    set => Set(ref sku, value);
  }

  public string Price
  {
    get => price;
    set
    {
      // The MRP message is raised after the price is stored, so the judge is asked about the new
      // figure.
      Set(ref price, value);
      Notify(nameof(PriceMrpMessage));
      Notify(nameof(HasPriceMrpMessage));
    }
  }

  /// <summary>Asked whenever the price changes, to judge the typed figure against the MRP.</summary>
  internal void UseMrpJudge(Func<string, string> judge) => this.priceMrpJudge = judge;

  /// <summary>What the MRP rule says about the typed price, offered beside the price box. Empty while
  /// the price still reads as it was loaded.</summary>
  public string PriceMrpMessage
    => priceMrpJudge is not null && !SameFigure(price, LoadedPrice) ? priceMrpJudge(price) : string.Empty;

  /// <summary>Reduces this size's typed figure to what the rules compare, so 1,000 and 1000 are the
  /// same answer.</summary>
  internal Func<string, string>? NumberKey { get; set; }

  /// <summary>
  /// Without a NumberKey the text is compared as typed, so 1,000 and 1000 count as different
  /// figures. A null text is read as empty either way.
  /// </summary>
  private string KeyOf(string text)
    => NumberKey is null ? text ?? string.Empty : NumberKey(text ?? string.Empty);

  /// <summary>Whether two figures are the figure, however each one reads.</summary>
  private bool SameFigure(string typed, string loaded)
    => string.Equals(KeyOf(typed), KeyOf(loaded), StringComparison.Ordinal);

  /// <summary>Whether the price still reads as it was loaded, so a spreadsheet that retypes it whole
  /// does not put a change in the audit trail that nobody made.</summary>
  internal bool PriceIsAsLoaded => SameFigure(price, LoadedPrice);

  /// <summary>
  /// This re-runs the judge on every read, so the judge is asked once per binding that reads it.
  /// </summary>
  public bool HasPriceMrpMessage => PriceMrpMessage.Length > 0;

  public string Cost
  {
    get => cost;
    set => Set(ref cost, value);
  }

  /// <summary>The lowest price this size may be sold at.</summary>
  public string MinPrice
  {
    get => minPrice;
    set => Set(ref minPrice, value);
  }

  /// <summary>The level at which this size runs out.</summary>
  public string Minimum
  {
    get => minimum;
    set => Set(ref minimum, value);
  }

  /// <summary>The level at which this size is reordered.</summary>
  public string ReorderPoint
  {
    get => reorderPoint;
    set => Set(ref reorderPoint, value);
  }

  /// <summary>What an order for this size is for.</summary>
  public string ReorderQuantity
  {
    get => reorderQuantity;
    set => Set(ref reorderQuantity, value);
  }

  /// <summary>The barcode this size carries. Empty until one is issued.</summary>
  public string BarcodeText
  {
    get => barcodeText;
    set
    {
      var clean = value ?? string.Empty;
      // An equal value returns before the change callback, so setting the same code twice does not
      // mark the row changed.
      if (string.Equals(barcodeText, clean, StringComparison.Ordinal)) return;
      barcodeText = clean;
      NotifyBarcode();
      // The change callback runs last, after the notifications, so whatever it reads sees the new
      // text.
      changed();
    }
  }

  /// <summary>The barcode that was loaded, so the grid can be told apart from a type-through of it.</summary>
  internal string LoadedBarcode => barcode;

  /// <summary>The codes this size already carries beyond <see cref="BarcodeText">the one shown</see>,
  /// in `+2`, and empty where there are none.</summary>
  public string BarcodeExtra
    => extraBarcodes > 0 ? "+" + extraBarcodes.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

  public bool HasExtraBarcodes => extraBarcodes > 0;

  /// <summary>Whether the size has a barcode, changed from the one it loaded. Absent and still absent
  /// is not a change, so a grid without barcodes means nothing.</summary>
  public bool HasBarcodeChanged
    => barcodeKnown && !string.Equals(barcodeText.Trim(), barcode, StringComparison.Ordinal);

  /// <summary>Whether this save gives the size its first barcode through a staged generate.</summary>
  public bool WillIssueBarcode
    => barcodeStaged && barcode.Length == 0 && barcodeText.Trim().Length == 0;

  /// <summary>Whether this size carries no barcode at all and none is staged for it.</summary>
  public bool ShowsNoBarcode
    => barcodeKnown && barcode.Length == 0 && barcodeText.Trim().Length == 0 && !barcodeStaged;

  /// <summary>
  /// The give action appears only where there is no code, none is staged, and the size can be
  /// written to.
  /// </summary>
  public bool ShowsGiveBarcode => ShowsNoBarcode && canGiveBarcode;

  /// <summary>What the box reads before a barcode is typed: whether one will be given at save, or the
  /// prompt to type one.</summary>
  public string BarcodePlaceholder
    => Words is null ? string.Empty : WillIssueBarcode ? Words.BarcodeOnSave : Words.BarcodeType;

  /// <summary>Whether the barcode may be typed here.</summary>
  public bool CanEditBarcode => barcodeKnown && canGiveBarcode;

  /// <summary>The words this row's box speaks, handed down by whoever built it.</summary>
  public VariantTabWords? Words { get; private set; }

  /// <summary>Given the words, speaks them in the box.</summary>
  internal void SetWords(VariantTabWords words)
  {
    // Handing the same words object over again is a no-op, so rebuilding the grid raises no extra
    // notifications.
    if (ReferenceEquals(Words, words)) return;
    Words = words;
    Notify(nameof(Words));
    Notify(nameof(BarcodePlaceholder));
  }

  /// <summary>Given the size's barcode, what else it carries, and whether there is anywhere to put one.</summary>
  internal void SetBarcode(string code, int extra, bool canWrite)
  {
    var clean = code ?? string.Empty;
    // A box that still reads the loaded code follows the new one, and so does a row that has no
    // code yet. A box the person has typed away from keeps what they typed.
    var followed = !barcodeKnown || string.Equals(barcodeText, barcode, StringComparison.Ordinal);
    barcode = clean;
    // A negative count is held at zero, so BarcodeExtra never reads "+-1".
    extraBarcodes = Math.Max(0, extra);
    barcodeKnown = true;
    canGiveBarcode = canWrite;
    // Only a box that followed the old code takes the new one. Otherwise a reload would wipe a
    // code that is being typed.
    if (followed) barcodeText = clean;
    NotifyBarcode();
  }

  /// <summary>Given whether this size is to receive the barcode its own generate will give it.</summary>
  internal void SetBarcodeStaged(bool staged)
  {
    // Only a real flip of the flag notifies.
    if (barcodeStaged == staged) return;
    barcodeStaged = staged;
    NotifyBarcode();
  }

  private void NotifyBarcode()
  {
    Notify(nameof(BarcodeText));
    Notify(nameof(BarcodeExtra));
    Notify(nameof(HasExtraBarcodes));
    Notify(nameof(HasBarcodeChanged));
    Notify(nameof(WillIssueBarcode));
    Notify(nameof(ShowsNoBarcode));
    Notify(nameof(ShowsGiveBarcode));
    Notify(nameof(BarcodePlaceholder));
    Notify(nameof(CanEditBarcode));
  }

  /// <summary>The rule a quantity here answers to, built once for the whole grid.</summary>
  public IInputRule? QuantityRule { get; internal set; }

  public string Adjustment
  {
    get => adjustment;
    set => Set(ref adjustment, value);
  }

  public bool IsSelected
  {
    get => isSelected;
    set => Set(ref isSelected, value);
  }

  /// <summary>Whether anything here would differ from what was loaded.</summary>
  public bool HasChanged => !SameFigure(Price, LoadedPrice)
    || !SameFigure(Cost, LoadedCost)
    || !SameFigure(MinPrice, LoadedMinPrice)
    || !string.Equals(Sku, LoadedSku, StringComparison.Ordinal)
    || !string.Equals(LevelCells, LoadedLevelCells, StringComparison.Ordinal);

  /// <summary>
  /// The three level figures are joined into one string with the unit separator, so one ordinal
  /// compare covers all of them. The separator keeps 1|23 apart from 12|3.
  /// </summary>
  internal string LevelCells
    => string.Join('\u001F', KeyOf(Minimum), KeyOf(ReorderPoint), KeyOf(ReorderQuantity));

  /// <summary>Whether the person gets to see the purchase cost at all.</summary>
  public bool ShowsCost { get; internal set; }

  /// <summary>Whether the reorder levels show on this screen at all.</summary>
  public bool ShowsLevels { get; internal set; }

  protected override void Resolve()
  {
    // Nothing to speak: the grid owns the template, not the rows.
  }

  private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
  {
    // An equal value returns early and raises neither the notification nor the change callback.
    // Re-binding the same text therefore never marks the row as changed.
    if (EqualityComparer<T>.Default.Equals(field, value)) return;
    field = value;
    Notify(propertyName);
    changed();
  }
}
