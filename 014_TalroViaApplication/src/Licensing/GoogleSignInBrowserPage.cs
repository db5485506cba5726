namespace TalroVia.Application.Licensing;

/// <summary>
/// The page the browser shows once Google hands control back to this program, in the
/// cashier's language.
/// </summary>
/// <param name="Title">The page's heading.</param>
/// <param name="Message">The line telling the cashier to return to the program.</param>
public sealed record GoogleSignInBrowserPage(string Title, string Message);
