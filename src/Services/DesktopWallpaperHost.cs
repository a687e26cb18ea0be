/*
 * Hosts one WPF HwndSource child window and moves it between an interactive parent window and an
 * Explorer desktop window by Win32 reparenting, so the WPF content is never recreated.
 * InitializePresentation must run first: it creates the source as a child of the interactive
 * parent and records its original styles. AttachToWallpaper then finds a desktop host through
 * FindWallpaperHost, reparents the child, adds click-through extended styles and orders it below
 * the icon view; AttachToInteractive and RestoreInteractiveParent undo this. The methods share the
 * host, shell-view and wallpaper-base handles and LastStrategy, whose prefix ("classic-workerw-"
 * or "win11-raised-") decides which liveness checks, z-order and teardown apply. SuspendWallpaper
 * and ResumeWallpaperAfterHidden can hide and reshow a classic host without reparenting, and every
 * detach refreshes the exposed shell windows.
 */
using EasyPlanDesktop.Interop;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;

namespace EasyPlanDesktop.Services
{
  /// <summary>
  /// Preserves one stable presentation HwndSource. WPF is never switched between
  /// MainWindow and a desktop-parented Window; Win32 only parents the HWND.
  /// </summary>
  public sealed class DesktopWallpaperHost : IDisposable
  {
    /// <summary>
    /// The single WPF source. It is null before initialization, after a failed initialization and
    /// after Dispose; every handle property reads through it.
    /// </summary>
    private HwndSource? _presentationSource;
    /// <summary>
    /// Window the presentation returns to when it leaves wallpaper mode, and the parent it is moved
    /// back under in Dispose before the source is destroyed.
    /// </summary>
    private IntPtr _interactiveParentHandle;
    /// <summary>
    /// Set only by the raised-desktop layout: the WorkerW child of Progman that has no DefView. It
    /// is pushed to the bottom in ApplyWallpaperZOrder and refreshed on detach.
    /// </summary>
    private IntPtr _desktopWallpaperBaseHandle;
    /// <summary>
    /// Top-level window that owns the DefView in the classic layout.
    /// ShowClassicWallpaperHostBelowIcons uses it as the insert-after window for the host WorkerW.
    /// </summary>
    private IntPtr _classicShellOwnerHandle;
    /// <summary>
    /// Styles read right after creation under the interactive parent. Wallpaper styles are ORed
    /// onto them, and RestoreInteractiveParent writes them back unchanged.
    /// </summary>
    private long _interactiveStyle;
    private long _interactiveExStyle;
    /// <summary>
    /// True only from a confirmed reparent to the desktop host until the next restore, failed
    /// attach or Dispose. It switches the hit-test hook and decides which bounds method has any
    /// effect.
    /// </summary>
    private bool _wallpaperAttached;
    /// <summary>
    /// Set while a classic host WorkerW is hidden with the presentation still its child, so
    /// resuming only has to reshow the host.
    /// </summary>
    private bool _classicWallpaperHostHiddenForHiddenMode;

    public IntPtr DesktopHostHandle { get; private set; }
    public IntPtr DesktopShellViewHandle { get; private set; }
    /// <summary>
    /// Zero whenever the source is null, so callers can test this value instead of the field.
    /// </summary>
    public IntPtr PresentationWindowHandle { get { var source = _presentationSource; return source == null ? IntPtr.Zero : source.Handle; } }
    public IntPtr WallpaperWindowHandle { get { return _wallpaperAttached ? PresentationWindowHandle : IntPtr.Zero; } }
    /// <summary>
    /// After ClearDesktopHostState this holds a reason label such as "disposed" instead of a
    /// strategy, so the prefix checks fail.
    /// </summary>
    public string LastStrategy { get; private set; } = "none";
    public bool IsPresentationInitialized
    {
      get { return PresentationWindowHandle != IntPtr.Zero && NativeMethods.IsWindow(PresentationWindowHandle); }
    }

    public bool IsClassicWallpaperPresentationActive
    {
      get
      {
        // Requires the attached flag, the classic prefix and a full liveness check. A
        // raised-desktop attach returns false here, so SuspendWallpaper reparents instead of
        // hiding.
        return _wallpaperAttached &&
          LastStrategy.StartsWith("classic-workerw-", StringComparison.Ordinal) &&
          IsAttachedWindowAlive();
      }
    }

    public bool IsClassicWallpaperHostHiddenForHiddenMode
    {
      get { return _classicWallpaperHostHiddenForHiddenMode; }
    }

    /// <summary>
    /// Creates the source only once. Later calls update the stored parent and resize. An invalid
    /// parent returns false rather than throwing; only a null visual throws.
    /// </summary>
    public bool InitializePresentation(Visual rootVisual, IntPtr interactiveParentHandle, Rectangle clientBounds)
    {
      if (rootVisual == null) throw new ArgumentNullException(nameof(rootVisual));
      if (interactiveParentHandle == IntPtr.Zero || !NativeMethods.IsWindow(interactiveParentHandle))
        return false;
      if (IsPresentationInitialized)
      {
        // Only the field changes here. The window keeps its current Win32 parent, and
        // UpdateInteractiveBounds resizes only when that parent matches the stored handle.
        _interactiveParentHandle = interactiveParentHandle;
        UpdateInteractiveBounds(clientBounds);
        return true;
      }

      _interactiveParentHandle = interactiveParentHandle;
      // Creates a child at the parent's origin. Sizes are clamped to at least 1, so a 0x0 client
      // rectangle becomes a 1x1 window.
      HwndSourceParameters parameters = new HwndSourceParameters(
        "EasyPlanPresentationHwndSource")
      {
        ParentWindow = interactiveParentHandle,
        PositionX = 0,
        PositionY = 0,
        Width = Math.Max(1, clientBounds.Width),
        Height = Math.Max(1, clientBounds.Height),
        WindowStyle = NativeMethods.WS_CHILD,
        ExtendedWindowStyle = 0
      };

      HwndSource? source = null;
      try
      {
        source = new HwndSource(parameters);
        if (source.Handle == IntPtr.Zero || !NativeMethods.IsWindow(source.Handle))
        {
          source.Dispose();
          return false;
        }

        // The hook is added before any wallpaper attach, so WM_NCHITTEST transparency is already
        // in place when _wallpaperAttached becomes true.
        source.AddHook(PresentationWindowProc);
        // A transparent composition background means areas the visual does not paint are not
        // filled with a solid color.
        source.CompositionTarget.BackgroundColor = Colors.Transparent;
        source.RootVisual = rootVisual;
        _presentationSource = source;
        // Styles are captured before any wallpaper styles are added, so they act as the baseline
        // that RestoreInteractiveParent writes back.
        _interactiveStyle = NativeMethods.GetWindowStyle(source.Handle, NativeMethods.GWL_STYLE);
        _interactiveExStyle = NativeMethods.GetWindowStyle(source.Handle, NativeMethods.GWL_EXSTYLE);
        _wallpaperAttached = false;
        LastStrategy = "interactive-mainwindow-hwndsource";
        UpdateInteractiveBounds(clientBounds);
        // SW_SHOWNA shows the child without activating it or its parent.
        NativeMethods.ShowWindow(source.Handle, NativeMethods.SW_SHOWNA);
        LogService.Info(
          "Stable presentation HwndSource initialized. parent=0x" + interactiveParentHandle.ToInt64().ToString("X") +
          ", hwnd=0x" + source.Handle.ToInt64().ToString("X"));
        return true;
      }
      catch (Exception ex)
      {
        LogService.Error("Stable presentation HwndSource 초기화 실패", ex);
        // Cleanup detaches the root visual from the partly built source before disposing it and
        // ignores errors from either step. The fields are then reset so IsPresentationInitialized
        // reads false.
        try
        {
          if (source != null)
          {
            source.RootVisual = null;
            source.Dispose();
          }
        }
        catch { }
        _presentationSource = null;
        _interactiveParentHandle = IntPtr.Zero;
        return false;
      }
    }

    /// <summary>
    /// Needs an initialized presentation. If it is already attached and alive, only the bounds are
    /// updated; otherwise a fresh host discovery runs.
    /// </summary>
    public bool AttachToWallpaper(Rectangle screenBounds)
    {
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation))
        return false;
      if (IsAttachedWindowAlive())
      {
        UpdateWallpaperBounds(screenBounds);
        return true;
      }

      // The previous handles are saved before clearing, so a failed attach can still refresh the
      // desktop windows it may have uncovered.
      IntPtr previousHost = DesktopHostHandle;
      IntPtr previousWallpaperBase = _desktopWallpaperBaseHandle;
      // Clearing first means discovery never sees stale handles, and LastStrategy reads
      // "discovering" until FindWallpaperHost returns.
      ClearDesktopHostState("discovering");
      IntPtr host = FindWallpaperHost(
        out string strategy,
        out IntPtr shellViewHandle,
        out IntPtr wallpaperBaseHandle);
      DesktopHostHandle = host;
      DesktopShellViewHandle = shellViewHandle;
      _desktopWallpaperBaseHandle = wallpaperBaseHandle;
      LastStrategy = strategy;
      if (DesktopHostHandle == IntPtr.Zero || !NativeMethods.IsWindow(DesktopHostHandle))
      {
        LogService.Warn("Wallpaper host를 찾지 못했습니다.");
        ClearDesktopHostState("host-unavailable");
        return false;
      }

      try
      {
        // The child stays hidden during the parent and style change. It is shown again only after
        // its z-order and bounds are set.
        HidePresentation();
        long childStyle = _interactiveStyle | NativeMethods.WS_CHILD;
        bool raisedStrategy = strategy.StartsWith("win11-raised-", StringComparison.Ordinal);
        // Together with the hook that answers WM_NCHITTEST with HTTRANSPARENT, these extended
        // styles let mouse input pass through the presentation and keep it from activating.
        long childExStyle = _interactiveExStyle |
          NativeMethods.WS_EX_TOOLWINDOW |
          NativeMethods.WS_EX_TRANSPARENT |
          NativeMethods.WS_EX_NOACTIVATE |
          NativeMethods.WS_EX_LAYERED;

        // The parent change is confirmed through GetParent. A mismatch throws into the catch
        // block, which restores the interactive parent.
        NativeMethods.SetParent(presentation, DesktopHostHandle);
        if (NativeMethods.GetParent(presentation) != DesktopHostHandle)
          throw new InvalidOperationException("Explorer wallpaper parent 변경 확인에 실패했습니다.");
        NativeMethods.SetWindowStyle(presentation, NativeMethods.GWL_STYLE, childStyle);
        NativeMethods.SetWindowStyle(presentation, NativeMethods.GWL_EXSTYLE, childExStyle);
        // Alpha 255 makes the layered window fully opaque. A layered window is not displayed until
        // its layered attributes are set.
        NativeMethods.SetLayeredWindowAttributes(
          presentation, 0, 255, NativeMethods.LWA_ALPHA);
        // The flag must be set before UpdateWallpaperBounds, which returns early while it is
        // false.
        _wallpaperAttached = true;
        ApplyWallpaperZOrder(presentation);
        UpdateWallpaperBounds(screenBounds);
        NativeMethods.SetWindowPos(presentation, IntPtr.Zero, 0, 0, 0, 0,
          NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE |
          NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE |
          NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.ShowWindow(presentation, NativeMethods.SW_SHOWNA);
        NativeMethods.DwmFlush();
        // The classic path applies only when the host is a WorkerW. A raised host is Progman
        // itself and needs no separate showing.
        if (!raisedStrategy)
        {
          _classicWallpaperHostHiddenForHiddenMode = false;
          ShowClassicWallpaperHostBelowIcons();
        }
        NativeMethods.DwmFlush();
        LogService.Info(
          "Stable presentation HwndSource attached to wallpaper. strategy=" + strategy +
          ", host=0x" + DesktopHostHandle.ToInt64().ToString("X") +
          ", child=0x" + presentation.ToInt64().ToString("X"));
        return true;
      }
      catch (Exception ex)
      {
        LogService.Error("Stable presentation wallpaper attach 실패", ex);
        // The flag is cleared first, so RestoreInteractiveParent takes its plain-hide branch and
        // not RetireWallpaperSurface. It is restored hidden at the origin with the screen size as
        // client size.
        _wallpaperAttached = false;
        RestoreInteractiveParent(new Rectangle(0, 0,
          Math.Max(1, screenBounds.Width), Math.Max(1, screenBounds.Height)), false);
        ClearDesktopHostState("attach-failed");
        RefreshExposedDesktop(previousHost, previousWallpaperBase);
        return false;
      }
    }

    /// <summary>
    /// Always clears the hidden-host flag. The state label and the desktop refresh apply whether or
    /// not the restore succeeded.
    /// </summary>
    public bool AttachToInteractive(Rectangle clientBounds, bool show)
    {
      _classicWallpaperHostHiddenForHiddenMode = false;
      IntPtr previousHost = DesktopHostHandle;
      IntPtr previousWallpaperBase = _desktopWallpaperBaseHandle;
      string previousStrategy = LastStrategy;
      bool restored = RestoreInteractiveParent(clientBounds, show);
      // Retirement runs only after the presentation has left the worker. It does nothing unless
      // the previous strategy had the classic prefix.
      if (restored && previousHost != IntPtr.Zero)
        RetireClassicWorkerAfterDetach(previousHost, previousStrategy);
      ClearDesktopHostState(restored ? "interactive-mainwindow-hwndsource" : "interactive-restore-failed");
      RefreshExposedDesktop(previousHost, previousWallpaperBase);
      return restored;
    }

    /// <summary>
    /// A live classic attach is suspended by hiding its WorkerW host and keeping the parent. A
    /// raised attach, or no attach, returns the presentation to the interactive parent hidden.
    /// </summary>
    public bool SuspendWallpaper(Rectangle clientBounds)
    {
      if (IsClassicWallpaperPresentationActive)
        return HideClassicWallpaperHostForHiddenMode();

      return AttachToInteractive(clientBounds, false);
    }

    /// <summary>
    /// A hidden classic host that is still alive is simply reshown. Otherwise AttachToWallpaper
    /// runs, which only resizes if an attach is already alive and rediscovers if not.
    /// </summary>
    public bool ResumeWallpaperAfterHidden(Rectangle screenBounds)
    {
      if (_classicWallpaperHostHiddenForHiddenMode)
      {
        if (IsAttachedWindowAlive())
        {
          UpdateWallpaperBounds(screenBounds);
          ShowClassicWallpaperHostBelowIcons();
          NativeMethods.DwmFlush();
          _classicWallpaperHostHiddenForHiddenMode = false;
          LogService.Info(
            "Hidden Mode: classic WorkerW restored without HwndSource reparent. " +
            "host=0x" + DesktopHostHandle.ToInt64().ToString("X") +
            ", child=0x" + PresentationWindowHandle.ToInt64().ToString("X"));
          return true;
        }

        // Liveness failed above, so the AttachToWallpaper call below goes past its alive check and
        // runs a new discovery.
        _classicWallpaperHostHiddenForHiddenMode = false;
        LogService.Warn("Hidden Mode: classic WorkerW disappeared; rediscovering wallpaper host.");
      }

      return AttachToWallpaper(screenBounds);
    }

    /// <summary>
    /// Hides the host WorkerW itself, so the presentation disappears along with it while staying
    /// its child. Returns false unless every check, including the parent match, passes.
    /// </summary>
    private bool HideClassicWallpaperHostForHiddenMode()
    {
      IntPtr presentation = PresentationWindowHandle;
      IntPtr host = DesktopHostHandle;
      if (!_wallpaperAttached ||
          !LastStrategy.StartsWith("classic-workerw-", StringComparison.Ordinal) ||
          presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation) ||
          host == IntPtr.Zero || !NativeMethods.IsWindow(host) ||
          NativeMethods.GetParent(presentation) != host)
      {
        return false;
      }

      NativeMethods.ShowWindow(host, NativeMethods.SW_HIDE);
      NativeMethods.DwmFlush();
      _classicWallpaperHostHiddenForHiddenMode = true;
      LogService.Info(
        "Hidden Mode: classic WorkerW hidden atomically; HwndSource parent preserved. " +
        "host=0x" + host.ToInt64().ToString("X") +
        ", child=0x" + presentation.ToInt64().ToString("X"));
      return true;
    }

    /// <summary>
    /// Has an effect only while the presentation is actually parented to the interactive window, so
    /// in wallpaper mode it does nothing. The position is always 0,0 and sizes are clamped to at
    /// least 1.
    /// </summary>
    public void UpdateInteractiveBounds(Rectangle clientBounds)
    {
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation) ||
          _interactiveParentHandle == IntPtr.Zero ||
          !NativeMethods.IsWindow(_interactiveParentHandle))
        return;
      if (NativeMethods.GetParent(presentation) != _interactiveParentHandle)
        return;
      NativeMethods.SetWindowPos(presentation, IntPtr.Zero, 0, 0,
        Math.Max(1, clientBounds.Width), Math.Max(1, clientBounds.Height),
        NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Has an effect only while attached, and moves the child to the given screen rectangle
    /// converted into coordinates relative to the host window.
    /// </summary>
    public void UpdateWallpaperBounds(Rectangle screenBounds)
    {
      IntPtr presentation = PresentationWindowHandle;
      if (!_wallpaperAttached || presentation == IntPtr.Zero ||
          !NativeMethods.IsWindow(presentation) ||
          DesktopHostHandle == IntPtr.Zero || !NativeMethods.IsWindow(DesktopHostHandle))
        return;
      Rectangle target = ToParentCoordinates(screenBounds, DesktopHostHandle);
      NativeMethods.SetWindowPos(presentation, IntPtr.Zero, target.X, target.Y,
        Math.Max(1, target.Width), Math.Max(1, target.Height),
        NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED);
    }

    public void HidePresentation()
    {
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation))
        return;
      // Hides through SetWindowPos without moving, resizing or reordering, and then through
      // ShowWindow as well.
      NativeMethods.SetWindowPos(presentation, IntPtr.Zero, 0, 0, 0, 0,
        NativeMethods.SWP_NOCOPYBITS | NativeMethods.SWP_NOACTIVATE |
        NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOZORDER |
        NativeMethods.SWP_HIDEWINDOW);
      NativeMethods.ShowWindow(presentation, NativeMethods.SW_HIDE);
    }

    /// <summary>
    /// Shows the presentation only while it is under the interactive parent; in any other state
    /// this does nothing.
    /// </summary>
    public void ShowInteractivePresentation()
    {
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation) ||
          _interactiveParentHandle == IntPtr.Zero ||
          !NativeMethods.IsWindow(_interactiveParentHandle) ||
          NativeMethods.GetParent(presentation) != _interactiveParentHandle)
      {
        return;
      }

      NativeMethods.ShowWindow(presentation, NativeMethods.SW_SHOWNA);
    }

    /// <summary>
    /// An attach counts as alive only if the presentation is still a child of the recorded host.
    /// </summary>
    public bool IsAttachedWindowAlive()
    {
      if (!_wallpaperAttached)
        return false;
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation))
        return false;
      if (DesktopHostHandle == IntPtr.Zero || !NativeMethods.IsWindow(DesktopHostHandle))
        return false;
      if (NativeMethods.GetParent(presentation) != DesktopHostHandle)
        return false;
      // Classic attaches need nothing more. Raised attaches also need the DefView and the
      // wallpaper WorkerW to exist, because z-order is set relative to them.
      if (!LastStrategy.StartsWith("win11-raised-", StringComparison.Ordinal))
        return true;
      return DesktopShellViewHandle != IntPtr.Zero &&
        NativeMethods.IsWindow(DesktopShellViewHandle) &&
        _desktopWallpaperBaseHandle != IntPtr.Zero &&
        NativeMethods.IsWindow(_desktopWallpaperBaseHandle);
    }

    public void Dispose()
    {
      // Captures the host, base and strategy before anything is cleared, because retirement and
      // refresh below need the old values.
      IntPtr host = DesktopHostHandle;
      IntPtr wallpaperBase = _desktopWallpaperBaseHandle;
      string previousStrategy = LastStrategy;
      HwndSource? source = _presentationSource;
      _presentationSource = null;
      _wallpaperAttached = false;
      // Counts as disposed when there was no source at all. Classic retirement is skipped only if
      // disposing the source threw.
      bool sourceDisposed = source == null;
      if (source != null)
      {
        try
        {
          if (source.Handle != IntPtr.Zero && NativeMethods.IsWindow(source.Handle))
          {
            NativeMethods.ShowWindow(source.Handle, NativeMethods.SW_HIDE);
            // Before disposal the window is hidden and moved back under the interactive parent, so
            // it is destroyed there and not as a child of the desktop host.
            if (_interactiveParentHandle != IntPtr.Zero &&
                NativeMethods.IsWindow(_interactiveParentHandle))
            {
              NativeMethods.SetParent(source.Handle, _interactiveParentHandle);
            }
          }
          source.RootVisual = null;
          source.Dispose();
          sourceDisposed = true;
        }
        catch (Exception ex)
        {
          LogService.Error("Stable presentation HwndSource dispose 실패", ex);
        }
      }

      if (sourceDisposed && host != IntPtr.Zero)
      {
        RetireClassicWorkerAfterDetach(host, previousStrategy);
      }

      _classicWallpaperHostHiddenForHiddenMode = false;
      _interactiveParentHandle = IntPtr.Zero;
      ClearDesktopHostState("disposed");
      RefreshExposedDesktop(host, wallpaperBase);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns false if either window is gone or the parent change is not confirmed. On those paths
    /// _wallpaperAttached keeps its value. Exceptions are logged and also return false.
    /// </summary>
    private bool RestoreInteractiveParent(Rectangle clientBounds, bool show)
    {
      IntPtr presentation = PresentationWindowHandle;
      if (presentation == IntPtr.Zero || !NativeMethods.IsWindow(presentation) ||
          _interactiveParentHandle == IntPtr.Zero || !NativeMethods.IsWindow(_interactiveParentHandle))
      {
        return false;
      }

      try
      {
        // The full retire, which moves the window away and refreshes the shell windows, runs only
        // when it is still really under the host. Otherwise it is only hidden.
        if (_wallpaperAttached && DesktopHostHandle != IntPtr.Zero &&
            NativeMethods.IsWindow(DesktopHostHandle) &&
            NativeMethods.GetParent(presentation) == DesktopHostHandle)
        {
          RetireWallpaperSurface(presentation);
        }
        else
        {
          HidePresentation();
        }
        NativeMethods.SetParent(presentation, _interactiveParentHandle);
        // A failed parent change returns here, before the styles are restored and before the
        // attached flag is cleared.
        if (NativeMethods.GetParent(presentation) != _interactiveParentHandle)
          return false;
        // Writing the saved styles back removes the layered, transparent, no-activate and
        // tool-window bits added for wallpaper mode.
        NativeMethods.SetWindowStyle(presentation, NativeMethods.GWL_STYLE, _interactiveStyle);
        NativeMethods.SetWindowStyle(presentation, NativeMethods.GWL_EXSTYLE, _interactiveExStyle);
        _wallpaperAttached = false;
        NativeMethods.SetWindowPos(presentation, IntPtr.Zero, 0, 0,
          Math.Max(1, clientBounds.Width), Math.Max(1, clientBounds.Height),
          NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER |
          NativeMethods.SWP_FRAMECHANGED | (show ? NativeMethods.SWP_SHOWWINDOW : 0));
        if (show)
          NativeMethods.ShowWindow(presentation, NativeMethods.SW_SHOWNA);
        return true;
      }
      catch (Exception ex)
      {
        LogService.Error("Stable presentation interactive restore 실패", ex);
        return false;
      }
    }

    /// <summary>
    /// Moves and shrinks the child to 1x1 at -32000,-32000 and flushes composition. It then
    /// refreshes the host, shell view and wallpaper base before hiding the child.
    /// </summary>
    private void RetireWallpaperSurface(IntPtr handle)
    {
      if (handle == IntPtr.Zero || !NativeMethods.IsWindow(handle))
        return;

      IntPtr host = DesktopHostHandle;
      IntPtr wallpaperBase = _desktopWallpaperBaseHandle;
      NativeMethods.SetWindowPos(handle, IntPtr.Zero, -32000, -32000, 1, 1,
        NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER |
        NativeMethods.SWP_NOCOPYBITS | NativeMethods.SWP_FRAMECHANGED);
      NativeMethods.DwmFlush();
      if (host != IntPtr.Zero && NativeMethods.IsWindow(host))
        NativeMethods.RefreshShellSurface(host);
      if (DesktopShellViewHandle != IntPtr.Zero && NativeMethods.IsWindow(DesktopShellViewHandle))
        NativeMethods.RefreshShellSurface(DesktopShellViewHandle);
      if (wallpaperBase != IntPtr.Zero && NativeMethods.IsWindow(wallpaperBase))
        NativeMethods.RefreshShellSurface(wallpaperBase);
      HidePresentation();
      NativeMethods.DwmFlush();
    }

    /// <summary>
    /// Subtracts the parent window's top-left corner. Example: a parent rectangle starting at
    /// (-1920, 0) and screen bounds at (0, 0, 2560, 1440) give (1920, 0, 2560, 1440). If
    /// GetWindowRect fails, the screen coordinates are used unchanged.
    /// </summary>
    private static Rectangle ToParentCoordinates(Rectangle screenBounds, IntPtr parentHandle)
    {
      int x = screenBounds.Left;
      int y = screenBounds.Top;
      if (parentHandle != IntPtr.Zero &&
          NativeMethods.GetWindowRect(parentHandle, out NativeMethods.RECT parentRect))
      {
        x -= parentRect.Left;
        y -= parentRect.Top;
      }
      return new Rectangle(
        x,
        y,
        Math.Max(1, screenBounds.Width),
        Math.Max(1, screenBounds.Height));
    }

    /// <summary>
    /// Raised layout order from the bottom: wallpaper WorkerW, then the presentation, then the
    /// DefView.
    /// </summary>
    private void ApplyWallpaperZOrder(IntPtr wallpaperHandle)
    {
      if (wallpaperHandle == IntPtr.Zero || !NativeMethods.IsWindow(wallpaperHandle))
        return;
      if (LastStrategy.StartsWith("win11-raised-", StringComparison.Ordinal) &&
          _desktopWallpaperBaseHandle != IntPtr.Zero &&
          NativeMethods.IsWindow(_desktopWallpaperBaseHandle))
      {
        // Raised Desktop HWND Z-order: wallpaper WorkerW at the bottom -> EasyPlan child HwndSource -> DefView icon shell.
        NativeMethods.SetWindowPos(_desktopWallpaperBaseHandle,
          NativeMethods.HWND_BOTTOM, 0, 0, 0, 0,
          NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);
      }
      // SetWindowPos places the window directly below the insert-after window. In a classic attach
      // DesktopShellViewHandle is zero, so the presentation goes to the bottom of the WorkerW's
      // children.
      IntPtr insertAfter = DesktopShellViewHandle != IntPtr.Zero &&
        NativeMethods.IsWindow(DesktopShellViewHandle)
        ? DesktopShellViewHandle
        : NativeMethods.HWND_BOTTOM;
      NativeMethods.SetWindowPos(wallpaperHandle, insertAfter, 0, 0, 0, 0,
        NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);
    }

    /// <summary>
    /// While attached, every WM_NCHITTEST is answered with HTTRANSPARENT so the hit test passes to
    /// windows beneath. In interactive mode it returns zero with handled left false, so WPF
    /// processes the message normally.
    /// </summary>
    private IntPtr PresentationWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      const int WM_NCHITTEST = 0x0084;
      const int HTTRANSPARENT = -1;
      if (_wallpaperAttached && msg == WM_NCHITTEST)
      {
        handled = true;
        return new IntPtr(HTTRANSPARENT);
      }
      return IntPtr.Zero;
    }

    /// <summary>
    /// Runs only for a previous classic strategy and only if Progman is not in the raised style. It
    /// asks Progman to tear down the worker, waits, and hides the worker if it survives.
    /// </summary>
    private static void RetireClassicWorkerAfterDetach(
      IntPtr previousHost,
      string previousStrategy)
    {
      if (previousHost == IntPtr.Zero ||
          !previousStrategy.StartsWith("classic-workerw-", StringComparison.Ordinal))
      {
        return;
      }

      IntPtr progman = NativeMethods.FindWindow("Progman", "Program Manager");
      if (progman == IntPtr.Zero)
        progman = NativeMethods.FindWindow("Progman", null);
      if (progman == IntPtr.Zero || !NativeMethods.IsWindow(progman))
        return;

      bool raisedDesktop = (NativeMethods.GetWindowStyle(
        progman, NativeMethods.GWL_EXSTYLE) &
        NativeMethods.WS_EX_NOREDIRECTIONBITMAP) != 0;
      if (raisedDesktop)
        return;

      // Classic WorkerW teardown: detach first and then confirm Explorer actually destroys its WorkerW.
      NativeMethods.DwmFlush();
      // The same message as in discovery, with wParam 0x0D but lParam 0 instead of 1, and a 1000
      // ms timeout.
      NativeMethods.SendMessageTimeout(
        progman, NativeMethods.WM_SPAWN_WORKER, new IntPtr(0x0D),
        IntPtr.Zero, NativeMethods.SMTO_NORMAL, 1000, out _);

      bool retired = !NativeMethods.IsWindow(previousHost);
      // One immediate check plus up to 20 checks 50 ms apart, so the wait is about one second at
      // most.
      for (int attempt = 0; attempt < 20 && !retired; attempt++)
      {
        Thread.Sleep(50);
        retired = !NativeMethods.IsWindow(previousHost);
      }

      if (!retired)
      {
        // Fail-safe: the presentation HWND was already detached from this worker.
        if (FindClassicWorker() == previousHost &&
            NativeMethods.IsWindow(previousHost))
        {
          NativeMethods.ShowWindow(previousHost, NativeMethods.SW_HIDE);
          NativeMethods.DwmFlush();
          LogService.Warn(
            "Classic WorkerW remained after 0x052C teardown; hidden as fail-safe. " +
            "worker=0x" + previousHost.ToInt64().ToString("X"));
        }
      }
      else
      {
        LogService.Info(
          "Classic WorkerW retired after EasyPlan detach. worker=0x" +
          previousHost.ToInt64().ToString("X"));
      }
      // The Progman and DefView refresh and the full redraw run whether or not the worker was
      // retired.
      NativeMethods.RefreshShellSurface(progman);
      IntPtr shellView = NativeMethods.FindWindowEx(
        progman, IntPtr.Zero, "SHELLDLL_DefView", null);
      if (shellView != IntPtr.Zero && NativeMethods.IsWindow(shellView))
        NativeMethods.RefreshShellSurface(shellView);
      // A null window handle makes RedrawWindow invalidate, erase and repaint the whole desktop at
      // once.
      NativeMethods.RedrawWindow(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
        NativeMethods.RDW_INVALIDATE | NativeMethods.RDW_ERASE |
        NativeMethods.RDW_UPDATENOW);
      NativeMethods.DwmFlush();
    }

    /// <summary>
    /// Refreshes the old wallpaper base, the old host, then Progman and its DefView, then redraws
    /// the whole desktop. Zero or dead handles are skipped, so it is safe to call after a failed
    /// attach.
    /// </summary>
    private static void RefreshExposedDesktop(IntPtr previousHost, IntPtr previousWallpaperBase)
    {
      if (previousWallpaperBase != IntPtr.Zero &&
          NativeMethods.IsWindow(previousWallpaperBase))
      {
        NativeMethods.RefreshShellSurface(previousWallpaperBase);
      }
      if (previousHost != IntPtr.Zero && NativeMethods.IsWindow(previousHost))
        NativeMethods.RefreshShellSurface(previousHost);

      // Looks up Progman by class and title first, then by class alone.
      IntPtr progman = NativeMethods.FindWindow("Progman", "Program Manager");
      if (progman == IntPtr.Zero)
        progman = NativeMethods.FindWindow("Progman", null);
      if (progman != IntPtr.Zero && NativeMethods.IsWindow(progman))
      {
        NativeMethods.RefreshShellSurface(progman);
        IntPtr shellView = NativeMethods.FindWindowEx(
          progman, IntPtr.Zero, "SHELLDLL_DefView", null);
        if (shellView != IntPtr.Zero && NativeMethods.IsWindow(shellView))
          NativeMethods.RefreshShellSurface(shellView);
      }
      NativeMethods.RedrawWindow(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
        NativeMethods.RDW_INVALIDATE | NativeMethods.RDW_ERASE |
        NativeMethods.RDW_UPDATENOW);
      NativeMethods.DwmFlush();
    }

    /// <summary>
    /// Resets all four discovered handles. The label records why, and the strategy prefix checks
    /// then fail.
    /// </summary>
    private void ClearDesktopHostState(string strategy)
    {
      DesktopHostHandle = IntPtr.Zero;
      DesktopShellViewHandle = IntPtr.Zero;
      _desktopWallpaperBaseHandle = IntPtr.Zero;
      _classicShellOwnerHandle = IntPtr.Zero;
      LastStrategy = strategy;
    }

    /// <summary>
    /// Returns the host window and outputs its strategy, shell view and wallpaper base; the classic
    /// owner is written straight to _classicShellOwnerHandle. If Progman is missing it returns zero
    /// with "none". A failed raised layout returns zero without trying the classic path.
    /// </summary>
    private IntPtr FindWallpaperHost(
      out string strategy,
      out IntPtr shellViewHandle,
      out IntPtr wallpaperBaseHandle)
    {
      strategy = "none";
      shellViewHandle = IntPtr.Zero;
      wallpaperBaseHandle = IntPtr.Zero;
      IntPtr progman = NativeMethods.FindWindow("Progman", "Program Manager");
      if (progman == IntPtr.Zero)
        progman = NativeMethods.FindWindow("Progman", null);
      if (progman == IntPtr.Zero)
        return IntPtr.Zero;

      // Win11 Raised Desktop:
      // Progman hosts the DefView icon surface and a WorkerW wallpaper child.
      // EasyPlan attaches below that icon surface and above the
      // desktop background.
      long progmanExStyle = NativeMethods.GetWindowStyle(
        progman, NativeMethods.GWL_EXSTYLE);
      // The raised layout is detected by WS_EX_NOREDIRECTIONBITMAP on Progman. In that case the
      // host is Progman itself, and both a DefView child and a WorkerW child without a DefView are
      // required.
      if ((progmanExStyle & NativeMethods.WS_EX_NOREDIRECTIONBITMAP) != 0)
      {
        NativeMethods.SendMessageTimeout(
          progman, NativeMethods.WM_SPAWN_WORKER, new IntPtr(0x0D),
          new IntPtr(1), NativeMethods.SMTO_NORMAL, 1000,
          out IntPtr _);
        IntPtr raisedShellView = NativeMethods.FindWindowEx(
          progman, IntPtr.Zero, "SHELLDLL_DefView", null);
        IntPtr raisedWorkerW = IntPtr.Zero;
        // The first lookup is immediate, followed by up to five more 50 ms apart, so the wait is
        // about 250 ms at most.
        for (int retry = 0; retry < 6 && raisedWorkerW == IntPtr.Zero; retry++)
        {
          if (retry > 0)
            Thread.Sleep(50);
          raisedWorkerW = FindWorkerBehindIcons(progman);
        }
        if (raisedShellView != IntPtr.Zero && raisedWorkerW != IntPtr.Zero)
        {
          shellViewHandle = raisedShellView;
          wallpaperBaseHandle = raisedWorkerW;
          strategy = "win11-raised-progman-stable-hwndsource-between-defview-workerw";
          LogService.Info(
            "Raised Desktop stable HwndSource layout selected. progman=0x" +
            progman.ToInt64().ToString("X") + ", defview=0x" +
            raisedShellView.ToInt64().ToString("X") + ", worker=0x" +
            raisedWorkerW.ToInt64().ToString("X"));
          return progman;
        }
        strategy = "win11-raised-stable-hwndsource-layout-unavailable";
        LogService.Warn(
          "Raised Desktop의 Progman/DefView/WorkerW 구조를 완성하지 못했습니다. " +
          "progman=0x" + progman.ToInt64().ToString("X") + ", defview=0x" +
          raisedShellView.ToInt64().ToString("X") + ", worker=0x" +
          raisedWorkerW.ToInt64().ToString("X"));
        return IntPtr.Zero;
      }

      // Classic Desktop: existing WorkerW sibling behind icons.
      // Try the standard spawn (0,0) first; the 0x0D variant is only used as a fallback.
      NativeMethods.SendMessageTimeout(progman, NativeMethods.WM_SPAWN_WORKER,
        IntPtr.Zero, IntPtr.Zero, NativeMethods.SMTO_NORMAL, 1000,
        out IntPtr _);
      // One lookup plus up to six in the loop, where only retries 1 to 5 sleep, gives 7 lookups
      // and 250 ms of waiting before the 0x0D/1 variant is sent and the same polling repeats.
      IntPtr host = FindClassicWorker(out IntPtr ownerHandle);
      // The 0x052C command can return before Explorer has materialized
      // the WorkerW sibling, so poll briefly.
      for (int retry = 0; retry < 6 && host == IntPtr.Zero; retry++)
      {
        if (retry > 0)
          Thread.Sleep(50);
        host = FindClassicWorker(out ownerHandle);
      }
      if (host == IntPtr.Zero)
      {
        NativeMethods.SendMessageTimeout(progman, NativeMethods.WM_SPAWN_WORKER,
          new IntPtr(0x0D), new IntPtr(1), NativeMethods.SMTO_NORMAL, 1000,
          out IntPtr _);
        for (int retry = 0; retry < 6 && host == IntPtr.Zero; retry++)
        {
          if (retry > 0)
            Thread.Sleep(50);
          host = FindClassicWorker(out ownerHandle);
        }
      }
      // A host is accepted only together with a live owner, because the classic z-order is set
      // relative to that owner.
      if (host != IntPtr.Zero && NativeMethods.IsWindow(host) &&
          ownerHandle != IntPtr.Zero && NativeMethods.IsWindow(ownerHandle))
      {
        _classicShellOwnerHandle = ownerHandle;
        strategy = "classic-workerw-stable-hwndsource-standard-spawn-owner-zorder";
        return host;
      }
      strategy = "classic-workerw-unavailable";
      return IntPtr.Zero;
    }

    /// <summary>
    /// Enumerates top-level windows in z-order. For the first one that has a DefView child with a
    /// WorkerW following it, it returns that WorkerW and the owner. Both outputs are zero if no
    /// match is found.
    /// </summary>
    private static IntPtr FindClassicWorker(out IntPtr shellOwnerHandle)
    {
      IntPtr result = IntPtr.Zero;
      IntPtr resultOwner = IntPtr.Zero;
      NativeMethods.EnumWindows((topHandle, lParam) =>
      {
        IntPtr shellView = NativeMethods.FindWindowEx(topHandle, IntPtr.Zero, "SHELLDLL_DefView", null);
        if (shellView == IntPtr.Zero)
          return true;
        // With no parent and a child-after handle, FindWindowEx searches the top-level windows
        // that come after topHandle in z-order. If none is a WorkerW, enumeration moves on to
        // later windows.
        IntPtr worker = NativeMethods.FindWindowEx(IntPtr.Zero, topHandle, "WorkerW", null);
        if (worker != IntPtr.Zero)
        {
          result = worker;
          resultOwner = topHandle;
          return false;
        }
        return true;
      }, IntPtr.Zero);
      shellOwnerHandle = resultOwner;
      return result;
    }

    private static IntPtr FindClassicWorker()
    {
      return FindClassicWorker(out _);
    }

    /// <summary>
    /// Puts the host WorkerW directly below the DefView owner and shows it. A lost owner is
    /// replaced only if a fresh search returns the same host; otherwise the host is shown without
    /// reordering.
    /// </summary>
    private bool ShowClassicWallpaperHostBelowIcons()
    {
      IntPtr host = DesktopHostHandle;
      if (host == IntPtr.Zero || !NativeMethods.IsWindow(host))
        return false;

      IntPtr owner = _classicShellOwnerHandle;
      if (owner == IntPtr.Zero || !NativeMethods.IsWindow(owner))
      {
        IntPtr currentHost = FindClassicWorker(out IntPtr currentOwner);
        if (currentHost == host &&
            currentOwner != IntPtr.Zero && NativeMethods.IsWindow(currentOwner))
        {
          owner = currentOwner;
          _classicShellOwnerHandle = currentOwner;
        }
      }
      if (owner != IntPtr.Zero && NativeMethods.IsWindow(owner))
      {
        return NativeMethods.SetWindowPos(host, owner, 0, 0, 0, 0,
          NativeMethods.SWP_SHOWWINDOW | NativeMethods.SWP_NOMOVE |
          NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
      }
      return NativeMethods.ShowWindow(host, NativeMethods.SW_SHOWNA);
    }

    /// <summary>
    /// Walks Progman's WorkerW children in order and returns the first one without a DefView.
    /// Returns zero if there are none or all of them contain a DefView.
    /// </summary>
    private static IntPtr FindWorkerBehindIcons(IntPtr progman)
    {
      IntPtr worker = IntPtr.Zero;
      while (true)
      {
        worker = NativeMethods.FindWindowEx(progman, worker, "WorkerW", null);
        if (worker == IntPtr.Zero)
          break;
        IntPtr shell = NativeMethods.FindWindowEx(
          worker, IntPtr.Zero, "SHELLDLL_DefView", null);
        if (shell == IntPtr.Zero)
          return worker;
      }
      return IntPtr.Zero;
    }
  }
}
