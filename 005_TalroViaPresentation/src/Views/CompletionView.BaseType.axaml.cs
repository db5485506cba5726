namespace TalroVia.Presentation.Views;

public sealed partial class CompletionView : Avalonia.Controls.UserControl
{
}
