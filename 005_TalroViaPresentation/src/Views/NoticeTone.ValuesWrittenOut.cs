/*
 * Notice tones: brand, caution, danger.
 */
namespace TalroVia.Presentation.Views;

public enum NoticeTone
{
    Brand = 0,
    Caution = 1,
    Danger = 2,
}
