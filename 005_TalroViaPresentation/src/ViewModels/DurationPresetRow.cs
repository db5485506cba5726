using TalroVia.Application.Reporting;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One preset in the duration picker's list: the preset, its name in the current language and whether it
/// is the one the draft stands on.
/// </summary>
public sealed class DurationPresetRow
{
    public DurationPresetRow(ReportPreset preset) => Preset = preset;

    public ReportPreset Preset { get; }

    public string Name { get; private set; } = string.Empty;

    public bool IsSelected { get; private set; }

    /// <summary>Sets the name and the selection; the picker calls this on every render.</summary>
    public void Update(string name, bool isSelected)
    {
        Name = name ?? string.Empty;
        IsSelected = isSelected;
    }
}
