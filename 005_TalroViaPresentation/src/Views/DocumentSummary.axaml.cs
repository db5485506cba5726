using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A finance-style totals card for a sale, purchase or quote: the itemised
/// breakdown as label / value rows (deductions coloured via the accent),
/// a rule, and a hierarchical total below it.
/// </summary>
public sealed partial class DocumentSummary : UserControl
{
    /// <summary>
    /// Null is accepted and is the default; the summary's row list then shows no rows while the
    /// rule and total still render.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<DocumentSummaryRow>?> RowsProperty =
        AvaloniaProperty.Register<DocumentSummary, IReadOnlyList<DocumentSummaryRow>?>(nameof(Rows));

    /// <summary>
    /// Bound by element name from the markup, so renaming the property or the control's x:Name
    /// breaks that binding.
    /// </summary>
    public static readonly StyledProperty<string?> TotalLabelProperty =
        AvaloniaProperty.Register<DocumentSummary, string?>(nameof(TotalLabel));

    public static readonly StyledProperty<string?> TotalTextProperty =
        AvaloniaProperty.Register<DocumentSummary, string?>(nameof(TotalText));

    /// <summary>
    /// InitializeComponent must run before any property is read, because it creates the named root
    /// the bindings resolve against.
    /// </summary>
    public DocumentSummary()
    {
        InitializeComponent();
    }

    public IReadOnlyList<DocumentSummaryRow>? Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    /// <summary>"Total (incl. VAT)" for a sale, "Total" for a purchase/quote.</summary>
    public string? TotalLabel
    {
        get => GetValue(TotalLabelProperty);
        set => SetValue(TotalLabelProperty, value);
    }

    /// <summary>The final, formatted total figure shown large.</summary>
    public string? TotalText
    {
        get => GetValue(TotalTextProperty);
        set => SetValue(TotalTextProperty, value);
    }
}
