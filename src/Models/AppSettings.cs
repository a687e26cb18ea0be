namespace EasyPlanDesktop.Models;

public sealed class AppSettings
{
    public string EasyPlanUrl { get; set; } = "https://planner.example/";
    public bool StartWithWindows { get; set; }
    public bool StartInWallpaperMode { get; set; }
    public bool Muted { get; set; }
    public bool DevToolsEnabled { get; set; }

    /// <summary>"Primary" for the primary screen, "All" for the whole virtual screen.</summary>
    public string MonitorMode { get; set; } = "Primary";

    public bool UseCustomBounds { get; set; }
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 720;

    // Every member is a string or a value type, so a member-wise copy is independent.
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
