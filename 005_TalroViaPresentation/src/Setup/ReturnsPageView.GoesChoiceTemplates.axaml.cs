/*
 * Builds the code-only Avalonia item templates for the returns page, plus the ordered list of
 * statuses for the line-status picker. A return-destination row puts three small coloured dots in
 * one Panel, followed by a text label. Bindings to the view model's boolean flags decide which
 * dots are visible. The dot colours come from brush resources looked up by key. Reason rows use
 * the same template-factory pattern.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.Setup;

public sealed partial class ReturnsPageView : UserControl
{
    /// <summary>
    /// Picker de status de linha: uma entrada por <see cref="ReturnLineStatus"/>
    /// com display label PT-BR. Ordem segue o ciclo de vida (pending →
    /// exchanged ou refunded → closed) para o usuário enxergar o caminho
    /// natural de leftmost pra direita.
    /// </summary>
    public static readonly IReadOnlyList<ReturnLineStatus> LineStatusOptions = new[]
    {
        ReturnLineStatus.Pending,
        ReturnLineStatus.RefundedAsStoreCredit,
        ReturnLineStatus.RefundedToPayment,
        ReturnLineStatus.RefundedCash,
        ReturnLineStatus.ExchangeBalancePending,
        ReturnLineStatus.ExchangeCompleted,
        ReturnLineStatus.DiscardedKit,
        ReturnLineStatus.Rejected,
        ReturnLineStatus.Closed,
    };

    public ReturnsPageView() { InitializeComponent(); }

    /// <summary>
    /// The lambda ignores both of its arguments and builds a new control tree for each item. Values
    /// reach the controls only through bindings against the item, which is the DataContext.
    /// </summary>
    private static IDataTemplate CreateGoesChoiceTemplate() =>
        new FuncDataTemplate<ReturnGoesChoiceViewModel>((_, _) =>
        {
            // A Panel stacks its children in the same spot, so a visible dot appears in one fixed
            // position instead of shifting the label.
            var dots = new Panel { VerticalAlignment = VerticalAlignment.Center };
            dots.Children.Add(CreateGoesDot("BrarivanBrandBrush", nameof(ReturnGoesChoiceViewModel.GoesToStock)));
            dots.Children.Add(CreateGoesDot("BrarivanWarningBrush", nameof(ReturnGoesChoiceViewModel.GoesNowhere)));
            dots.Children.Add(CreateGoesDot("BrarivanDangerBrush", nameof(ReturnGoesChoiceViewModel.GoesToDiscard)));

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label[!TextBlock.TextProperty] = new Binding(nameof(ReturnGoesChoiceViewModel.Label));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(dots);
            row.Children.Add(label);
            return row;
        });

    private static Ellipse CreateGoesDot(string brushKey, string visibleWhen)
    {
        var dot = new Ellipse { Width = 9, Height = 9 };
        // The fill follows the resource as resolved from the dot's place in the tree, so a brush
        // redefined by a theme is picked up.
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable(brushKey));
        // The flag named here is read from the item. The dot is hidden while that flag is false.
        dot[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
        return dot;
    }

    private static IDataTemplate CreateReasonRowTemplate() =>
        new FuncDataTemplate<ReasonRowViewModel>((_, _) => CreateReasonRowContent());
}

public sealed class ReturnGoesChoiceViewModel
{
    public string Label { get; }
    public string Hint { get; }
    public bool GoesToStock { get; }
    public bool GoesToDiscard { get; }
    /// <summary>
    /// The result is derived from the other two flags on every read. If both are false, only the
    /// warning dot shows. If both are true, the stock and discard dots both show.
    /// </summary>
    public bool GoesNowhere => !GoesToStock && !GoesToDiscard;

    public ReturnGoesChoiceViewModel(string label, string hint, bool goesToStock, bool goesToDiscard)
    {
        Label = label;
        Hint = hint;
        GoesToStock = goesToStock;
        GoesToDiscard = goesToDiscard;
    }
}

public sealed class ReasonRowViewModel
{
    public Guid Id { get; }
    public string Code { get; }
    /// <summary>
    /// The name is looked up from Code on every read and is not cached.
    /// </summary>
    public string DisplayName => LocalizedReasonNames.Get(Code);

    public ReasonRowViewModel(Guid id, string code)
    {
        Id = id;
        Code = code;
    }
}
