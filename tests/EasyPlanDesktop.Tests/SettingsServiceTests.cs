using EasyPlanDesktop.Models;
using EasyPlanDesktop.Services;

namespace EasyPlanDesktop.Tests;

public class SettingsServiceTests
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EasyPlan", "settings.json");

    [Fact]
    public void SavedSettingsAreLoadedBackByANewService()
    {
        var saved = new AppSettings
        {
            EasyPlanUrl = "https://planner.test/board",
            StartWithWindows = true,
            StartInWallpaperMode = true,
            Muted = true,
            DevToolsEnabled = true,
            MonitorMode = "All",
            UseCustomBounds = true,
            WindowX = 10,
            WindowY = 20,
            WindowWidth = 800,
            WindowHeight = 600
        };

        new SettingsService().Save(saved);
        var loaded = new SettingsService().Load();

        Assert.Equal(saved.EasyPlanUrl, loaded.EasyPlanUrl);
        Assert.True(loaded.StartWithWindows);
        Assert.True(loaded.StartInWallpaperMode);
        Assert.True(loaded.Muted);
        Assert.True(loaded.DevToolsEnabled);
        Assert.Equal("All", loaded.MonitorMode);
        Assert.True(loaded.UseCustomBounds);
        Assert.Equal((10, 20, 800, 600), (loaded.WindowX, loaded.WindowY, loaded.WindowWidth, loaded.WindowHeight));
    }

    [Fact]
    public void LoadWithoutAFileGivesTheDefaults()
    {
        File.Delete(SettingsPath);

        AssertDefaults(new SettingsService().Load());
    }

    [Fact]
    public void LoadOfABrokenFileGivesTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, "{ \"EasyPlanUrl\": ");

        AssertDefaults(new SettingsService().Load());
    }

    [Fact]
    public void ChangingACloneLeavesItsSourceAsItWas()
    {
        var source = new AppSettings();

        var clone = source.Clone();
        clone.EasyPlanUrl = "https://other.test/";
        clone.Muted = true;
        clone.WindowWidth = 300;

        Assert.Equal("https://planner.example/", source.EasyPlanUrl);
        Assert.False(source.Muted);
        Assert.Equal(1280, source.WindowWidth);
    }

    private static void AssertDefaults(AppSettings settings)
    {
        Assert.Equal("https://planner.example/", settings.EasyPlanUrl);
        Assert.Equal("Primary", settings.MonitorMode);
        Assert.False(settings.StartInWallpaperMode);
        Assert.False(settings.UseCustomBounds);
        Assert.Equal((0, 0, 1280, 720), (settings.WindowX, settings.WindowY, settings.WindowWidth, settings.WindowHeight));
    }
}
