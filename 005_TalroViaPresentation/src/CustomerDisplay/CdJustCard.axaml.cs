using Avalonia;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// "Bas sirf bill" panel — the one card that must READ at arm's length (item name + total
/// dominate) on the cashier-facing screen.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CdJustCard : UserControl
{
    public static readonly StyledProperty<bool> RoomyProperty =
        AvaloniaProperty.Register<CdJustCard, bool>(nameof(Roomy));

    static CdJustCard()
    {
        // Each change to Roomy toggles the "cd-roomy" class on the Card border, and the XAML
        // styles key off that class to swap the name, quantity and total font sizes.
        RoomyProperty.Changed.AddClassHandler<CdJustCard>((card, _) => card.ApplyRoomy());
    }

    public CdJustCard()
    {
        InitializeComponent();
    }

    /// <summary> Roomy mode (a real customer TV): the name, quantity line and total step up
    /// further for across-the-shop reading. </summary>
    public bool Roomy
    {
        get => GetValue(RoomyProperty);
        set => SetValue(RoomyProperty, value);
    }

    private void ApplyRoomy()
    {
        // The lookup and null pattern simply skip the toggle if no "Card" border is found.
        if (this.FindControl<Border>("Card") is { } card)
            card.Classes.Set("cd-roomy", Roomy);
    }
}
