namespace TalroVia.Domain.Inventory;

/// <summary>
/// When a device's IMEI was last verified against the device itself, and by whom.
/// </summary>
/// <param name="On">The date the device was last checked.</param>
/// <param name="ByUid">The employee who checked it.</param>
public readonly record struct ImeiCheck(DateOnly On, Guid ByUid);
