namespace TalroVia.Presentation.Access.Finishing;

/// <summary>What the finishing page is showing while the new shop is set up.</summary>
public enum FinishingPageMode
{
    Working,
    Unreachable,
    Refused,
    OnHold,
    ConfirmIdentity,
    ForeignData,
    Telephone,
}
