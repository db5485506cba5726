/*
 * Match kinds are Label 1, Synonym 2 and Explanation 3, so zero names none.
 */
namespace TalroVia.Presentation.Setup;

public enum SettingsMatchKind
{
    Label = 1,

    Synonym,

    Explanation
}
