using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The "Continue with Google" sign-in button.
/// </summary>
public sealed class GoogleSignInButton : Button
{
}
