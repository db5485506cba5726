/*
 * Builds one statement table cell as a Panel that stacks three text controls in the same space.
 * Each control binds the same Text from the cell's data context, and the IsPlain, IsEmphasized and
 * IsBalance flags decide which of them show. All three take their font size from one shared
 * resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
namespace TalroVia.Presentation.Views;

public sealed partial class CustomerStatementsView : UserControl, IPageViewLifecycle
{
    private const string BodyLargeFontKey = "BrarivanFontBodyLarge";

    /// <summary>
    /// The bindings set no source, so they resolve against whatever data context the returned panel
    /// receives.
    /// </summary>
    private static Control BuildStatementCell()
    {
        var panel = new Panel();

        var plainText = new TextBlock();
        plainText.Bind(Visual.IsVisibleProperty, new Binding("IsPlain"));
        plainText.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Binding to the resource observable, not reading it once, keeps the size in step with
        // later changes to that resource.
        plainText.Bind(TextBlock.FontSizeProperty, plainText.GetResourceObservable(BodyLargeFontKey));
        panel.Children.Add(plainText);

        var emphasizedText = new TextBlock();
        emphasizedText.Bind(Visual.IsVisibleProperty, new Binding("IsEmphasized"));
        emphasizedText.Bind(TextBlock.TextProperty, new Binding("Text"));
        emphasizedText.Bind(TextBlock.FontSizeProperty, emphasizedText.GetResourceObservable(BodyLargeFontKey));
        emphasizedText.FontWeight = FontWeight.Bold;
        panel.Children.Add(emphasizedText);

        var balanceText = new BalanceText();
        balanceText.Bind(Visual.IsVisibleProperty, new Binding("IsBalance"));
        balanceText.Bind(BalanceText.TextProperty, new Binding("Text"));
        // Here the size is bound through TemplatedControl.FontSizeProperty rather than
        // TextBlock's.
        balanceText.Bind(TemplatedControl.FontSizeProperty, balanceText.GetResourceObservable(BodyLargeFontKey));
        balanceText.TextAlignment = TextAlignment.Start;
        balanceText.Bind(BalanceText.DirectionProperty, new Binding("Direction")
        {
            Converter = StatementDirectionConverter.Instance
        });
        panel.Children.Add(balanceText);

        return panel;
    }
}
