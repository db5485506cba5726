/*
 * Holds the bindable display state of one check line of the update report. The row keeps the
 * UpdateReportCheck it was created with; its visibility, text and passed, problem or other flags
 * are set from outside and reach the view through the base Set.
 */
using TalroVia.Application.Updates;
namespace TalroVia.Presentation.ViewModels;
/// <summary>One check line of the update report.</summary>
public sealed class UpdateReportRow : UpdateRowBase
{
    /// <summary>
    /// Starts false, so a new row stays hidden until shown.
    /// </summary>
    private bool isVisible;
    private string title = string.Empty;
    private string detail = string.Empty;
    private bool isPassed;
    private bool isProblem;
    private bool isOther;
    public UpdateReportRow(UpdateReportCheck check) => Check = check;
    public UpdateReportCheck Check { get; }
    public bool IsVisible { get => isVisible; set => Set(ref isVisible, value); }
    public string Title { get => title; set => Set(ref title, value); }
    public string Detail { get => detail; set => Set(ref detail, value); }
    public bool IsPassed { get => isPassed; set => Set(ref isPassed, value); }
    public bool IsProblem { get => isProblem; set => Set(ref isProblem, value); }
    public bool IsOther { get => isOther; set => Set(ref isOther, value); }
}
