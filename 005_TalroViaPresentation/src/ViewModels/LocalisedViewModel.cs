namespace TalroVia.Presentation.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// A view-model whose words are <b>resolved</b> through a localiser. <c>INotifyPropertyChanged</c>,
/// renamed for its job.
/// </summary>
/// <remarks>
/// A presenter calls <see cref="Refresh"/> when the operator moves to another language, and the views
/// re-read. The event is the ordinary one, raised through one named door.
/// </remarks>
public abstract class LocalisedViewModel : INotifyPropertyChanged
{
  /// <summary>
  /// An empty property name tells bindings that every property may have changed; one shared
  /// instance serves every raise.
  /// </summary>
  private static readonly PropertyChangedEventArgs EveryProperty = new(string.Empty);

  /// <inheritdoc />
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>Resolves every string again — call after the operator changes language.</summary>
  public void Refresh()
  {
    // Resolve runs before the event, so views that re-read on the event find the new language's
    // strings already in place.
    Resolve();
    PropertyChanged?.Invoke(this, EveryProperty);
  }

  /// <summary>
  /// Tells the views that every property may have changed, without resolving anything again.
  /// </summary>
  public void RefreshKeys()
  {
    // Raises the all-properties notice alone; strings keep whatever Resolve last produced.
    Notify(string.Empty);
  }

  /// <summary>Re-reads every resolved string.</summary>
  protected abstract void Resolve();

  /// <summary>Raises <see cref="INotifyPropertyChanged.PropertyChanged"/> for the named property.</summary>
  protected void Notify([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
