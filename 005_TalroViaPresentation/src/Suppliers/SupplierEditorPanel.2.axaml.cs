using Avalonia.Controls;

namespace TalroVia.Presentation.Suppliers;

public sealed partial class SupplierEditorPanel : UserControl
{
}
