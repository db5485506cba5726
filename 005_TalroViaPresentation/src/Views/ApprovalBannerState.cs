namespace TalroVia.Presentation.Views;

/// <summary>Where an approval banner's request stands.</summary>
public enum ApprovalBannerState { NeedsApproval, Approved, Refused }
