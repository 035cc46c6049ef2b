/*
 * Exercises the export and install watchdogs that turn observed file lengths and output lines into
 * progress events and stall verdicts. Observe methods return true only when a counter really
 * advances, and Failure reports a reason string or null from the current time and three or four
 * limits. Each test feeds timestamps in seconds by hand, so the idle windows can be traced
 * exactly.
 */
using Garvira.Desktop;

namespace Garvira.Tests.GameShared;

public sealed class ProgressWatchTests
{
    [Fact]
    public void ExportWatchCountsOnlyGrowthOfEachFile()
    {
        var watch = new ExportProgressWatch();

        Assert.True(watch.ObserveLength("GARVIRA.pck", 100, 1));
        Assert.True(watch.ObserveLength("GARVIRA.pck", 250, 2));
        // Lengths 80 and then 200 are both below the peak of 250, so neither counts and
        // outputBytes stays 250.
        Assert.False(watch.ObserveLength("GARVIRA.pck", 80, 3));
        Assert.False(watch.ObserveLength("GARVIRA.pck", 200, 4));
        Assert.Contains("\"outputBytes\":250", watch.Event());
    }

    [Fact]
    public void ExportWatchFailsWithoutInitialProgressAndAfterAnIdleStretch()
    {
        var watch = new ExportProgressWatch();
        Assert.Null(watch.Failure(59, 60, 30));
        // With no progress at all, the first limit of 60 ends the wait exactly at 60.
        Assert.Equal("no-initial-export-progress", watch.Failure(60, 60, 30));

        watch.ObserveLength("GARVIRA.exe", 10, 40);
        Assert.Null(watch.Failure(69, 60, 30));
        // The last advance was at 40, so the idle limit of 30 is reached at 70 and not at 69.
        Assert.Equal("no-real-export-progress", watch.Failure(70, 60, 30));
    }

    [Fact]
    public void ExportWatchAdvancesOnRisingExporterLinesAndReportsTheStall()
    {
        var watch = new ExportProgressWatch();

        // The terminal colour escapes are stripped before the percentage is read, which is why the
        // plain copy at 10 s is not counted as new.
        Assert.True(watch.ObserveLine("\u001b[1m[ 10% ] savepack | res://world.tscn\u001b[0m", 5));
        Assert.False(watch.ObserveLine("[ 10% ] savepack | res://world.tscn", 10));
        // A DONE line counts as a completed task even though it carries no percentage.
        Assert.True(watch.ObserveLine("[ DONE ] savepack", 20));
        Assert.True(watch.ObserveLine(ExportProgressWatch.InputPrefix + "4096", 30));
        // Repeating the same input byte count is not an advance.
        Assert.False(watch.ObserveLine(ExportProgressWatch.InputPrefix + "4096", 40));

        // packedFiles, percentageSteps and completedTasks are 1 each; no file length was observed,
        // so outputBytes is 0.
        Assert.Equal(ExportProgressWatch.Prefix + """{"schemaVersion":1,"packedFiles":1,"percentageSteps":1,"outputBytes":0,"completedTasks":1,"inputBytes":4096}""", watch.Event());
        Assert.Null(watch.Failure(59, 60, 30));
        // The last advance was at 30, so 30 idle seconds end it at 60.
        Assert.Equal("no-real-export-progress", watch.Failure(60, 60, 30));
    }

    [Fact]
    public void InstallWatchAdvancesOnTheHelpersRisingLinesAndReportsTheStall()
    {
        var watch = new InstallProgressWatch();
        string Line(long sequence, long bytes) => InstallProgressWatch.Prefix
            + $$"""{"run":"r1","sequence":{{sequence}},"stage":1,"processedBytes":{{bytes}},"completedFiles":0}""";

        Assert.True(watch.Observe(Line(1, 0), 5));
        Assert.True(watch.Observe(Line(2, 500), 20));
        // A higher sequence number with unchanged processedBytes does not advance.
        Assert.False(watch.Observe(Line(3, 500), 40));
        // A line without the prefix is ignored.
        Assert.False(watch.Observe("Установка…", 45));

        Assert.Null(watch.Failure(49, 60, 30, 600));
        // The last advance was at 20, so the idle limit of 30 is reached at 50.
        Assert.Equal("no-real-progress", watch.Failure(50, 60, 30, 600));
    }

    [Fact]
    public void InstallWatchFailsPastTheEmergencyLimitAndWithoutAnyRun()
    {
        var watch = new InstallProgressWatch();

        Assert.Null(watch.Failure(59, 60, 30, 600));
        Assert.Equal("no-initial-progress", watch.Failure(60, 60, 30, 600));
        // At 600 the fourth argument, 600, gives emergency-limit even though the second argument
        // was raised to 6000.
        Assert.Equal("emergency-limit", watch.Failure(600, 6000, 30, 600));
    }
}
