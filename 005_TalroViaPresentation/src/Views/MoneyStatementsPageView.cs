// ===== Source: TalroVia.Presentation\Features\Finance\MoneyStatementsPageView.axaml.cs =====
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.AdvancedReports)]
public sealed partial class MoneyStatementsPageView : UserControl
{
}
