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
        Assert.False(watch.ObserveLength("GARVIRA.pck", 80, 3));
        Assert.False(watch.ObserveLength("GARVIRA.pck", 200, 4));
        Assert.Contains("\"outputBytes\":250", watch.Event());
    }

    [Fact]
    public void ExportWatchFailsWithoutInitialProgressAndAfterAnIdleStretch()
    {
        var watch = new ExportProgressWatch();
        Assert.Null(watch.Failure(59, 60, 30));
        Assert.Equal("no-initial-export-progress", watch.Failure(60, 60, 30));

        watch.ObserveLength("GARVIRA.exe", 10, 40);
        Assert.Null(watch.Failure(69, 60, 30));
        Assert.Equal("no-real-export-progress", watch.Failure(70, 60, 30));
    }

    [Fact]
    public void InstallWatchFailsPastTheEmergencyLimitAndWithoutAnyRun()
    {
        var watch = new InstallProgressWatch();

        Assert.Null(watch.Failure(59, 60, 30, 600));
        Assert.Equal("no-initial-progress", watch.Failure(60, 60, 30, 600));
        Assert.Equal("emergency-limit", watch.Failure(600, 6000, 30, 600));
    }
}
