namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using System.ComponentModel;
using TalroVia.Core.Editions;

/// <summary>
/// One row of the drawn suggestion list - name, brand, price, accessibility
/// text, a per-row visit target, and the visibility/highlight flags, each
/// carrying its own change notify. One instance exists per pool slot, made
/// once and re-filled in place as suggestions move around, so redrawing the list allocates no new rows.
/// </summary>
[EditionFeature(Feature.BulkImportGrid)]
public sealed class BulkCreateSuggestionRow : INotifyPropertyChanged
{
    private bool isVisible;
    private bool isHighlighted;
    private string name = string.Empty;
    private string brand = string.Empty;
    private string priceText = string.Empty;
    private string accessibleName = string.Empty;
    private string disabledReason = string.Empty;

    public BulkCreateSuggestionRow(int index) => Index = index;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index { get; }
    public string Name => this.name;
    public string Brand => this.brand;
    public bool HasBrand => this.brand.Length > 0;
    public string PriceText => this.priceText;
    public string AccessibleName => this.accessibleName;

    // The place a visit of this row makes current: the row's own index
    // unless Fill was given another place
    public int Place { get; private set; }

    // Why the candidate cannot be fetched; empty when it is fetchable.
    // Read by the drawn row's disabled look and the reason line under the
    // list
    public string DisabledReason => this.disabledReason;
    public bool IsDisabled => this.disabledReason.Length > 0;

    public bool IsVisible => this.isVisible;
    public bool IsHighlighted => this.isHighlighted;

    internal void Fill(string newName, string newBrand, string newPriceText,
        string newAccessibleName, int place = -1, string newDisabledReason = "")
    {
        this.name = newName;
        this.brand = newBrand;
        this.priceText = newPriceText;
        this.accessibleName = newAccessibleName;
        this.disabledReason = newDisabledReason;
        // A negative place, the default, sends a visit to the row's own index, so row 3 filled
        // without a place visits 3.
        this.Place = place < 0 ? this.Index : place;
        this.isVisible = true;
        this.isHighlighted = false;
        // An empty property name tells bindings that every property may have changed, so one raise
        // covers all the new fields.
        this.Raise(string.Empty);
    }

    // Zeroes the row and raises only for what changed - a reset that
    // always raised would rebuild every row's wrappers each time
    internal void Clear()
    {
        // A row already hidden and unhighlighted raises nothing, so clearing the idle pool slots
        // costs no rebinding.
        if (!this.isVisible && !this.isHighlighted)
        {
            return;
        }

        this.isVisible = false;
        this.isHighlighted = false;
        this.Raise(nameof(IsVisible));
        this.Raise(nameof(IsHighlighted));
    }

    internal void SetHighlighted(bool value)
    {
        if (this.isHighlighted == value)
        {
            return;
        }

        this.isHighlighted = value;
        this.Raise(nameof(IsHighlighted));
    }

    private void Raise(string property) =>
        this.PropertyChanged?.Invoke(
            this, new PropertyChangedEventArgs(property));
}
