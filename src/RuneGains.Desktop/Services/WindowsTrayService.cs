#if WINDOWS
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif

namespace RuneGains.Desktop.Services;

/// <summary>
/// On Windows, gives the main window a tray icon that brings it back, hides it to the tray instead
/// of closing when CloseMinimizesToTray is set, and starts it hidden when LaunchMinimizedToTray is
/// set. Elsewhere windows are left as they are.
/// </summary>
public sealed class WindowsTrayService(DesktopAppConfigStore configStore)
{
    private readonly DesktopAppConfigStore configStore = configStore;

    public void ConfigureWindow(Window window)
    {
#if WINDOWS
        window.HandlerChanged += (_, _) => Attach(window);
#endif
    }

#if WINDOWS
    private const uint TrayCallbackMessage = 0x8001;
    private const uint LeftButtonUp = 0x0202;
    private const uint AddIcon = 0;
    private const uint DeleteIcon = 2;
    private const uint MessageIconTipFlags = 0x1 | 0x2 | 0x4;
    private SubclassProcedure? subclassProcedure;
    private NotifyIconData iconData;

    private void Attach(Window window)
    {
        if (subclassProcedure is not null || window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow)
        {
            return;
        }

        var handle = WindowNative.GetWindowHandle(nativeWindow);
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(handle));
        subclassProcedure = (hWnd, message, wParam, lParam, _, _) =>
        {
            if (message == TrayCallbackMessage && (uint)lParam == LeftButtonUp)
            {
                appWindow.Show();
            }

            return DefSubclassProc(hWnd, message, wParam, lParam);
        };
        SetWindowSubclass(handle, subclassProcedure, 1, 0);

        iconData = new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(),
            WindowHandle = handle,
            Flags = MessageIconTipFlags,
            CallbackMessage = TrayCallbackMessage,
            Icon = ExtractIcon(IntPtr.Zero, Environment.ProcessPath ?? string.Empty, 0),
            Tip = "RuneGains"
        };
        Shell_NotifyIcon(AddIcon, ref iconData);

        appWindow.Closing += (_, args) =>
        {
            if (configStore.Load().CloseMinimizesToTray)
            {
                args.Cancel = true;
                appWindow.Hide();
            }
        };
        window.Destroying += (_, _) => Shell_NotifyIcon(DeleteIcon, ref iconData);

        if (configStore.Load().LaunchMinimizedToTray)
        {
            appWindow.Hide();
        }
    }

    private delegate IntPtr SubclassProcedure(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam, nuint id, nuint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr WindowHandle;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid ItemGuid;
        public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractIconW")]
    private static extern IntPtr ExtractIcon(IntPtr instance, string path, uint index);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProcedure procedure, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
#endif
}
