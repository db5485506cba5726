using Avalonia.Controls;
using FluentIcons.Common;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The placeholder body the setup shell shows.
/// </summary>
/// <remarks>
/// Built on <see cref="EmptyStateCard"/>, in a bounded column so the text wraps.
/// </remarks>
public static class SetupPlaceholderPage
{
    /// <summary>Builds the placeholder view centered in its area.</summary>
    /// <param name="localiser">Supplies the localized words.</param>
    public static Control Create(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // The Grid gives the card room to center itself both ways in whatever area the shell
        // provides.
        Grid panel = new();
        panel.Children.Add(new EmptyStateCard
        {
            Glyph = Symbol.BuildingShop,
            Heading = localiser.Text(SetupStringKeys.Placeholder),
            Text = localiser.Text(SetupStringKeys.PlaceholderText),
            MaxWidth = 480,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        return panel;
    }
}
