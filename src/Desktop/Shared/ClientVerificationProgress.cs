namespace Garvira.Desktop.Shared;

/// <summary>Progress of a package check: the percent done and the file being compared.</summary>
public sealed record ClientVerificationProgress(double Percent, string FileName);
