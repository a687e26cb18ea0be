/*
 * Runs the EasyPlan web page in a WebView2 browser and switches it between a wallpaper mode and an
 * interactive mode. In wallpaper mode the presentation host is attached behind the desktop,
 * MainWindow is hidden and ignores clicks, and the page is drawn in gray. In interactive mode it
 * is a normal focused window in original color. On load, the window gets its handle, hooks
 * WndProc, registers hot keys, moves PresentationRoot into the presentation host, builds the tray
 * menu, starts WebView2, enters the configured mode and starts a health timer. Tray items, hot
 * keys, Escape and closing all change state through the `_wallpaperMode` and `_hiddenModeActive`
 * flags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using EasyPlanDesktop.Interop;
using EasyPlanDesktop.Models;
using EasyPlanDesktop.Services;
using EasyPlanDesktop.Windows;
using WinFormsControls = System.Windows.Forms;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsSystemInformation = System.Windows.Forms.SystemInformation;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace EasyPlanDesktop;

public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly DesktopWallpaperHost _wallpaperHost = new();
    private readonly HotKeyService _hotKeyService = new();
    private readonly WebViewVisualModeService _webVisualModeService = new();
    /// <summary>
    /// Checks every five seconds that the wallpaper attachment still exists. It is started at the
    /// end of Window_Loaded and stopped in Window_Closing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _shellHealthTimer;

    /// <summary>
    /// Replaced as a whole object whenever the settings or size dialog returns OK, and saved right
    /// away.
    /// </summary>
    private AppSettings _settings;
    private WinFormsControls.NotifyIcon? _trayIcon;
    private Icon? _trayAppIcon;
    /// <summary>
    /// Stays zero until Window_Loaded runs, so the mode and bounds methods return early if they are
    /// called before that.
    /// </summary>
    private nint _windowHandle;
    private System.Windows.Interop.HwndSource? _hwndSource;
    private bool _wallpaperMode;
    /// <summary>
    /// If this is false, PresentationRoot stays as the window's own content and every request for
    /// wallpaper mode falls back to interactive mode.
    /// </summary>
    private bool _presentationHostReady;
    /// <summary>
    /// Window_Closing cancels any close unless this is set, and turns the close into a switch to
    /// wallpaper mode.
    /// </summary>
    private bool _allowClose;
    private bool _webViewReady;
    /// <summary>
    /// Set when the WebView2 browser process exits. The retry path then restarts the whole
    /// application instead of reloading the page.
    /// </summary>
    private bool _webViewRequiresRestart;
    /// <summary>
    /// Makes sure the visibility values are saved only once, so a second hide call cannot overwrite
    /// them with values that are already hidden.
    /// </summary>
    private bool _hiddenPresentationStateCaptured;
    private bool _hiddenModeActive;
    private bool _wallpaperModeBeforeHidden;
    /// <summary>
    /// Exists only during a wallpaper-mode startup. The first NavigationCompleted event completes
    /// it with that navigation's success value.
    /// </summary>
    private TaskCompletionSource<bool>? _initialNavigationCompletion;
    private Visibility _browserVisibilityBeforeHidden;
    private Visibility _statusVisibilityBeforeHidden = Visibility.Collapsed;

    internal nint WallpaperPresentationHandle => _wallpaperHost.WallpaperWindowHandle;

    /// <summary>
    /// True only when the flag is set and the attached host window still exists. The flag alone can
    /// be left stale after an Explorer restart.
    /// </summary>
    internal bool IsWallpaperPresentationActive => _wallpaperMode && _wallpaperHost.IsAttachedWindowAlive();

    internal bool IsClassicWallpaperPresentationActive => _wallpaperMode && _wallpaperHost.IsClassicWallpaperPresentationActive;
    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        // When starting in wallpaper mode, the window is placed at -32000,-32000 with the target
        // size and without activation. This way it never shows on screen before the presentation
        // host takes over. Math.Max keeps both sizes at least 1.
        if (_settings.StartInWallpaperMode)
        {
            var target = GetEffectiveWindowBounds();
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowActivated = false;
            Left = -32000;
            Top = -32000;
            Width = Math.Max(1, target.Width);
            Height = Math.Max(1, target.Height);
        }
        _shellHealthTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _shellHealthTimer.Tick += ShellHealthTimer_Tick;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(_windowHandle);
        _hwndSource?.AddHook(WndProc);
        _hotKeyService.Register(_windowHandle);
        var bounds = GetEffectiveWindowBounds();

        // Detach before creating the WPF presentation HwndSource. In wallpaper mode the
        // stable presentation host becomes the child WPF root; MainWindow remains the hidden owner.
        DetachPresentationRootOnce();
        // The presentation host is sized at origin 0,0 because it is placed inside the owner
        // window, not positioned on the screen.
        _presentationHostReady = _wallpaperHost.InitializePresentation(
            PresentationRoot,
            _windowHandle,
            new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height));
        if (!_presentationHostReady)
        {
            // Puts PresentationRoot back as the window content so the page can still be shown in a
            // plain WPF window.
            Content = PresentationRoot;
            LogService.Warn("Stable presentation HwndSource 초기화 실패; 일반 WPF 창 모드로 유지합니다.");
        }

        CreateTrayIcon();
        // A wallpaper startup leaves the off-screen placement in place, because EnterWallpaperMode
        // later sets the real bounds on the host.
        if (!_settings.StartInWallpaperMode)
        {
            ApplyTargetBounds();
        }
        // A failure to sync the Windows startup entry is only logged, so the app still starts.
        try
        {
            StartupService.Apply(_settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            LogService.Error("Windows 자동 실행 초기 동기화 실패", ex);
        }
        // WebView2 is awaited before the mode is entered, so Browser.CoreWebView2 already exists
        // when the visual mode is applied.
        await InitializeWebViewAsync();
        if (_settings.StartInWallpaperMode)
        {
            EnterWallpaperMode();
        }
        else
        {
            EnterInteractiveMode();
        }
        _shellHealthTimer.Start();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // Browser profile data lives in a fixed folder under the user's local application
            // data, which is created if missing.
            var userDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EasyPlan", "WebView2");
            Directory.CreateDirectory(userDataDir);
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataDir);

            // Accept drag/drop unless the window starts attached to the wallpaper host.
            Browser.AllowExternalDrop = !_settings.StartInWallpaperMode;
            await Browser.EnsureCoreWebView2Async(environment);

            Browser.CoreWebView2.Settings.AreDevToolsEnabled = _settings.DevToolsEnabled;
            Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
            Browser.CoreWebView2.IsMuted = _settings.Muted;
            // The handler is removed before it is added, so running this method again from the
            // retry path does not attach Escape handling twice.
            Browser.PreviewKeyDown -= Browser_PreviewKeyDown;
            Browser.PreviewKeyDown += Browser_PreviewKeyDown;

            Browser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
            // Only the exit of the browser process marks the view as needing a restart. Renderer
            // exits or hangs only show a status that offers a reload.
            Browser.CoreWebView2.ProcessFailed += (_, args) =>
            {
                LogService.Warn($"WebView2 process failed: {args.ProcessFailedKind}, reason={args.Reason}");
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    _webViewReady = false;
                    _webViewRequiresRestart = true;
                    ShowStatus(
                        "WebView2 브라우저 프로세스가 종료되었습니다.",
                        "[다시 시도]를 누르면 EasyPlan만 재시작합니다. EasyPlan 서버에는 영향을 주지 않습니다.");
                }
                else if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    ShowStatus(
                        "WebView2 화면 프로세스 오류",
                        "[다시 시도]를 누르면 현재 EasyPlan 화면을 다시 불러옵니다.");
                }
                else if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    ShowStatus("EasyPlan 화면이 응답하지 않습니다.", "잠시 후에도 복구되지 않으면 [다시 시도]로 새로고침하세요.");
                }
            };
            // Any new navigation clears an old error overlay, and NavigationCompleted shows it
            // again if the load fails.
            Browser.CoreWebView2.NavigationStarting += (_, _) => HideStatus();
            // Every new-window request is handled here, so no separate browser window ever opens.
            // http and https links load in this view. File and UNC links are blocked.
            Browser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    Browser.CoreWebView2.Navigate(uri.AbsoluteUri);
                    return;
                }

                if (uri.IsFile || uri.IsUnc)
                {
                    LogService.Warn($"외부 링크 실행 차단: {uri.Scheme}");
                    return;
                }

                try
                {
                    // Other schemes go through WebView2's own external protocol handling,
                    // which asks the user before launching the registered application.
                    Browser.CoreWebView2.Navigate(uri.AbsoluteUri);
                }
                catch (Exception ex)
                {
                    LogService.Error($"외부 링크 실행 실패: {uri.Scheme}", ex);
                }
            };

            // Only a wallpaper startup waits for the first page load, so the page is drawn before
            // the window is attached behind the desktop.
            TaskCompletionSource<bool>? initialNavigation = null;
            if (_settings.StartInWallpaperMode)
            {
                initialNavigation = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _initialNavigationCompletion = initialNavigation;
            }

            _webViewReady = true;
            _webViewRequiresRestart = false;
            NavigateHome();

            if (initialNavigation is not null)
            {
                // Waits for the first navigation or 15 seconds, whichever comes first.
                var completed = await Task.WhenAny(
                    initialNavigation.Task,
                    Task.Delay(TimeSpan.FromSeconds(15)));
                // After a successful load, the code waits for one dispatcher pass at Render
                // priority plus 100 ms, so a first frame exists before wallpaper mode starts. A
                // failed load falls through, and its status overlay is already set by
                // NavigationCompleted.
                if (completed == initialNavigation.Task && await initialNavigation.Task)
                {
                    await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(100);
                    return;
                }

                // On timeout the pending source is cleared, so a later NavigationCompleted has
                // nothing left to complete.
                if (completed != initialNavigation.Task)
                {
                    LogService.Warn("Wallpaper startup: initial EasyPlan navigation did not complete within 15 seconds; continuing with the existing status/error presentation.");
                    _initialNavigationCompletion = null;
                }
            }
        }
        catch (Exception ex)
        {
            // With the view marked not ready, NavigateHome and ApplyCurrentVisualMode do nothing,
            // and the retry path calls this method again.
            _webViewReady = false;
            LogService.Error("WebView2 초기화 실패", ex);
            ShowStatus(
                "WebView2를 시작할 수 없습니다.",
                "Microsoft Edge WebView2 Runtime이 설치되어 있는지 확인하세요.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Escape in interactive mode returns to wallpaper mode. BeginInvoke runs the switch after the
    /// key event has finished, not while the browser is still handling it.
    /// </summary>
    private void Browser_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_wallpaperMode || e.Key != System.Windows.Input.Key.Escape)
        {
            return;
        }

        e.Handled = true;
        Dispatcher.BeginInvoke(EnterWallpaperMode);
    }

    private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The pending source is read and cleared before it is completed, so only the first
        // navigation after startup can resolve it.
        var pendingNavigation = _initialNavigationCompletion;
        _initialNavigationCompletion = null;
        pendingNavigation?.TrySetResult(e.IsSuccess);

        if (e.IsSuccess)
        {
            HideStatus();
            // The gray or color mode is applied again to each page that loads successfully.
            ApplyCurrentVisualMode();
            LogService.Info($"Navigation success: {Browser.Source}");
        }
        else
        {
            LogService.Warn($"Navigation failed: {e.WebErrorStatus}, url={Browser.Source}");
            ShowStatus(
                "EasyPlan에 연결할 수 없습니다.",
                $"주소: {_settings.EasyPlanUrl}\n오류: {e.WebErrorStatus}\n\n서버 주소와 네트워크 상태를 확인하세요.");
        }
    }

    private void NavigateHome()
    {
        // Does nothing until WebView2 has been set up, so calling it early or after a failed setup
        // is harmless.
        if (!_webViewReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            Browser.CoreWebView2.Navigate(_settings.EasyPlanUrl);
        }
        catch (ArgumentException ex)
        {
            // An address that is not absolute (no http:// or https://) is refused by Navigate; the
            // view stays ready so a corrected address from the settings loads at once.
            LogService.Warn($"Navigation failed: invalid address, url={_settings.EasyPlanUrl}, error={ex.Message}");
            ShowStatus(
                "EasyPlan에 연결할 수 없습니다.",
                $"주소: {_settings.EasyPlanUrl}\n오류: {ex.Message}\n\n서버 주소와 네트워크 상태를 확인하세요.");
        }
    }

    private void EnterWallpaperMode()
    {
        // Ignored while hidden mode is active or before the window handle exists.
        if (_hiddenModeActive || _windowHandle == nint.Zero) return;
        if (!_presentationHostReady)
        {
            _wallpaperMode = false;
            EnterInteractiveMode();
            ShowStatus("Windows 바탕화면 연결 실패", "WPF/Win32 전용 표시 호스트를 만들지 못해 일반 창 모드로 유지합니다.");
            return;
        }

        // Turns off hit testing on both the root and the browser and blocks external drops, so the
        // desktop behind gets all mouse input.
        Topmost = false;
        ShowInTaskbar = false;
        PresentationRoot.IsHitTestVisible = false;

        // Wallpaper mode should not initialize WebView2 HTML desktop drag/drop.
        Browser.AllowExternalDrop = false;
        Browser.IsHitTestVisible = false;

        var bounds = GetEffectiveWindowBounds();
        // On success MainWindow is hidden. It stays the owner while the presentation host shows
        // the page behind the desktop icons.
        if (_wallpaperHost.AttachToWallpaper(bounds))
        {
            _wallpaperMode = true;
            Hide();
            ApplyCurrentVisualMode();
            UpdateTrayText();
            LogService.Info($"Wallpaper mode entered with stable HwndSource. strategy={_wallpaperHost.LastStrategy}, " +
                            $"hwnd=0x{_wallpaperHost.WallpaperWindowHandle.ToInt64():X}");
        }
        else
        {
            // If the desktop hierarchy cannot be found, the code falls back to interactive mode
            // and keeps the web page usable.
            _wallpaperMode = false;
            EnterInteractiveMode();
            ShowStatus(
                "Windows 바탕화면 연결 실패",
                "현재 Explorer의 바탕화면 계층을 찾지 못해 일반 창 모드로 전환했습니다. EasyPlan 웹 기능은 계속 사용할 수 있습니다.");
        }
    }

    private void EnterInteractiveMode()
    {
        // Clears the wallpaper flag before applying the visual mode, so the page goes back to
        // original color.
        if (_hiddenModeActive || _windowHandle == nint.Zero) return;
        _wallpaperMode = false;
        ApplyCurrentVisualMode();
        Browser.AllowExternalDrop = true;

        PresentationRoot.IsHitTestVisible = true;
        Browser.IsHitTestVisible = true;
        ShowInTaskbar = false;
        Topmost = false;
        ApplyTargetBounds();

        // Puts the presentation host back inside MainWindow, at origin 0,0 and with the effective
        // size.
        if (_presentationHostReady)
        {
            var bounds = GetEffectiveWindowBounds();
            _wallpaperHost.AttachToInteractive(new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height), true);
        }

        Show();
        // The Win32 show, foreground and WPF focus calls together make sure that keyboard input
        // reaches the browser after the window has been hidden.
        NativeMethods.ShowWindow(_windowHandle, 9);
        NativeMethods.SetForegroundWindow(_windowHandle);
        Activate();
        Focus();
        Browser.Focus();
        System.Windows.Input.Keyboard.Focus(Browser);
        UpdateTrayText();
        LogService.Info("Interactive mode entered with stable child HwndSource under MainWindow.");
    }

    /// <summary>
    /// A WPF element can have only one parent, so PresentationRoot must leave Content before the
    /// presentation host can take it. The check makes a repeated call do nothing.
    /// </summary>
    private void DetachPresentationRootOnce()
    {
        if (ReferenceEquals(Content, PresentationRoot))
        {
            Content = null;
        }
    }

    private void ToggleMode()
    {
        if (_wallpaperMode) EnterInteractiveMode();
        else EnterWallpaperMode();
    }

    /// <summary>
    /// Declared async void, so any failure is caught and logged here instead of escaping. The mode
    /// is read before the await, so the log matches the mode that was requested.
    /// </summary>
    private async void ApplyCurrentVisualMode()
    {
        if (!_webViewReady || Browser.CoreWebView2 is null)
        {
            return;
        }

        var requestedWallpaperMode = _wallpaperMode;
        try
        {
            await _webVisualModeService.SetGray256Async(Browser.CoreWebView2, requestedWallpaperMode);
            LogService.Info(requestedWallpaperMode
                ? "Visual mode applied: wallpaper=gray256"
                : "Visual mode applied: interactive=original-color");
        }
        catch (Exception ex)
        {
            LogService.Error("WebView visual mode apply failed", ex);
        }
    }

    private System.Drawing.Rectangle GetTargetAreaBounds()
    {
        // "All" (any letter case) means the virtual screen that covers every monitor. Otherwise
        // the primary screen is used, or the virtual screen if there is no primary screen.
        if (string.Equals(_settings.MonitorMode, "All", StringComparison.OrdinalIgnoreCase))
        {
            return WinFormsSystemInformation.VirtualScreen;
        }

        return WinFormsScreen.PrimaryScreen?.Bounds ?? WinFormsSystemInformation.VirtualScreen;
    }

    /// <summary>
    /// Returns the whole target area unless custom bounds are on. Example with a 1920x1080 area at
    /// 0,0: width 3000 becomes 1920, width 100 becomes 200, and X 1800 with width 400 becomes 1520.
    /// The result is then offset by the area's left and top.
    /// </summary>
    private System.Drawing.Rectangle GetEffectiveWindowBounds()
    {
        var area = GetTargetAreaBounds();
        if (!_settings.UseCustomBounds)
        {
            return area;
        }

        var screenW = Math.Max(1, area.Width);
        var screenH = Math.Max(1, area.Height);
        // Math.Min keeps the lower limit at or below the upper one, so Clamp does not throw on a
        // screen smaller than 200x150.
        var width = Math.Clamp(_settings.WindowWidth, Math.Min(200, screenW), screenW);
        var height = Math.Clamp(_settings.WindowHeight, Math.Min(150, screenH), screenH);
        var relX = Math.Clamp(_settings.WindowX, 0, Math.Max(0, screenW - width));
        var relY = Math.Clamp(_settings.WindowY, 0, Math.Max(0, screenH - height));
        return new System.Drawing.Rectangle(area.Left + relX, area.Top + relY, width, height);
    }

    private void ApplyTargetBounds()
    {
        var bounds = GetEffectiveWindowBounds();
        // In wallpaper mode with a live host, only the host is resized. MainWindow stays hidden
        // where it is.
        if (_wallpaperMode && _wallpaperHost.IsAttachedWindowAlive())
        {
            _wallpaperHost.UpdateWallpaperBounds(bounds);
            return;
        }

        if (_windowHandle == nint.Zero)
        {
            return;
        }

        // MainWindow is moved in screen coordinates, and the child presentation is then resized at
        // origin 0,0 to fill it.
        NativeMethods.SetWindowPos(
            _windowHandle,
            nint.Zero,
            bounds.Left,
            bounds.Top,
            Math.Max(1, bounds.Width),
            Math.Max(1, bounds.Height),
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED | NativeMethods.SWP_SHOWWINDOW);

        if (_presentationHostReady)
        {
            _wallpaperHost.UpdateInteractiveBounds(new System.Drawing.Rectangle(0, 0, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)));
        }
    }

    private void ShellHealthTimer_Tick(object? sender, EventArgs e)
    {
        // Checks only in active wallpaper mode; hidden mode suspends the attachment on purpose.
        if (_hiddenModeActive || !_wallpaperMode) return;

        // Losing MainWindow's own handle, or the presentation window that an Explorer restart
        // destroys with its host, cannot be repaired in place, so the whole application restarts.
        if (!NativeMethods.IsWindow(_windowHandle) || !_wallpaperHost.IsPresentationInitialized)
        {
            LogService.Warn("MainWindow 또는 presentation HWND가 사라져 EasyPlan을 재시작합니다.");
            RequestApplicationRestart();
            return;
        }

        if (_wallpaperHost.IsAttachedWindowAlive())
        {
            return;
        }

        LogService.Warn("Explorer stable presentation HwndSource 연결이 끊겨 재연결을 시도합니다.");
        var bounds = GetEffectiveWindowBounds();
        // Pulls the presentation back under MainWindow and clears the flag, then attaches it again
        // from the start. If that fails, EnterWallpaperMode falls back to interactive mode.
        _wallpaperHost.AttachToInteractive(new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height), false);
        _wallpaperMode = false;
        EnterWallpaperMode();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // In wallpaper mode the window is transparent to hit-testing.
        const int wmNcHitTest = 0x0084;
        if (_wallpaperMode && msg == wmNcHitTest)
        {
            handled = true;
            return new nint(-1); // HTTRANSPARENT
        }

        const int wmHotKey = 0x0312;
        if (msg == wmHotKey)
        {
            // The hot key id comes in wParam. Exit is checked first and returns at once, because
            // the window closes during that call.
            var id = wParam.ToInt32();
            if (_hotKeyService.IsExitHotKey(id))
            {
                ExitApplication();
                handled = true;
                return nint.Zero;
            }
            if (_hotKeyService.IsToggleHotKey(id))
            {
                ToggleMode();
                handled = true;
            }
        }

        return nint.Zero;
    }

    /// <summary>
    /// Catches Escape at window level when focus is outside the browser, with the same effect as
    /// Browser_PreviewKeyDown.
    /// </summary>
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!_wallpaperMode && e.Key == System.Windows.Input.Key.Escape)
        {
            EnterWallpaperMode();
            e.Handled = true;
        }
    }

    private void CreateTrayIcon()
    {
        try
        {
            // The tray uses the executable's own icon if it can be loaded, otherwise the standard
            // application icon. The loaded icon is disposed on close.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                _trayAppIcon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
            }
        }
        catch (Exception ex)
        {
            LogService.Warn("EasyPlan 실행 파일 아이콘을 트레이에 로드하지 못했습니다: " + ex.Message);
        }

        _trayIcon = new WinFormsControls.NotifyIcon
        {
            Icon = _trayAppIcon ?? SystemIcons.Application,
            Visible = true,
            Text = "EasyPlan"
        };
        var menu = new WinFormsControls.ContextMenuStrip();
        // Each menu action runs through the window's Dispatcher, so the WPF methods are called on
        // its thread.
        menu.Items.Add("EasyPlan 열기 / 조작모드", null, (_, _) => Dispatcher.Invoke(EnterInteractiveMode));
        menu.Items.Add("배경모드", null, (_, _) => Dispatcher.Invoke(EnterWallpaperMode));
        menu.Items.Add("크기 조정", null, (_, _) => Dispatcher.Invoke(OpenSizeAdjust));
        menu.Items.Add("새로고침", null, (_, _) => Dispatcher.Invoke(TryReloadWebView));
        menu.Items.Add(new WinFormsToolStripSeparator());
        menu.Items.Add("설정", null, (_, _) => Dispatcher.Invoke(OpenSettings));
        menu.Items.Add("로그 폴더 열기", null, (_, _) => Dispatcher.Invoke(OpenLogFolder));
        menu.Items.Add(new WinFormsToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => Dispatcher.Invoke(ExitApplication));
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ToggleMode);
        UpdateTrayText();
    }

    /// <summary>
    /// The tooltip shows the current mode and is updated after each mode change.
    /// </summary>
    private void UpdateTrayText()
    {
        if (_trayIcon is null) return;
        _trayIcon.Text = _wallpaperMode ? "EasyPlan - 배경모드" : "EasyPlan - 조작모드";
    }

    private void OpenSizeAdjust()
    {
        // The dialog needs a normal visible owner, so wallpaper mode is left first. The finally
        // block returns to wallpaper mode even if the dialog throws.
        var wasWallpaper = _wallpaperMode;
        if (wasWallpaper)
        {
            EnterInteractiveMode();
        }

        try
        {
            var dialog = new SizeAdjustWindow(_settings, GetTargetAreaBounds()) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // The returned settings are saved before the new bounds are applied.
                _settings = dialog.Result;
                _settingsService.Save(_settings);
                ApplyTargetBounds();
                LogService.Info(_settings.UseCustomBounds
                    ? $"Custom bounds saved: x={_settings.WindowX}, y={_settings.WindowY}, w={_settings.WindowWidth}, h={_settings.WindowHeight}"
                    : "Custom bounds disabled; full-screen target bounds restored.");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("크기 조정 창 실행 실패", ex);
            System.Windows.MessageBox.Show(
                this,
                "크기 조정 기능을 실행하지 못했습니다.\n\n" + ex.Message,
                "EasyPlan",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            if (wasWallpaper) EnterWallpaperMode();
        }
    }

    private void OpenSettings()
    {
        // Like OpenSizeAdjust, wallpaper mode is left for the dialog and entered again afterwards.
        var wasWallpaper = _wallpaperMode;
        if (wasWallpaper) EnterInteractiveMode();

        var dialog = new SettingsWindow(_settings) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _settings = dialog.Result;
            _settingsService.Save(_settings);
            try
            {
                StartupService.Apply(_settings.StartWithWindows);
            }
            catch (Exception ex)
            {
                LogService.Error("Windows 자동 실행 설정 실패", ex);
                System.Windows.MessageBox.Show(
                    this,
                    "Windows 자동 실행 설정을 적용하지 못했습니다.\n\n" + ex.Message,
                    "EasyPlan",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Mute and DevTools are applied to the live view, and the home address is loaded again
            // in case the URL changed.
            if (_webViewReady && Browser.CoreWebView2 is not null)
            {
                Browser.CoreWebView2.IsMuted = _settings.Muted;
                Browser.CoreWebView2.Settings.AreDevToolsEnabled = _settings.DevToolsEnabled;
                NavigateHome();
            }
            ApplyTargetBounds();
        }

        if (wasWallpaper) EnterWallpaperMode();
    }

    private static void OpenLogFolder()
    {
        // Creates the log folder if needed so the shell always has a folder to open.
        Directory.CreateDirectory(LogService.LogDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = LogService.LogDirectory,
            UseShellExecute = true
        });
    }

    private void ShowStatus(string title, string message)
    {
        StatusTitle.Text = title;
        StatusText.Text = message;
        StatusOverlay.Visibility = Visibility.Visible;
    }

    private void HideStatus()
    {
        StatusOverlay.Visibility = Visibility.Collapsed;
    }

    private void TryReloadWebView()
    {
        // After the browser process has exited the view cannot be reused, so the app restarts. If
        // setup never finished, setup is tried again without waiting for it. Otherwise the page
        // reloads, and a reload failure also leads to a restart.
        if (_webViewRequiresRestart)
        {
            RequestApplicationRestart();
            return;
        }

        if (!_webViewReady || Browser.CoreWebView2 is null)
        {
            _ = InitializeWebViewAsync();
            return;
        }

        try
        {
            Browser.CoreWebView2.Reload();
        }
        catch (Exception ex)
        {
            LogService.Error("WebView2 reload 실패", ex);
            RequestApplicationRestart();
        }
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => TryReloadWebView();

    private void RequestApplicationRestart()
    {
        // A second call does nothing. Setting the flag first lets Window_Closing go through its
        // shutdown path instead of cancelling.
        if (_allowClose) return;
        _allowClose = true;
        ((App)System.Windows.Application.Current).RequestRestart();
        Close();
    }
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    private void Exit_Click(object sender, RoutedEventArgs e) => ExitApplication();

    private void ExitApplication()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Without `_allowClose`, closing is cancelled and becomes a switch to wallpaper mode.
    /// Otherwise the timer, hot keys and hook are released first, so no tick or hot key arrives
    /// during teardown.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            EnterWallpaperMode();
            return;
        }

        _shellHealthTimer.Stop();
        _hotKeyService.Dispose();
        _hwndSource?.RemoveHook(WndProc);
        try
        {
            // The presentation is moved back under MainWindow and hidden before disposal, so
            // nothing is left attached to the desktop.
            if (_presentationHostReady)
            {
                var bounds = GetEffectiveWindowBounds();
                _wallpaperHost.AttachToInteractive(new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height), false);
                _wallpaperHost.HidePresentation();
            }

            // Errors while detaching are only logged, so the tray icon, browser and host are still
            // disposed and the application still shuts down.
            HideWindowForShutdown();
            Browser.Visibility = Visibility.Collapsed;
            StatusOverlay.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            LogService.Error("Wallpaper detach during shutdown failed", ex);
        }

        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _trayAppIcon?.Dispose();
        _trayAppIcon = null;

        try { Browser.PreviewKeyDown -= Browser_PreviewKeyDown; } catch { }
        Browser.Dispose();
        _wallpaperHost.Dispose();

        System.Windows.Application.Current.Shutdown();
    }

    private void HideWindowForShutdown()
    {
        if (_windowHandle == nint.Zero || !NativeMethods.IsWindow(_windowHandle))
        {
            return;
        }

        // After the window tree is hidden, the desktop is redrawn with a null window handle, and
        // DwmFlush waits for composition, so no stale image of the page stays on screen.
        NativeMethods.HideWindowTree(_windowHandle);
        NativeMethods.RedrawWindow(
            nint.Zero,
            nint.Zero,
            nint.Zero,
            NativeMethods.RDW_INVALIDATE | NativeMethods.RDW_ERASE | NativeMethods.RDW_UPDATENOW);
        NativeMethods.DwmFlush();
    }

    internal void PrepareForHiddenMode()
    {
        // Calling this twice does nothing. The mode in force before hidden mode is saved so that
        // RestoreAfterHiddenMode can resume it.
        if (_hiddenModeActive) return;

        _wallpaperModeBeforeHidden = _wallpaperMode;
        _hiddenModeActive = true;

        // Suspends only while wallpaper mode has a host window. The presentation is sized at
        // origin 0,0 for its place under MainWindow.
        if (_wallpaperMode && _wallpaperHost.WallpaperWindowHandle != nint.Zero)
        {
            var bounds = GetEffectiveWindowBounds();
            _wallpaperHost.SuspendWallpaper(new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height));
            LogService.Info(_wallpaperHost.IsClassicWallpaperHostHiddenForHiddenMode
                ? "Hidden Mode: classic WorkerW hidden with stable HwndSource parent preserved."
                : "Hidden Mode: non-classic wallpaper presentation suspended.");
        }
    }

    internal void RestoreAfterHiddenMode()
    {
        if (!_hiddenModeActive) return;

        var resumeWallpaper = _wallpaperModeBeforeHidden;
        _wallpaperModeBeforeHidden = false;
        // The hidden flag is cleared before resuming, because EnterWallpaperMode returns early
        // while it is set.
        _hiddenModeActive = false;

        if (!resumeWallpaper) return;

        var bounds = GetEffectiveWindowBounds();
        // If resuming fails, the code attaches again from the start, and that in turn can fall
        // back to interactive mode.
        if (_wallpaperHost.ResumeWallpaperAfterHidden(bounds))
        {
            _wallpaperMode = true;
            ApplyCurrentVisualMode();
            UpdateTrayText();
        }
        else
        {
            _wallpaperMode = false;
            EnterWallpaperMode();
        }
    }

    internal void SetHiddenPresentation(bool hidden)
    {
        // Hiding saves the browser and overlay visibility once, and hides the presentation unless
        // the classic host is already hidden for hidden mode. Un-hiding restores the saved values
        // only if they were saved.
        if (hidden)
        {
            if (_hiddenPresentationStateCaptured)
            {
                return;
            }

            _browserVisibilityBeforeHidden = Browser.Visibility;
            _statusVisibilityBeforeHidden = StatusOverlay.Visibility;
            _hiddenPresentationStateCaptured = true;

            if (_presentationHostReady && !_wallpaperHost.IsClassicWallpaperHostHiddenForHiddenMode)
            {
                _wallpaperHost.HidePresentation();
            }

            Hide();
            return;
        }

        if (!_hiddenPresentationStateCaptured)
        {
            return;
        }

        Browser.Visibility = _browserVisibilityBeforeHidden;
        StatusOverlay.Visibility = _statusVisibilityBeforeHidden;
        _hiddenPresentationStateCaptured = false;
        UpdateLayout();
    }

    internal void ShowAfterHiddenMode()
    {
        // Does nothing in wallpaper mode or if the window is already visible. Otherwise it shows
        // the window and the presentation without taking focus, and the finally block restores the
        // old ShowActivated value.
        if (_wallpaperMode)
        {
            return;
        }

        if (IsVisible)
        {
            return;
        }

        var originalShowActivated = ShowActivated;
        ShowActivated = false;
        try
        {
            Show();
            if (_windowHandle != nint.Zero && NativeMethods.IsWindow(_windowHandle))
            {
                NativeMethods.ShowWindow(_windowHandle, NativeMethods.SW_SHOWNA);
            }

            if (_presentationHostReady)
            {
                _wallpaperHost.ShowInteractivePresentation();
            }
        }
        finally
        {
            ShowActivated = originalShowActivated;
        }
    }
}
