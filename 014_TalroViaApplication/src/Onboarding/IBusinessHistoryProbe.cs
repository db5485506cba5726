namespace TalroVia.Application.Onboarding;

/// <summary>
/// Whether the business already has any history of its own.
///
/// Re-casing a country's defaults deliberately refuses once this is
/// true: a back-office that starts writing tax rates against a database the cashier
/// has already closed down for the night would swap tax rules while a receipt can
/// still be printed. It is shown a notice and a guided path instead.
///
/// "History" is a *finalised* document and nothing else, and the implementation must
/// keep it that way. A draft is still being worked on, parking one carries a receipt
/// on screen, and an open day has no receipts yet - counting any of those as history
/// would refuse a correction the first evening of testing, which is exactly when the
/// business defaults are wrong. The rule names this "any finalised document or closed
/// day"; a closed day that held nothing is not history, because there is nothing in
/// it for switching the country to misrepresent.
///
/// Local by contract, for the same reason <c>OnboardingWorkspaceViewModel.LookupArea</c>
/// may read sqlite3 on its binding context: this is reachable from the screen that is
/// still rendering. A LAN peer that already holds history is not looked for - there is
/// no transport back from a peer, and telling this computer's operator about a
/// database that is not theirs would answer a question they did not ask.
/// </summary>
public interface IBusinessHistoryProbe
{
    /// <summary>True when at least one finalised document or closed day exists.</summary>
    bool HasFinalisedDocument();
}
