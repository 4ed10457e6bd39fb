/*
 * Tells App when a standard Open or Save file dialog comes to the foreground, so the launcher can
 * offer a folder jump into it. A WinEvent hook on foreground changes checks the window class of
 * the new foreground window: "#32770" is the common dialog class, and only dialogs that hold the
 * file-name combo box ("ComboBoxEx32") count as file dialogs.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TortaRio.Services;

public class FileDialogWatcher
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    private delegate void WinEventDelegate(IntPtr hook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmod,
        WinEventDelegate proc, uint idProcess, uint idThread, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string? cls, string? title);

    private readonly WinEventDelegate _proc;
    private IntPtr _hook;

    /// <summary>Carries the dialog's window handle.</summary>
    public event EventHandler<IntPtr>? FileDialogOpened;

    public FileDialogWatcher() => _proc = OnForeground;

    public void Start()
    {
        if (_hook == IntPtr.Zero)
            _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero,
                _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
    }

    private void OnForeground(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        var cls = new StringBuilder(64);
        GetClassName(hwnd, cls, cls.Capacity);
        if (cls.ToString() == "#32770" && FindWindowEx(hwnd, IntPtr.Zero, "ComboBoxEx32", null) != IntPtr.Zero)
            FileDialogOpened?.Invoke(this, hwnd);
    }
}
