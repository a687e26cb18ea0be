using Microsoft.Win32;

namespace EasyPlanDesktop.Services;

public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EasyPlan";

    /// <summary>
    /// Adds or removes the current user's Run entry. Errors reach the callers, which report them.
    /// </summary>
    public static void Apply(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            runKey.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
