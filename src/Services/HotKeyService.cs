using System.Runtime.InteropServices;
using EasyPlanDesktop.Interop;

namespace EasyPlanDesktop.Services;

/// <summary>
/// Ctrl+Alt+E switches between wallpaper and interactive mode; Ctrl+Alt+Q exits.
/// </summary>
public sealed class HotKeyService : IDisposable
{
    private const int ToggleHotKeyId = 0xE501;
    private const int ExitHotKeyId = 0xE502;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModNoRepeat = 0x4000;
    private const uint VirtualKeyE = 0x45;
    private const uint VirtualKeyQ = 0x51;

    private readonly List<int> _registeredIds = new();
    private nint _windowHandle;

    public void Register(nint windowHandle)
    {
        _windowHandle = windowHandle;
        RegisterOne(ToggleHotKeyId, VirtualKeyE, "Ctrl+Alt+E");
        RegisterOne(ExitHotKeyId, VirtualKeyQ, "Ctrl+Alt+Q");
    }

    public bool IsToggleHotKey(int id) => id == ToggleHotKeyId;

    public bool IsExitHotKey(int id) => id == ExitHotKeyId;

    public void Dispose()
    {
        foreach (var id in _registeredIds)
        {
            NativeMethods.UnregisterHotKey(_windowHandle, id);
        }

        _registeredIds.Clear();
    }

    private void RegisterOne(int id, uint virtualKey, string name)
    {
        if (NativeMethods.RegisterHotKey(_windowHandle, id, ModControl | ModAlt | ModNoRepeat, virtualKey))
        {
            _registeredIds.Add(id);
            return;
        }

        // Another program already holds this key; the program runs on without it.
        LogService.Warn($"Hotkey {name} could not be registered (error {Marshal.GetLastWin32Error()}).");
    }
}
