/*
 * Binds a duration view model to the picker's field face. Setting ViewModel moves the
 * PropertyChanged subscription from the old model to the new one. If the picker is open, it
 * rebinds the open layer. It then copies Name, Dates and AccessibleName into three read-only face
 * properties for the template. The face is refreshed again whenever the model reports one of those
 * names, or a null or empty name.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[PseudoClasses(":open")]
public sealed partial class DurationPicker : TemplatedControl
{
    public static readonly StyledProperty<DurationPickerViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<DurationPicker, DurationPickerViewModel?>(nameof(ViewModel));

    public static readonly StyledProperty<string?> FaceNameProperty =
        AvaloniaProperty.Register<DurationPicker, string?>(nameof(FaceName));

    public static readonly StyledProperty<string?> FaceDatesProperty =
        AvaloniaProperty.Register<DurationPicker, string?>(nameof(FaceDates));

    public static readonly StyledProperty<string?> FieldNameProperty =
        AvaloniaProperty.Register<DurationPicker, string?>(nameof(FieldName));

    private const string FieldPart = "PART_Field";
    /// <summary>
    /// Matches the pseudo-class declared on the type, so styles can target the open state.
    /// </summary>
    private const string OpenClass = ":open";
    private bool isOpen;

    static DurationPicker()
    {
        // A class handler covers every instance and receives both the old and new model, which
        // OnViewModelChanged needs to move the subscription.
        ViewModelProperty.Changed.AddClassHandler<DurationPicker>((picker, e) =>
            picker.OnViewModelChanged(
                e.OldValue as DurationPickerViewModel,
                e.NewValue as DurationPickerViewModel));
    }

    public DurationPickerViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// The private setters mean UpdateFace is the only writer of the three face properties.
    /// </summary>
    public string? FaceName
    {
        get => GetValue(FaceNameProperty);
        private set => SetValue(FaceNameProperty, value);
    }

    public string? FaceDates
    {
        get => GetValue(FaceDatesProperty);
        private set => SetValue(FaceDatesProperty, value);
    }

    public string? FieldName
    {
        get => GetValue(FieldNameProperty);
        private set => SetValue(FieldNameProperty, value);
    }

    public bool IsOpen => isOpen;

    private void OnFieldClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Open();

    private void OnViewModelChanged(
        DurationPickerViewModel? oldValue,
        DurationPickerViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.PropertyChanged -= OnViewModelPropertyChanged;
        if (newValue is not null)
            newValue.PropertyChanged += OnViewModelPropertyChanged;

        // The layer is consulted only while open, so an open popup keeps showing the current
        // model.
        if (isOpen)
            DurationPickerLayer.For(this)?.Rebind(this, newValue);
        UpdateFace();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name is taken as every property having changed.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(DurationPickerViewModel.Name)
                or nameof(DurationPickerViewModel.Dates)
                or nameof(DurationPickerViewModel.AccessibleName))
        {
            UpdateFace();
        }
    }

    private void UpdateFace()
    {
        // A null model clears all three face properties.
        var model = ViewModel;
        FaceName = model?.Name;
        FaceDates = model?.Dates;
        FieldName = model?.AccessibleName;
    }
}
