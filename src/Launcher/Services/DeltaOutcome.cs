namespace Garvira.Launcher.Services;

/// <summary>
/// How preparing an update from the installed files ended. Only Prepared carries an update.
/// </summary>
public enum DeltaOutcome
{
    NoSignedInstall,
    SiteWithoutFiles,
    NoSavings,
    Prepared,
}
