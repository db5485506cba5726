using System;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
    /// <summary>Whether one saved pack level is used by a document, and so locked against change.</summary>
    private readonly record struct PackLockState(Guid Uid, bool Used);
}
