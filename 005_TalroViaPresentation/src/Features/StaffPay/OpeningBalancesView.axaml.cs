/*
 * Code-behind that forwards the Cancel and Save button events to the OpeningBalancesViewModel in
 * its DataContext, and ignores them when no such model is set.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Loan Ledger: the one-time wizard that books each affiliate's opening
/// earned / paid / taken balance as an opening journal entry.</summary>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Avalonia owns and releases the window's child controls.")]
[EditionFeature(Feature.AffiliatePayouts)]
public sealed partial class OpeningBalancesView : UserControl
{
    public OpeningBalancesView() => InitializeComponent();

    /// <summary>
    /// Re-evaluated on every access, so it is null whenever DataContext holds any other type.
    /// </summary>
    private OpeningBalancesViewModel? Model => DataContext as OpeningBalancesViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // Reading Model once means the null check and the SaveAsync call use the same instance.
        var model = Model;
        // The handler does not await the save task; it passes it to PayViewTasks.Observe.
        if (model != null)
            PayViewTasks.Observe(model.SaveAsync());
    }
}
