/*
 * None is 0 and so the default; nine refusal reasons follow, numbered 1 to 9.
 */
namespace TalroVia.Presentation.Setup;

public enum StartOverRefusal
{
    None = 0,

    OtherWindowsAccount,

    FilesNotDeletable,

    DatastoreInUse,

    PairedClient,

    ActivePeers,

    ServerUnreachable,

    NotAllowed,

    SurveyFailed,

    Locked
}
