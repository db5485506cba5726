/*
 * Setup layouts: form, wide, two columns, panels, tiles beside a card.
 */
namespace TalroVia.Presentation.Views;

public enum SetupWidth
{
    Form = 0,
    Wide = 1,
    TwoColumn = 2,
    Panels = 3,
    TilesBesideCard = 4,
}
