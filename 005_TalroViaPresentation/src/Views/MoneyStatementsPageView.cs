// ===== Source: TalroVia.Presentation\Features\Finance\MoneyStatementsPageView.axaml.cs =====
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

public sealed partial class MoneyStatementsPageView : UserControl
{
}
