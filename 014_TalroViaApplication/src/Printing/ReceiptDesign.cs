/*
 * Holds every receipt layout choice in one immutable record: style, content kind, logo, shop name,
 * which sale fields print, footer lines with per-line sizes, and a code block. Properties take
 * values only at construction, so variants come from object initializers or with-expressions.
 * DefaultsFor builds a starting design from the content kind. Classic is a fixed preset.
 * FooterSizeAt reads FooterSizes by the same index used for FooterMessages.
 */
#pragma warning disable 1591

using System.Collections.Generic;

namespace TalroVia.Application.Printing;

/// <summary>
/// The receipt's styling and which fields it shows — the printing design surface.
/// </summary>
public sealed record ReceiptDesign
{
    public ReceiptStyle Style { get; init; } = ReceiptStyle.Standard;

    /// <summary>
    /// Content has no initializer, so a design built without it carries the enum's default member
    /// rather than a chosen kind.
    /// </summary>
    public ReceiptContent Content { get; init; }

    public bool ShowLogo { get; init; } = true;

    public ReceiptLogoSize LogoSize { get; init; } = ReceiptLogoSize.Medium;

    public ReceiptAlignment LogoAlignment { get; init; } = ReceiptAlignment.Centre;

    public bool ShowName { get; init; } = true;

    public ReceiptNameFont NameFont { get; init; }

    public ReceiptTextFont TextFont
    {
        get;
        init;
    }
    
    public bool NameLarge
    {
        get;
        init;
    } = true;
    
    public bool NameBold
    {
        get;
        init;
    } = true;
    
    public string NameLine
    {
        get;
        init;
    } = string.Empty;
    
    public bool NameUrduOn
    {
        get;
        init;
    }
    
    public string NameUrdu
    {
        get;
        init;
    } = string.Empty;
    
    public bool ShowAddress
    {
        get;
        init;
    } = true;
    
    public bool ShowTaxNumbers
    {
        get;
        init;
    } = true;
    
    public bool ShowDrugLicence
    {
        get;
        init;
    } = true;
    
    public bool ShowCashier
    {
        get;
        init;
    } = true;
    
    public bool ShowCustomer
    {
        get;
        init;
    }
    
    public bool ShowPayments
    {
        get;
        init;
    } = true;
    
    public bool ShowTaxByRate
    {
        get;
        init;
    } = true;
    
    public bool ShowBatch
    {
        get;
        init;
    }
    
    public bool ShowSku
    {
        get;
        init;
    }
    
    public bool ShowImei
    {
        get;
        init;
    } = true;
    
    public bool ShowSerial
    {
        get;
        init;
    } = true;
    
    public bool ShowCondition
    {
        get;
        init;
    } = true;
    
    public bool ShowPta
    {
        get;
        init;
    } = true;
    
    public bool ShowCarrierLock
    {
        get;
        init;
    }
    
    public bool ShowFaults
    {
        get;
        init;
    }
    
    public bool ShowWarranty
    {
        get;
        init;
    }
    
    public bool ShowBarcode
    {
        get;
        init;
    }
    
    public bool ShowMrpSavings
    {
        get;
        init;
    } = true;
    
    public bool ShowDiscountColumn
    {
        get;
        init;
    }
    
    public ReceiptNameMode LongNames
    {
        get;
        init;
    } = ReceiptNameMode.Wrap;
    
    public bool ShowFooter
    {
        get;
        init;
    } = true;
    
    /// <summary>
    /// One entry per footer <i>line</i> in this language.
    /// Each entry may carry its own size (<see cref="FooterSizes"/>).
    /// </summary>
    public IReadOnlyList<string> FooterMessages
    {
        // FooterMessages has no initializer, so it is null unless set. Classic and any design from
        // DefaultsFor leave it null, so readers must handle null.
        get;
        init;
    }
    
    /// <summary>
    /// FooterSizes runs parallel to FooterMessages by index and may be shorter. Missing entries are
    /// filled in by FooterSizeAt, not stored.
    /// </summary>
    public IReadOnlyList<int> FooterSizes
    {
        get;
        init;
    } = [];
    
    /// <summary>The footer size for a given line; absent entries are Normal.</summary>
    public int FooterSizeAt(int index)
    {
        // An index below zero or past the end returns 1 before any indexing happens; stored values
        // pass through ReceiptTextSizes.Clamp. For example, with FooterSizes [3], index 0 gives
        // Clamp(3), while index 1 and index -1 both give 1.
        return (index < 0) || (index >= FooterSizes.Count) ? 1 : ReceiptTextSizes.Clamp(FooterSizes[index]);
    }

    /// <summary>
    /// One entry per footer URDU line (up to <see cref="MaximumUrduFooterLines"/>).
    /// </summary>
    public IReadOnlyList<string> FooterUrdu
    {
        // FooterUrdu starts empty, unlike FooterMessages. The record stores whatever list it is
        // given; MaximumUrduFooterLines is not applied here.
        get;
        init;
    } = [];
    
    public bool FooterCentred
    {
        get;
        init;
    } = true;
    
    public bool ShowCode
    {
        get;
        init;
    } = true;
    
    public ReceiptCodeKind CodeKind
    {
        get;
        init;
    }
    
    public ReceiptCodePlace CodePlace
    {
        get;
        init;
    }

    /// <summary>
    /// Up to this many footer lines per language.
    /// </summary>
    public const int MaximumFooterMessages = 6;
    
    /// <summary>Footer URDU lines a design may carry.</summary>
    public const int MaximumUrduFooterLines = 3;
    
    /// <summary>
    /// Properties not set here keep their declared defaults, so ShowLogo stays true. ShowTaxByRate,
    /// true by default, becomes false for every kind but Grocery. For Pharmacy, ShowBarcode is true
    /// while ShowSku, ShowWarranty and ShowTaxByRate are false. The customer and batch flags come
    /// from the ReceiptContents helpers.
    /// </summary>
    public static ReceiptDesign DefaultsFor(ReceiptStyle style, ReceiptContent content)
    {
        return new ReceiptDesign
        {
            Style = style,
            Content = content,
            ShowCustomer = ReceiptContents.StartsWithCustomer(content),
            ShowBatch = ReceiptContents.StartsWithBatch(content),
            ShowSku = content == ReceiptContent.Clothing,
            ShowWarranty = content == ReceiptContent.Mobile,
            ShowBarcode = (content == ReceiptContent.Grocery) || (content == ReceiptContent.Pharmacy),
            ShowTaxByRate = content == ReceiptContent.Grocery
        };
    }

    /// <summary>
    /// Classic is created once and shared. Its Style is Standard and its Content is left at the
    /// default; it shows the customer and sets LongNames to Auto instead of Wrap.
    /// </summary>
    public static ReceiptDesign Classic { get; } = new() { ShowCustomer = true, LongNames = ReceiptNameMode.Auto };
}
