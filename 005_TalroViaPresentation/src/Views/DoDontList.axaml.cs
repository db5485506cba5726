using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One item in a <see cref="DoDontList"/>: body copy plus an optional
/// lead token that forms only part of the sentence (e.g. "Back up:" then
/// "daily, before the end of trading").
/// </summary>
/// <param name="Text">The sentence body.</param>
/// <param name="Lead">
/// Optional lead-in. Left null for a plain sentence.
/// </param>
public sealed record DoDontItem(string Text, string? Lead = null)
{
    /// <summary>
    /// The lead with a single trailing space, or empty when there is no lead,
    /// so the body sentence never starts with a leading gap.
    /// </summary>
    public string LeadText => string.IsNullOrEmpty(Lead) ? string.Empty : Lead + ' ';
}

/// <summary>
/// Renders a heading with a list of do/don't/change items, all of one
/// <see cref="DoDontFlavour"/>.
/// </summary>
public sealed class DoDontList : TemplatedControl
{
    /// <summary>The bulleted items.</summary>
    public static readonly StyledProperty<IReadOnlyList<DoDontItem>?> ItemsProperty =
        AvaloniaProperty.Register<DoDontList, IReadOnlyList<DoDontItem>?>(nameof(Items));

    /// <summary>The heading rendered above the list.</summary>
    public static readonly StyledProperty<string?> HeadingProperty =
        AvaloniaProperty.Register<DoDontList, string?>(nameof(Heading));

    /// <summary>The semantic flavour of every item in the list.</summary>
    public static readonly StyledProperty<DoDontFlavour> FlavourProperty =
        AvaloniaProperty.Register<DoDontList, DoDontFlavour>(nameof(Flavour), DoDontFlavour.Changes);

    /// <summary>Gets or sets the list items.</summary>
    public IReadOnlyList<DoDontItem>? Items
    {
        // Null is the default, so a template binding to this list sees no items until one is set.
        get => GetValue(ItemsProperty);
        // The list is held by reference, not copied, so later edits to a mutable list are not
        // announced as a property change; assign a new list instead.
        set => SetValue(ItemsProperty, value);
    }

    /// <summary>Gets or sets the heading text.</summary>
    public string? Heading
    {
        // Null is allowed; the heading then renders as an empty text.
        get => GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    /// <summary>Gets or sets the flavour, defaulting to <see cref="DoDontFlavour.Changes"/>.</summary>
    public DoDontFlavour Flavour
    {
        // This defaults to Changes when never set, so a list with no explicit flavour is styled as
        // a change list, not a do or don't list.
        get => GetValue(FlavourProperty);
        set => SetValue(FlavourProperty, value);
    }
}
