using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The cash drawer's close step: the denomination count, the counted total against the expected cash, and the
/// manager approval that closes the session. Its data context is the <see cref="ViewModels.CashManagementViewModel"/>.
/// </summary>
public sealed partial class SessionCloseView : UserControl
{
    public SessionCloseView() => InitializeComponent();
}
