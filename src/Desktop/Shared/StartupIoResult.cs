namespace Garvira.Desktop.Shared;

/// <summary>
/// How a watched startup ended: IdleTimedOut when the process did no I/O for the idle limit,
/// Exited when it ended on its own; Bytes is the I/O counted while it ran.
/// </summary>
public sealed record StartupIoResult(bool IdleTimedOut, bool Exited, long Bytes, double Seconds);
