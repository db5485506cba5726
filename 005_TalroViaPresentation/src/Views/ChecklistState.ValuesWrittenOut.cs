/*
 * Checklist item states: pending, running, done.
 */
namespace TalroVia.Presentation.Views;

public enum ChecklistState
{
    Pending = 0,
    Running = 1,
    Done = 2,
}
