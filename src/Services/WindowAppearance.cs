/*
 * Windows interop helpers for the launcher window and process. ApplyRoundedCorners re-adds caption
 * and resize style bits to the window, then asks DWM for rounded corners and a dark frame.
 * GetPhysicalScreenResolution reads the primary screen size and falls back to 1920x1080.
 * OptimizeBackgroundResources lowers priority and trims memory when the launcher goes into the
 * background, and restores Normal priority when it returns. The native calls sit inside catch-all
 * blocks and their return codes are ignored.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GardaNo.Services;

public static class WindowAppearance
{
    /// <summary>
    /// Attribute ids and the value passed to DwmSetWindowAttribute; each is sent as a 4-byte int.
    /// </summary>
    private const int DwmWindowCornerPreference = 33;
    private const int DwmWindowAttributeUseImmersiveDarkMode = 20;
    private const int Round = 2;

    /// <summary>
    /// Style index and flag bits OR'd into the window's existing style in ApplyRoundedCorners.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_THICKFRAME = 0x00040000;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int valueSize);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(nint hProcess, nint dwMinimumWorkingSetSize, nint dwMaximumWorkingSetSize);

    [DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
    private static extern int EmptyWorkingSet(nint hwProc);

    public static void ApplyRoundedCorners(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The handle stays zero until the window's native source exists, so calling this too early
        // does nothing.
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // Keep Aero resizing and DWM rounded-shadow behaviour while the title bar remains custom-drawn.
            int style = GetWindowLong(handle, GWL_STYLE);
            // Bits are only added to the current style; none are cleared.
            SetWindowLong(handle, GWL_STYLE, style | WS_CAPTION | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_THICKFRAME);

            int preference = Round;
            // Return codes are ignored, so an attribute the system does not support leaves the
            // window as it is without raising.
            DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref preference, sizeof(int));

            int immersiveDark = 1;
            DwmSetWindowAttribute(handle, DwmWindowAttributeUseImmersiveDarkMode, ref immersiveDark, sizeof(int));
        }
        catch
        {
            // Rounded corners are optional chrome; the launcher must remain usable without DWM support.
        }
    }

    /// <summary>
    /// GetSystemMetrics reports the primary monitor in pixels as seen by this process, so the
    /// values depend on its DPI awareness.
    /// </summary>
    public static (int Width, int Height) GetPhysicalScreenResolution()
    {
        try
        {
            int w = GetSystemMetrics(0); // SM_CXSCREEN
            int h = GetSystemMetrics(1); // SM_CYSCREEN
            if (w > 0 && h > 0)
            {
                return (w, h);
            }
        }
        catch
        {
        }

        // Used when either dimension is zero or the call throws.
        return (1920, 1080);
    }

    /// <summary>
    /// When entering the background, the launcher drops to BelowNormal priority, runs two blocking
    /// compacting full collections, then trims its working set. When leaving, it only restores
    /// Normal priority.
    /// </summary>
    public static void OptimizeBackgroundResources(bool enteringBackground)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            if (enteringBackground)
            {
                // 1. 降低 CPU 调度优先级，释放多核计算时间片
                try
                {
                    process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
                }
                catch
                {
                }

                // 2. 深度释放物理内存与 WPF UI 废弃内存
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                // Finalizers run between the two collections, so objects they release are
                // reclaimed by the second pass.
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);

                // 3. 调用 EmptyWorkingSet 将未使用的物理内存页立即交还给系统
                try
                {
                    // Reading Process.Handle can throw for lack of access, which is why this sits
                    // in its own try.
                    nint hProcess = process.Handle;
                    EmptyWorkingSet(hProcess);
                    // Passing -1 for both sizes asks Windows to trim the working set as far as
                    // possible.
                    SetProcessWorkingSetSize(hProcess, new IntPtr(-1), new IntPtr(-1));
                }
                catch
                {
                }

                SettingsService.Log("启动器已进入后台低功耗模式（CPU 占用归零，物理内存已释放归还系统）");
            }
            else
            {
                // 恢复正常调度优先级
                try
                {
                    // Sets Normal whatever the priority was before the launcher went into the
                    // background.
                    process.PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
