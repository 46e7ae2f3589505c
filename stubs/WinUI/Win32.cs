// Stand-in for the app's other Windows calls: user32 SetWindowPlacement (logged on the console: there is no window) and
// the STMicroelectronics virtual COM port driver check (the simulated room controller's port needs no driver).
using System.Drawing;
using System.Runtime.InteropServices;

namespace RoomControllerUploader.WinUI;

public enum ShowWindowCommands
{
    Normal = 1,
}

[StructLayout(LayoutKind.Sequential)]
public struct WindowPlacement
{
    public int length;
    public int flags;
    public ShowWindowCommands showCmd;
    public Point ptMinPosition;
    public Point ptMaxPosition;
    public Rectangle rcNormalPosition;
}

public static class NativeWindowUtilities
{
    public static bool SetWindowPlacement(IntPtr hWnd, WindowPlacement wp)
    {
        Console.WriteLine($"SetWindowPlacement(hWnd: 0x{hWnd:X}, showCmd: {wp.showCmd}, normal: {wp.rcNormalPosition}, " +
                          $"min: {wp.ptMinPosition}, max: {wp.ptMaxPosition})");
        return true;
    }
}

public static class STMicroelectronicsDriver
{
    public static bool IsDriverInstalled() => true;
}
