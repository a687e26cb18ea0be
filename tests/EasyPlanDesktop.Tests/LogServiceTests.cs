using EasyPlanDesktop.Services;

namespace EasyPlanDesktop.Tests;

public class LogServiceTests
{
    [Fact]
    public void EachLevelAddsItsLineToTodaysFile()
    {
        var marker = Guid.NewGuid().ToString("N");

        LogService.Info("info " + marker);
        LogService.Warn("warn " + marker);
        LogService.Error("error " + marker, new InvalidOperationException("broken " + marker));

        var logFile = Path.Combine(LogService.LogDirectory, $"easyplan-{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(logFile);
        Assert.Contains("[INFO] info " + marker, text);
        Assert.Contains("[WARN] warn " + marker, text);
        Assert.Contains("[ERROR] error " + marker, text);
        Assert.Contains("InvalidOperationException: broken " + marker, text);
    }
}
