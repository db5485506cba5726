namespace TalroVia.Presentation.ViewModels;

/// <summary>One account as the sign-in list shows it.</summary>
public sealed record SignInUserRow(System.Guid Uid, string DisplayName, string Role, string Initials);
