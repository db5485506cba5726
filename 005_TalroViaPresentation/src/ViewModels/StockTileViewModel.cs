using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;
namespace TalroVia.Presentation.ViewModels;

/// <summary>One tile of the stock page's task row.</summary>
/// <param name="Label">Tile caption.</param>
/// <param name="Text">Count or number, already formatted.</param>
/// <param name="Description">What the tile is about.</param>
/// <param name="Tone">Whether the number is calling for attention.</param>
/// <param name="Affix">Text shown beside the number.</param>
/// <param name="AffixBefore">True where the affix comes before the number.</param>
/// <param name="Target">Destination the tile navigates to; null where it is not clickable.</param>
public sealed record StockTileViewModel(string Label, string Text, string Description, StatTone Tone, string Affix, bool AffixBefore, NavigationDestination? Target);
