using System;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One restorable file's entry in the newer-data prompt.</summary>
public sealed record NewerDataBackup(string Path, string FileName, long SizeBytes, DateTimeOffset? TakenUtc, bool IsChecked, bool IsNewer = false);
