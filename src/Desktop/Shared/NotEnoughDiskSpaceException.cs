namespace Garvira.Desktop.Shared;

/// <summary>
/// The drive that a download or install writes to has less free space than it needs. Drive is the
/// drive root ("D:\"), empty when it is unknown.
/// </summary>
public sealed class NotEnoughDiskSpaceException(string drive, long required, long available)
    : IOException($"Недостаточно места на диске {drive}: нужно {required} байт, свободно {available} байт.")
{
    public string Drive { get; } = drive;
    public long Required { get; } = required;
    public long Available { get; } = available;
}
