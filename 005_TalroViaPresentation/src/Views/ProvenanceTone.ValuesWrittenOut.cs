/*
 * Provenance tone: complete or incomplete.
 */
namespace TalroVia.Presentation.Views;

public enum ProvenanceTone
{
    Complete = 0,
    Incomplete = 1,
}
