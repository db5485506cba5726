using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The Designs page: a New/Used filterable card grid of label designs
/// with the add-size dialog.
/// </summary>
public sealed partial class DesignsPageViewModel : INotifyPropertyChanged
{
    private bool isDialogOpen;

    public bool IsDialogOpen
    {
        get => isDialogOpen;
        private set => SetField(ref isDialogOpen, value);
    }

    /// <summary>
    /// Fixed width in device-independent pixels, bound by the dialog host.
    /// </summary>
    public double DialogWidth => 420;

    public string DialogName => AddSize.Title;

    private bool isAddSizeOpen;

    public bool IsAddSizeOpen
    {
        get => isAddSizeOpen;
        private set => SetField(ref isAddSizeOpen, value);
    }

    /// <summary>
    /// The null-forgiving initializer leaves AddSize null until another part of this partial class
    /// assigns it; DialogName reads through it.
    /// </summary>
    private AddSizeViewModel addSize = null!;

    public AddSizeViewModel AddSize => addSize;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value,
        [CallerMemberName] string? name = null)
    {
        // Equal values raise no PropertyChanged, so rebinding the same value does not refresh the
        // view.
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>The "New design" tile shown with the design cards.</summary>
public sealed class NewDesignTileViewModel
{
    public string Title => "New design";

    public string Hint => "From scratch, a built-in size, or a custom one";
}
