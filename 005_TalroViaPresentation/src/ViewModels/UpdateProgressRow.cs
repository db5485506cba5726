/*
 * Holds the bindable state of one row in the update installation list: its title and detail, which
 * of the done, now or to-do states it shows, and an optional progress bar with its percentage.
 * Every setter goes through the base Set, so the view hears of a change only when a value really
 * differs.
 */
using System.Runtime.CompilerServices;
namespace TalroVia.Presentation.ViewModels;
/// <summary>
/// One step of installing an update — done, happening now, or still to do.
/// </summary>
public sealed class UpdateProgressRow : UpdateRowBase
{
    private string title = string.Empty;
    private string detail = string.Empty;
    private bool isDone;
    private bool isNow;
    /// <summary>
    /// A new row starts as still to do; the other state flags start false.
    /// </summary>
    private bool isTodo = true;
    private bool showsBar;
    private bool isIndeterminate;
    private double percent;
    /// <summary>
    /// The text is not computed from Percent here, so it is set alongside it.
    /// </summary>
    private string percentText = string.Empty;
    public string Title { get => title; set => Set(ref title, value); }
    public string Detail { get => detail; set => Set(ref detail, value); }
    public bool IsDone { get => isDone; set => Set(ref isDone, value); }
    public bool IsNow { get => isNow; set => Set(ref isNow, value); }
    public bool IsTodo { get => isTodo; set => Set(ref isTodo, value); }
    public bool ShowsBar { get => showsBar; set => Set(ref showsBar, value); }
    public bool IsIndeterminate { get => isIndeterminate; set => Set(ref isIndeterminate, value); }
    public double Percent { get => percent; set => Set(ref percent, value); }
    public string PercentText { get => percentText; set => Set(ref percentText, value); }
}
