/*
 * Static data templates for the stock counts page build their controls in code and bind them to
 * the current item by property name, plus a helper that moves focus to the count name control.
 * Each template ignores its item and name scope, so the item reaches the controls only through the
 * data context the host sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

public sealed partial class StockCountsPageView : UserControl
{
    /// <summary>
    /// Binding paths are plain strings, so renaming Name or Detail on the item type is not caught
    /// at compile time.
    /// </summary>
    private static readonly IDataTemplate LineChoiceTemplate = new FuncDataTemplate<object>((_, _) => new ChoiceRow
    {
        [!ChoiceRow.TitleProperty] = new Binding("Name"),
        [!ChoiceRow.LineProperty] = new Binding("Detail"),
    });

    private static readonly IDataTemplate LineNameTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
    });

    /// <summary>
    /// Builds the same ChoiceRow bindings as LineChoiceTemplate.
    /// </summary>
    private static readonly IDataTemplate ResultChoiceTemplate = new FuncDataTemplate<object>((_, _) => new ChoiceRow
    {
        [!ChoiceRow.TitleProperty] = new Binding("Name"),
        [!ChoiceRow.LineProperty] = new Binding("Detail"),
    });

    /// <summary>
    /// Binds only the title, so the row's second line stays unset.
    /// </summary>
    private static readonly IDataTemplate LabelChoiceTemplate = new FuncDataTemplate<object>((_, _) => new ChoiceRow
    {
        [!ChoiceRow.TitleProperty] = new Binding("Label"),
    });

    /// <summary>
    /// The whole summary's opacity follows IsInactive through the FadeOpacity converter, which
    /// fades all three lines together.
    /// </summary>
    private static readonly IDataTemplate CountSummaryTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
    {
        Spacing = 2,
        VerticalAlignment = VerticalAlignment.Center,
        [!Visual.OpacityProperty] = new Binding("IsInactive") { Converter = FadeOpacity },
        Children =
        {
            new TextBlock
            {
                // The title trims with an ellipsis rather than wrapping, so a long count name
                // keeps the row one line high.
                [!TextBlock.TextProperty] = new Binding("Title"),
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Subtitle"),
                Classes = { "hint" },
                FlowDirection = FlowDirection.LeftToRight,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Note"),
                Classes = { "hint" },
                [!Visual.IsVisibleProperty] = new Binding("HasNote"),
            },
        },
    });

    /// <summary>
    /// The pill's text and tone come from separate properties, so the item has to supply both to
    /// keep them consistent.
    /// </summary>
    private static readonly IDataTemplate CountStatusTemplate = new FuncDataTemplate<object>((_, _) => new StatusPill
    {
        [!StatusPill.TextProperty] = new Binding("StatusText"),
        [!StatusPill.ToneProperty] = new Binding("StatusTone"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    });

    /// <summary>
    /// The sellytable-text class lets shared table styles apply to this cell.
    /// </summary>
    private static readonly IDataTemplate CellTextTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Text"),
        Classes = { "sellytable-text" },
        TextTrimming = TextTrimming.CharacterEllipsis,
    });

    private static readonly IDataTemplate NameCellTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
    });

    private static readonly IDataTemplate SecondaryNameTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
    });

    /// <summary>
    /// The bool that Focus returns is ignored, so a failed focus attempt is silent.
    /// </summary>
    private void FocusCountName()
    {
        CountName.Focus();
    }
}
