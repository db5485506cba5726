using Avalonia.Controls;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

public sealed partial class BulkCreateOptionsPanel : UserControl
{
}
