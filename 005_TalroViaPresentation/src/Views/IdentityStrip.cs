using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>A customer's identity as a row of fields with a value line under each.</summary>
public sealed class IdentityStrip : ItemsControl
{
    public IdentityStrip()
    {
        ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 24, LineSpacing = 8 });
        ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<IdentityCell>((_, _) => new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Classes = { "hint" }, [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(IdentityCell.Label)) },
                new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(IdentityCell.Value)) },
            },
        });
    }

    protected override System.Type StyleKeyOverride => typeof(ItemsControl);
}
