/*
 * Reads, writes and consumes the stored update note; Consume reports its result as a bool.
 */
namespace TalroVia.Application.Updates;

public interface IUpdateNoteStore
{
    UpdateNote Read();
    void Write(UpdateNote note);
    bool Consume();
}
