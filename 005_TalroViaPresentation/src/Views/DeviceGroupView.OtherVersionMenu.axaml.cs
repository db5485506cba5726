/*
 * Wires a device group's editing view to its view model, which must be a DeviceGroupViewModel,
 * held in _viewModel or read from DataContext. The F7 action menu and the F7 and Ctrl+Enter
 * shortcuts start the same status, reopen, cancel and link requests, offered only in the edit
 * states that permit them. Attaching to the visual tree restores the group's stored collapsed
 * state and registers the batch product picker for tab navigation. Static builders create the
 * date-entry controls, whose bindings resolve against each item's own data context.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    public sealed partial class DeviceGroupView : UserControl
    {
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The task is discarded, so attaching does not wait for the stored state; SetCollapsed
            // runs later, once the lookup completes.
            _ = RestoreCollapsedStateAsync();
            // Only a control named BatchProductPicker is registered; if none is found, no tab
            // target is added.
            if (this.FindControl<ProductPickerBox>("BatchProductPicker") is { } picker)
            {
                RegisterTabTarget(picker.QueryFocusTarget());
            }
        }

        private async Task RestoreCollapsedStateAsync()
        {
            // Reads _viewModel, so the DataContext must already be set when the view attaches. A
            // group named A1 gives the key device-group:A1.
            var sectionId = $"device-group:{_viewModel.GroupName}";
            var state = await _sectionCollapse.GetAsync(sectionId);
            SetCollapsed(state);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            // A null DataContext clears the view model. Any other non-DeviceGroupViewModel value
            // throws, so this view can only be hosted with a DeviceGroupViewModel.
            if (DataContext == null)
            {
                _viewModel = null!;
                return;
            }

            _viewModel = DataContext as DeviceGroupViewModel
                         ?? throw new InvalidOperationException("View requires DeviceGroupViewModel");
        }

        /// <summary>
        /// Assigned by both data-context handlers and read by the key and collapse-state code; it
        /// is null while no DataContext is set.
        /// </summary>
        private DeviceGroupViewModel _viewModel = null!;


        private void OnActionMenuClick(object? sender, RoutedEventArgs e)
        {
            // Reads DataContext directly instead of _viewModel and silently ignores other senders
            // or view model types.
            if (sender is not Button btn || DataContext is not DeviceGroupViewModel vm)
                return;

            // Entries mirror the F7 shortcuts in OnKeyDown, so each gesture shown here matches a
            // key combination handled there.
            var items = new AvaloniaList<MenuAction>();

            // Edit and Locked get only the Ready request; Ready gets reopen and cancel. Any other
            // state leaves the list empty, and the menu is still shown.
            if (vm.State is DeviceEditState.Edit or DeviceEditState.Locked)
            {
                items.Add(new MenuAction(
                    "Solicitar estado Ready",
                    new KeyGesture(Key.F7, KeyModifiers.None),
                    async () => await vm.RequestStatusChangeAsync(DeviceEditState.Ready)));
            }
            else if (vm.State == DeviceEditState.Ready)
            {
                items.Add(new MenuAction(
                    "Reabrir (Practicante)",
                    new KeyGesture(Key.F7, KeyModifiers.Shift),
                    async () => await vm.ConfigureGroupAsync()));

                items.Add(new MenuAction(
                    "Solicitar cancelar carga",
                    new KeyGesture(Key.F7, KeyModifiers.Alt),
                    async () => await vm.RequestCancelAsync()));
            }

            ContextMenuWindow.ShowForKeyboard(this, btn, items);
        }

        private void DeviceGroupView_OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unlike the override, a null DataContext also throws here, because the null goes
            // straight into the ?? throw.
            _viewModel = DataContext as DeviceGroupViewModel
                         ?? throw new InvalidOperationException("View requires DeviceGroupViewModel");
        }

        /// <summary>
        /// async void override, so exceptions from the awaited requests surface on the UI
        /// dispatcher. Handled is set before each request is awaited, and base.OnKeyDown always
        /// runs in the finally before the pending request is awaited.
        /// </summary>
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            if (_viewModel == null)
                return;

            // Holds the started request so it is awaited only after the finally block has passed
            // the event to the base class.
            Task? pending = null;
            try
            {
                if (e.Key == Key.F7)
                {
                    // Every branch needs an exact modifier match, so Ctrl+Shift+F7, for example,
                    // falls through unhandled.
                    if (e.KeyModifiers == KeyModifiers.None
                        && _viewModel.State is DeviceEditState.Edit or DeviceEditState.Locked)
                    {
                        e.Handled = true;
                        pending = _viewModel.RequestStatusChangeAsync(DeviceEditState.Ready);
                        // Returning inside try still runs the finally block, which then awaits the
                        // pending request.
                        return;
                    }

                    // In Ready, Shift+F7 starts ConfigureGroupAsync; plain F7 does nothing there
                    // because the first branch needs Edit or Locked.
                    if (e.KeyModifiers == KeyModifiers.Shift
                        && _viewModel.State == DeviceEditState.Ready)
                    {
                        e.Handled = true;
                        pending = _viewModel.ConfigureGroupAsync();
                        return;
                    }

                    if (e.KeyModifiers == KeyModifiers.Alt
                        && _viewModel.State == DeviceEditState.Ready)
                    {
                        e.Handled = true;
                        pending = _viewModel.RequestCancelAsync();
                        return;
                    }
                }
                else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.Control)
                {
                    // Ctrl+Enter acts only in Ready and only while CanSearchForLink holds;
                    // otherwise Handled stays false.
                    if (_viewModel.State == DeviceEditState.Ready
                        && _viewModel.CanSearchForLink)
                    {
                        // Clears the previous search status before the new link request starts.
                        _viewModel.SearchStatus?.Clear();
                        e.Handled = true;
                        pending = _viewModel.RequestLinkToSaleAsync();
                        return;
                    }
                }
            }
            finally
            {
                base.OnKeyDown(e);
                if (pending != null)
                    await pending;
            }
        }

        /// <summary>
        /// Lays out the date fields side by side for an items control.
        /// </summary>
        private static Control BuildDateItemsPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        private static Control BuildDateField()
        {
            // Unlabeled fields are 112 wide with a 4-unit right gap.
            var field = CreateDateField(112);
            field.Margin = new Thickness(0, 0, 4, 0);
            return field;
        }

        private static Control BuildLabeledDateField()
        {
            // The header is 96 wide and trims to at most two lines, so a long Label cannot widen
            // the row.
            var header = new TextBlock
            {
                Width = 96,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0)
            };
            header.Classes.Add("device-head");
            header.Bind(TextBlock.TextProperty, new Binding("Label"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0)
            };
            panel.Children.Add(header);
            // The labeled variant uses a narrower 104-wide field next to its header.
            panel.Children.Add(CreateDateField(104));
            return panel;
        }

        private static DatePickerBox CreateDateField(double width)
        {
            var field = new DatePickerBox
            {
                Width = width,
                VerticalAlignment = VerticalAlignment.Center
            };
            field.Classes.Add("device-date");
            field.Bind(DatePickerBox.RuleProperty, new Binding("Rule"));
            // Text and Date are two-way, so typed or picked values flow back to the bound item;
            // the remaining bindings only read from it.
            field.Bind(DatePickerBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
            field.Bind(DatePickerBox.SelectedDateProperty, new Binding("Date") { Mode = BindingMode.TwoWay });
            field.Bind(DatePickerBox.PlaceholderProperty, new Binding("Placeholder"));
            field.Bind(DatePickerBox.AccessibleNameProperty, new Binding("Label"));
            field.Bind(DatePickerBox.CalendarLabelProperty, new Binding("CalendarLabel"));
            return field;
        }
    }
}
