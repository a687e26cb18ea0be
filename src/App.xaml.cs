using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace EasyPlanDesktop;

public partial class App : Application
{
    private bool _restartRequested;

    /// <summary>
    /// Marks that this program starts again once it has exited, after MainWindow has released
    /// the wallpaper, the tray icon and the hotkeys.
    /// </summary>
    public void RequestRestart() => _restartRequested = true;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // SystemEvents holds static events, so the handler is removed before the process ends.
        SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        base.OnExit(e);
        var processPath = Environment.ProcessPath;
        if (_restartRequested && !string.IsNullOrEmpty(processPath))
        {
            Process.Start(new ProcessStartInfo(processPath) { UseShellExecute = false });
        }
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Raised off the UI thread; the hidden mode calls run on the dispatcher in the order their
        // comments fix: prepare, then hide; un-hide, restore, then show.
        Dispatcher.BeginInvoke(() =>
        {
            if (MainWindow is not EasyPlanDesktop.MainWindow window) return;
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                window.PrepareForHiddenMode();
                window.SetHiddenPresentation(true);
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                window.SetHiddenPresentation(false);
                window.RestoreAfterHiddenMode();
                window.ShowAfterHiddenMode();
            }
        });
    }
}
