namespace TalroVia.Persistence.Sales;

/// <summary>
/// The SQL terms that say whether a return document still stands: a return is
/// live until a return void names it or a correction replaces it. Each term takes
/// the SQL expression of the return's uid and is spliced into the caller's query;
/// it carries no placeholder of its own.
/// </summary>
internal static class ReturnStanding
{
    /// <summary>True when a return void names the return.</summary>
    internal static string IsVoided(string returnUid) =>
        $"EXISTS (SELECT 1 FROM return_void rs_v WHERE rs_v.return_uid = {returnUid})";

    /// <summary>True when a correction has replaced the return with another.</summary>
    internal static string IsReplaced(string returnUid) =>
        $"EXISTS (SELECT 1 FROM return_correction rs_c WHERE rs_c.replaces_return_uid = {returnUid})";

    /// <summary>The return is neither voided nor replaced, so its lines and money count.</summary>
    internal static string Live(string returnUid) =>
        $"(NOT {IsVoided(returnUid)} AND NOT {IsReplaced(returnUid)})";

    /// <summary>
    /// The return's cash left its session's drawer and did not come back: a void, or
    /// a correction's replacement, recorded in the same session puts the cash back; one
    /// in a later session leaves the earlier drawer as it was counted.
    /// </summary>
    internal static string LiveForDrawer(string returnUid) =>
        $"NOT EXISTS (SELECT 1 FROM return_void rs_d WHERE rs_d.return_uid = {returnUid} AND rs_d.session_uid IS "
        + $"(SELECT rs_r.session_uid FROM return_document rs_r WHERE rs_r.uid = {returnUid}))"
        + $" AND NOT EXISTS (SELECT 1 FROM return_correction rs_c JOIN return_document rs_n ON rs_n.uid = rs_c.replacement_return_uid"
        + $" WHERE rs_c.replaces_return_uid = {returnUid} AND rs_n.session_uid IS (SELECT rs_r.session_uid FROM return_document rs_r WHERE rs_r.uid = {returnUid}))";
}
