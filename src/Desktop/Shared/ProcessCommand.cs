/*
 * Immutable launch description that OwnedProcess.Start turns into ProcessStartInfo; output capture
 * and kill-on-owner-exit default to on.
 */
using System.Collections.Generic;

namespace Garvira.Desktop.Shared;

public sealed record ProcessCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    bool CaptureOutput = true,
    bool KillOnOwnerExit = true,
    IReadOnlyDictionary<string, string>? Environment = null);
