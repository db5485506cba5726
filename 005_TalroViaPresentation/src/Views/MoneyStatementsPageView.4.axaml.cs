using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.FinanceAdv)]
public sealed partial class MoneyStatementsPageView : UserControl
{
}
