/*
 * Code-behind for the category editor: each button handler finds the page view model through the
 * data context and forwards to it, doing nothing while the context holds no such model.
 */
using Avalonia.Controls;

namespace TalroVia.Presentation.Categories;

public sealed partial class CategoryEditorPanel : UserControl
{
   public CategoryEditorPanel()
   {
      InitializeComponent();
   }

   /// <summary>
   /// Read afresh on each call rather than cached, so a data context swapped later is followed;
   /// null when it holds another type.
   /// </summary>
   private CategoriesPageViewModel? Model => DataContext as CategoriesPageViewModel;

   /// <summary>Puts the cursor in the name box when the editor opens; posted, so the box is shown first.</summary>
   public void FocusName() => Avalonia.Threading.Dispatcher.UIThread.Post(() => NameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

   private void OnEditorCloseRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
      => Model?.CloseEditor();

   private void OnEditorCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
      => Model?.CloseEditor();

   /// <summary>
   /// The model is read once into a local so the check and the call use the same instance; the
   /// returned task goes to CategoriesPageView.Observe instead of being awaited here.
   /// </summary>
   private void OnEditorSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
   {
      var model = Model;
      if (model is not null)
         CategoriesPageView.Observe(model.SaveCategoryAsync());
   }

   private void OnArchiveCategory(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
   {
      var model = Model;
      if (model is not null)
         CategoriesPageView.Observe(model.BeginArchiveAsync());
   }

   private void OnOrderDown(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
      => Model?.DecreaseOrder();

   private void OnOrderUp(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
      => Model?.IncreaseOrder();

   private void OnOpenEditedProducts(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
      => Model?.OpenEditedCategoryProducts();
}
