/*
 * Lists the kinds of numbered sequence, and the verdicts for granting a sequence and for issuing
 * numbers from it.
 */
namespace TalroVia.Application.Sync;

public enum SequenceKind
{
    Barcode = 1,
    CustomerCode = 2,
    HeldOrderReference = 3
}

public enum SequenceGrantVerdict
{
    Granted = 1,
    NotCoordinator = 2
}

public enum SequenceIssueVerdict
{
    Issued = 1,
    NotGranted = 2,
    Exhausted = 3
}
