/*
 * Code-behind for an adjustments page. It loads its markup, switches the "active" class between
 * two mode borders when they are pressed, and passes button, row and product-pick events to the
 * view model in DataContext, handing async calls to ViewTasks.Observe instead of awaiting them.
 * Each DataContext change moves a handler to the new model's approvals gate. Any property change
 * on that gate shows the current prompt in ApprovalHost, or releases the prompt view if none is
 * set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    public sealed partial class AdjustmentsPageView : UserControl
    {
        public AdjustmentsPageView()
        {
            AvaloniaXamlLoader.Load(this);

            void SetMode(bool isList)
            {
                // Replace swaps out the whole class list, so exactly one border holds "active":
                // SetMode(true) gives the list border "toolbar-flat active" and the entries border
                // only "toolbar-flat".
                if (this.FindControl<Border>("PART_ListMode") is { } l)
                    l.Classes.Replace(isList ? new System.Collections.Generic.List<string> { "toolbar-flat", "active" } : new System.Collections.Generic.List<string> { "toolbar-flat" });
                if (this.FindControl<Border>("PART_EntriesMode") is { } e)
                    e.Classes.Replace(isList ? new System.Collections.Generic.List<string> { "toolbar-flat" } : new System.Collections.Generic.List<string> { "toolbar-flat", "active" });
            }

            // The page opens in list mode before any press is handled.
            SetMode(true);
            if (this.FindControl<Border>("PART_ListMode") is { } sl)
                sl.PointerPressed += (_, _) => SetMode(true);
            if (this.FindControl<Border>("PART_EntriesMode") is { } se)
                se.PointerPressed += (_, _) => SetMode(false);
        }

        private AdjustmentsPageViewModel? Model => DataContext as AdjustmentsPageViewModel;

        private AdjustmentsPageViewModel? watched;
        private ApprovalPromptView? approvalWindow;

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The old model's gate is unhooked first so that it can no longer show prompts on this
            // page.
            if (watched is not null) watched.Approvals.Gate.PropertyChanged -= OnApprovalMoved;
            watched = Model;
            if (watched is not null) watched.Approvals.Gate.PropertyChanged += OnApprovalMoved;
        }

        /// <summary>The approvals gate's prompt shows over the page, as the purchase orders page shows its own.</summary>
        private void OnApprovalMoved(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The prompt view comes from ApprovalPromptView.Kept() on first use, becomes
            // ApprovalHost's content and is reused afterwards. The ! expects ApprovalHost to be in
            // the markup.
            if (Model?.Approvals.Gate.Prompt is { } prompt)
                (approvalWindow ??= (ApprovalPromptView)(this.FindControl<ContentControl>("ApprovalHost")!.Content = ApprovalPromptView.Kept())).Show(prompt);
            else
                approvalWindow?.Release();
        }

        private void OnNew(object? sender, RoutedEventArgs e) => Model?.BeginNew();

        private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
        {
            // Only AdjustmentListRowViewModel items open a document, by their Uid.
            if (e.Item is AdjustmentListRowViewModel row && Model is { } model)
                ViewTasks.Observe(model.OpenDocumentAsync(row.Uid));
        }

        private void OnProductPicked(object? sender, ProductPickedEventArgs e)
        {
            if (Model?.Editor is { } editor)
                ViewTasks.Observe(editor.AddProductAsync(e.Pick.Uid));
        }

        private void OnRemoveLine(object? sender, RoutedEventArgs e)
        {
            // The line to drop is taken from the pressed control's DataContext.
            if ((sender as Control)?.DataContext is AdjustmentLineViewModel line)
                Model?.Editor?.Remove(line);
        }

        private void OnPost(object? sender, RoutedEventArgs e)
        {
            if (Model is { Editor: { } editor } model)
                ViewTasks.Observe(PostAsync(editor, model.Approvals));

            // An approval asked for on the way is taken off the page once the post is done.
            static async System.Threading.Tasks.Task PostAsync(AdjustmentEditorViewModel editor, PageApprovals approvals)
            {
                // CloseApproval runs only if the post completes without throwing; otherwise the
                // prompt stays up.
                await editor.PostAsync();
                approvals.CloseApproval();
            }
        }

        /// <summary>
        /// With no model, a completed task is observed, so the click does nothing.
        /// </summary>
        private void OnLeaveEditor(object? sender, RoutedEventArgs e) => ViewTasks.Observe(Model?.LeaveEditorAsync() ?? System.Threading.Tasks.Task.CompletedTask);

        private void OnBack(object? sender, RoutedEventArgs e) => ViewTasks.Observe(Model?.BackToListAsync() ?? System.Threading.Tasks.Task.CompletedTask);

        /// <summary>
        /// The void steps go straight to the model, which keeps its own state between begin,
        /// continue and cancel.
        /// </summary>
        private void OnVoid(object? sender, RoutedEventArgs e) => Model?.BeginVoid();

        private void OnVoidContinue(object? sender, RoutedEventArgs e) => Model?.ContinueVoid();

        private void OnVoidCancel(object? sender, RoutedEventArgs e) => Model?.CancelVoid();
    }
}
