/*
 * Holds the placeholder and accessible-name resource keys for a searchable combo box.
 */
namespace TalroVia.Presentation.Localisation;

public static class ComboBoxSearchStringKeys
{
    public static readonly ResourceKey Placeholder = ResourceKey.For("combo_search.placeholder");
    public static readonly ResourceKey Name = ResourceKey.For("combo_search.name");
}
