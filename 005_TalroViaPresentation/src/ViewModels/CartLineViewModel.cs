using System.ComponentModel;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the sale screen's cart: a line on the sale, the provisional row of a capture that
/// precedes its line, or a row the cart refused, with what the cashier needs to fix it.
/// Rows are rebound in place, so the list keeps its items while their values move.
/// </summary>
public sealed class CartLineViewModel : INotifyPropertyChanged
{
    private static readonly PropertyChangedEventArgs EveryProperty = new(string.Empty);

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    /// <summary>A row for a line on the sale.</summary>
    public CartLineViewModel(ILocaliser localiser, IValueFormatter formatter, ISalesCartLine line,
        bool isSelected, bool canPoint, SellingUnit? unit, PackLineFacts? pack)
        : this(localiser, formatter)
    {
        Bind(line, isSelected, canPoint, unit, pack);
    }

    /// <summary>A provisional or refused row: a description and a unit, no figures yet.</summary>
    public CartLineViewModel(ILocaliser localiser, IValueFormatter formatter, string description, string unitText)
        : this(localiser, formatter)
    {
        BindProvisional(description, unitText);
    }

    private CartLineViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.localiser = localiser;
        this.formatter = formatter;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; private set; } = string.Empty;
    public string Sku { get; private set; } = string.Empty;
    public Guid ProductUid { get; private set; }
    public string QuantityText { get; private set; } = string.Empty;
    public string UnitText { get; private set; } = string.Empty;
    public string UnitPriceText { get; private set; } = string.Empty;
    public string DiscountText { get; private set; } = string.Empty;
    public string TotalText { get; private set; } = string.Empty;
    public bool HasDiscount { get; private set; }
    public string PackSubline { get; private set; } = string.Empty;
    public string PackNote { get; private set; } = string.Empty;
    public bool HasPackText => PackSubline.Length > 0 || PackNote.Length > 0;

    /// <summary>The device panel under a device line: its code, condition, PTA, battery and warranty; null on other lines.</summary>
    public CartLineDeviceViewModel? Device { get; private set; }
    public bool IsSelected { get; private set; }
    public bool CanPoint { get; private set; }
    public bool HasNote { get; private set; }
    public bool HasStockWarning { get; private set; }
    public bool IsOtherItem { get; private set; }

    /// <summary>A capture's row that stands before its line exists.</summary>
    public bool IsProvisional { get; private set; }

    /// <summary>A row the cart refused; <see cref="Refused"/> says why.</summary>
    public bool IsRefused => Refused is not null;
    public RefusedRowFacts? Refused { get; private set; }

    public bool IsExchange { get; private set; }
    public bool IsFromSale { get; private set; }
    public string ExchangeBadge { get; private set; } = string.Empty;

    /// <summary>The row the last cart change touched.</summary>
    public bool IsRecent { get; private set; }

    /// <summary>The capture open on this row, if any.</summary>
    public CartCaptureKind Capture { get; private set; }
    public bool IsExpanded => Capture != CartCaptureKind.None;

    /// <summary>The screen that drives the capture open on this row.</summary>
    public SalesViewModel? Host { get; private set; }

    /// <summary>The shown values joined, so a rebind can tell whether anything moved.</summary>
    public string Fingerprint { get; private set; } = string.Empty;

    /// <summary>Rebinds the row to <paramref name="line"/>.</summary>
    public void Bind(ISalesCartLine line, bool isSelected, bool canPoint, SellingUnit? unit, PackLineFacts? pack)
    {
        ArgumentNullException.ThrowIfNull(line);
        Refused = null;
        IsProvisional = false;
        Name = line.ProductName;
        Sku = line.Sku;
        ProductUid = line.ProductUid;
        var inPack = pack is not null && line.Pack is not null;
        QuantityText = line.Quantity.IsSpecified ? PackQuantityText.Plain(formatter, line.Quantity, inPack) : string.Empty;
        UnitText = line.Pack is { } packed && pack is { } facts
            ? facts.Text.PillName(packed.UnitCode)
            : unit?.Abbreviation ?? string.Empty;
        UnitPriceText = formatter.Amount(line.UnitPrice);
        HasDiscount = !line.Discount.IsZero;
        DiscountText = HasDiscount ? formatter.Amount(line.Discount) : string.Empty;
        TotalText = formatter.Amount(line.LineTotal);
        PackSubline = line.Pack is { } subPack && pack is { } subFacts
            ? subFacts.Text.Subline(subPack, line.UnitPrice, subFacts.Rounding)
            : string.Empty;
        PackNote = line.Pack is { } notePack && pack is { } noteFacts ? noteFacts.Text.Note(notePack) : string.Empty;
        IsSelected = isSelected;
        CanPoint = canPoint;
        HasNote = line.HasNote;
        HasStockWarning = line.HasStockWarning;
        IsOtherItem = line.IsOtherItem;
        if (line.Device is { } device)
            (Device ??= new CartLineDeviceViewModel(localiser, formatter)).Bind(device, isSelected);
        else
            Device = null;
        Changed();
    }

    /// <summary>Rebinds the row as the provisional row of a capture.</summary>
    public void BindProvisional(string description, string unitText)
    {
        Clear();
        IsProvisional = true;
        Name = description ?? string.Empty;
        UnitText = unitText ?? string.Empty;
        Changed();
    }

    /// <summary>Rebinds the row as a refused row.</summary>
    public void BindRefused(in RefusedRowFacts facts)
    {
        Clear();
        Refused = facts;
        Name = facts.ProductName;
        Changed();
    }

    /// <summary>Tags the row for the exchange step.</summary>
    public void SetExchange(bool exchange, bool fromSale, string badge)
    {
        if (IsExchange == exchange && IsFromSale == fromSale && string.Equals(ExchangeBadge, badge, StringComparison.Ordinal)) return;
        IsExchange = exchange;
        IsFromSale = fromSale;
        ExchangeBadge = fromSale ? badge ?? string.Empty : string.Empty;
        PropertyChanged?.Invoke(this, EveryProperty);
    }

    /// <summary>Opens <paramref name="capture"/> on this row, or closes it with <see cref="CartCaptureKind.None"/>.</summary>
    public void Expand(CartCaptureKind capture, SalesViewModel host)
    {
        var nextHost = capture == CartCaptureKind.None ? null : host;
        if (Capture == capture && ReferenceEquals(Host, nextHost)) return;
        Capture = capture;
        Host = nextHost;
        PropertyChanged?.Invoke(this, EveryProperty);
    }

    /// <summary>Marks the row as the one the last cart change touched.</summary>
    public void MarkRecent(bool recent)
    {
        if (IsRecent == recent) return;
        IsRecent = recent;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecent)));
    }

    private void Clear()
    {
        Refused = null;
        IsProvisional = false;
        Name = string.Empty;
        Sku = string.Empty;
        ProductUid = Guid.Empty;
        QuantityText = string.Empty;
        UnitText = string.Empty;
        UnitPriceText = string.Empty;
        DiscountText = string.Empty;
        HasDiscount = false;
        TotalText = string.Empty;
        PackSubline = string.Empty;
        PackNote = string.Empty;
        IsSelected = false;
        CanPoint = false;
        HasNote = false;
        HasStockWarning = false;
        IsOtherItem = false;
        Device = null;
    }

    private void Changed()
    {
        Fingerprint = string.Join('\u001F', Name, Sku, QuantityText, UnitText, UnitPriceText, DiscountText, TotalText,
            PackSubline, PackNote, Device?.Code ?? string.Empty, IsSelected ? "1" : "0", HasNote ? "1" : "0", HasStockWarning ? "1" : "0",
            IsProvisional ? "1" : "0", Refused?.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            Refused?.Detail ?? string.Empty);
        PropertyChanged?.Invoke(this, EveryProperty);
    }
}
