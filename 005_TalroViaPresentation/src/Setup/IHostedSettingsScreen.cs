/*
 * A settings screen that refreshes asynchronously and reports whether it holds unsaved edits.
 */
using System.Threading.Tasks;

namespace TalroVia.Presentation.Setup;

public interface IHostedSettingsScreen
{
    Task RefreshAsync();

    bool HoldsUnsavedEdits { get; }
}
