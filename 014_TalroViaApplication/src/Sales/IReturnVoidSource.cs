namespace TalroVia.Application.Sales;

/// <summary>Answers the undo screen's open question — whether taking back what was returned still has somewhere to stand.</summary>
public interface IReturnVoidSource
{
    /// <summary>
    /// Null means nothing stands in the way of undoing the return; a refusal names what does.
    /// </summary>
    ReturnVoidRefusal? Check(ReturnVoidPlan plan);
}
