/*
 * Describes a list of named stages, each in one ChecklistState, and carries it to a templated
 * control through one styled Stages property. The control holds no logic of its own.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System.Collections.Generic;

namespace TalroVia.Presentation.Views;

public sealed record ChecklistStage(string Name, ChecklistState State)
{
    /// <summary>
    /// Each of the three flags compares State to one value, so at most one is true. A state outside
    /// these three leaves all of them false.
    /// </summary>
    public bool IsPending => State == ChecklistState.Pending;

    public bool IsRunning => State == ChecklistState.Running;

    public bool IsDone => State == ChecklistState.Done;
}

public sealed class ProgressChecklist : TemplatedControl
{
    public static readonly StyledProperty<IReadOnlyList<ChecklistStage>?> StagesProperty =
        AvaloniaProperty.Register<ProgressChecklist, IReadOnlyList<ChecklistStage>?>(nameof(Stages));

    public IReadOnlyList<ChecklistStage>? Stages
    {
        get => GetValue(StagesProperty);
        set => SetValue(StagesProperty, value);
    }
}
