/*
 * Defines a user control that builds its content by calling InitializeComponent in its
 * constructor.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Brand;

public partial class BrandSplash : UserControl
{
    public BrandSplash()
    {
        InitializeComponent();
    }
}
