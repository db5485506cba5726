namespace TalroVia.Presentation.Views;

/// <summary>Which of the two sums carries a balance; a zero has no direction at all.</summary>
public enum BalanceDirection { Clear, OwesYou, YouOwe }
