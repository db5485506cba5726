/*
 * Results of exporting a record, from done through file failure.
 */
namespace TalroVia.Presentation.ViewModels;

public enum RecordExportKind
{
    Done = 1,
    Cancelled = 2,
    Unrepresentable = 3,
    Refused = 4,
    FileFailed = 5,
}
