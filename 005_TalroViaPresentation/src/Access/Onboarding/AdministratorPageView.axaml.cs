/*
 * Hosts the administrator page. Each button handler first conceals both password boxes, then
 * forwards the press to the view model held as its data context. The change-name link takes the
 * same path as going back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding
{
    public sealed partial class AdministratorPageView : UserControl
    {
        public AdministratorPageView(AdministratorPageViewModel viewModel)
        {
            ArgumentNullException.ThrowIfNull(viewModel);
            this.DataContext = viewModel;
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs before every forward, back or account change, so neither box is left revealed when
        /// the page changes; a box that cannot be found is skipped.
        /// </summary>
        private void Conceal()
        {
            this.FindControl<PasswordBox>("PasswordBox")?.Conceal();
            this.FindControl<PasswordBox>("ConfirmPasswordBox")?.Conceal();
        }

        private void OnContinue(object? sender, RoutedEventArgs e)
        {
            this.Conceal();
            ((AdministratorPageViewModel)this.DataContext!).Continue();
        }

        private void OnBack(object? sender, RoutedEventArgs e)
        {
            this.Conceal();
            ((AdministratorPageViewModel)this.DataContext!).GoBack();
        }

        private void OnUseOtherGoogle(object? sender, RoutedEventArgs e)
        {
            this.Conceal();
            ((AdministratorPageViewModel)this.DataContext!).UseDifferentAccount();
        }

        private void OnChangeName(object? sender, RoutedEventArgs e)
        {
            this.OnBack(sender, e);
        }
    }
}
