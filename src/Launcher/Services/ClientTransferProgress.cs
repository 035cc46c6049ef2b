namespace Garvira.Launcher.Services;

/// <summary>
/// One progress report of a client transfer; BytesPerSecond leaves out paused time.
/// </summary>
public sealed record ClientTransferProgress(long Received, long Total, double BytesPerSecond);
