using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The lock screen: pick a staff member, then sign in with their password or PIN; a forced credential change
/// replaces the sign-in block until it is done or cancelled.
/// </summary>
public sealed partial class SignInView : UserControl
{
    private readonly SignInViewModel model;

    public SignInView(SignInViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        this.model = model;
        DataContext = model;
        InitializeComponent();
        // The keyboard goes to the chosen account's PIN or password box: when shown, once the screen it covers has
        // put its own keyboard back (the till does after each of its keys), and whenever the model asks.
        model.FocusRequested += (_, _) => Dispatcher.UIThread.Post(FocusCredential, DispatcherPriority.Loaded);
        Loaded += (_, _) => Dispatcher.UIThread.Post(FocusCredential, DispatcherPriority.Input);
    }

    private void FocusCredential() => (model.IsPinMode ? PinEntry : PasswordEntry).Focus();

    /// <summary>A click on a row, the chosen one included, hands the keyboard back to its box.</summary>
    private void OnUserTapped(object? sender, TappedEventArgs e) => FocusCredential();

    private void OnSubmit(object? sender, RoutedEventArgs e) =>
        SerialNumbersPageView.Observe(model.IsPinMode ? model.SignInWithPinAsync() : model.SubmitAsync());

    private void OnSwitchMethod(object? sender, RoutedEventArgs e) => model.SwitchMethod();

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        model.Clear();
        FocusCredential();
    }

    private void OnForgotPassword(object? sender, RoutedEventArgs e) => model.ForgotPassword();

    private void OnChangeSubmit(object? sender, RoutedEventArgs e) =>
        SerialNumbersPageView.Observe(model.ChangeCredentialAsync());

    private void OnChangeCancel(object? sender, RoutedEventArgs e) => model.CancelChange();
}
