/*
 * Immutable progress snapshot pairing a stage name with optional detail, byte counts, limit, log
 * path and percentage.
 */
namespace Garvira.Desktop.Shared;

public sealed record OperationUpdate(
    string Stage,
    string Detail = "",
    long CompletedBytes = 0,
    long TotalBytes = 0,
    int LimitSeconds = 0,
    string LogPath = "",
    double? OverallPercent = null);
