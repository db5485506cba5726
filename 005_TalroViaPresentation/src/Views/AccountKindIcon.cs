namespace TalroVia.Presentation.Views;

/// <summary>Which icon an account is drawn with.</summary>
public enum AccountKindIcon { Cash, Bank, Card, Wallet, Other }
