/*
 * The game window (Windows only: it calls user32 on the client's window handles, which Mono on
 * Linux does not give a started process). It re-parents the client's viewport into its host area,
 * shows the player's name and tags, ends the client when it closes (by disposing the job handle)
 * and closes when the client ends.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ReBlocksLauncher;

internal sealed class PlayerWindow : Form
{
    private const int GWL_STYLE = -16, GWL_EXSTYLE = -20, SW_HIDE = 0;
    private const int WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);
    private const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_SYSMENU = 0x00080000;
    private const int WS_EX_APPWINDOW = 0x00040000, WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_FRAMECHANGED = 0x20;

    private struct RECT { public int Left, Top, Right, Bottom; }
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr data);

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr data);

    private readonly Process client;
    private readonly SafeFileHandle job;
    private readonly IntPtr nativeWindow;
    private readonly IntPtr viewport;
    private readonly Panel host = new() { Dock = DockStyle.Fill, BackColor = Color.Black };

    public PlayerWindow(Process client, SafeFileHandle job, IntPtr nativeWindow, IntPtr viewport,
        string title, Icon icon, string username, bool verified, Uri? adminPage,
        DedicatedConnection? connection, bool isStaff, bool legacy, bool modernClient)
    {
        this.client = client;
        this.job = job;
        this.nativeWindow = nativeWindow;
        this.viewport = viewport;
        Text = title;
        Icon = icon;
        ClientSize = new Size(1024, 640);
        StartPosition = FormStartPosition.CenterScreen;
        string?[] tags =
        {
            username, verified ? "Verified" : null, isStaff ? "Staff" : null,
            connection is not null ? "Multiplayer" : null,
            modernClient ? "2011/2012 client" : legacy ? "Legacy client" : null,
        };
        StatusStrip statusLine = new();
        statusLine.Items.Add(new ToolStripStatusLabel(string.Join(" · ", tags.Where(tag => tag is not null))));
        if (adminPage is not null)
        {
            ToolStripStatusLabel admin = new("Admin") { IsLink = true };
            admin.Click += (_, _) => Process.Start(new ProcessStartInfo(adminPage.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            statusLine.Items.Add(admin);
        }
        // The host is added first so the status line docks at the bottom before it fills the rest.
        Controls.Add(host);
        Controls.Add(statusLine);
    }

    /// <summary>
    /// Strips the client's top-level window of caption, border and taskbar entry.
    /// </summary>
    internal static void MaskNativeFrame(IntPtr window)
    {
        SetWindowLong(window, GWL_STYLE, GetWindowLong(window, GWL_STYLE) & ~(WS_CAPTION | WS_THICKFRAME | WS_SYSMENU));
        SetWindowLong(window, GWL_EXSTYLE, (GetWindowLong(window, GWL_EXSTYLE) & ~WS_EX_APPWINDOW) | WS_EX_TOOLWINDOW);
        SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// The largest visible child window of the client, or IntPtr.Zero while it has none.
    /// </summary>
    internal static IntPtr FindViewport(IntPtr window)
    {
        IntPtr largest = IntPtr.Zero;
        long largestArea = 0;
        EnumChildWindows(window, (child, _) =>
        {
            if (IsWindowVisible(child) && GetWindowRect(child, out RECT rect))
            {
                long area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                if (area > largestArea) (largest, largestArea) = (child, area);
            }
            return true;
        }, IntPtr.Zero);
        return largest;
    }

    /// <summary>
    /// Makes the viewport a child of the host area sized with it, hides the client's own window and
    /// closes this window when the client exits.
    /// </summary>
    internal Task AttachAsync()
    {
        SetParent(viewport, host.Handle);
        SetWindowLong(viewport, GWL_STYLE, (GetWindowLong(viewport, GWL_STYLE) | WS_CHILD) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME));
        FitViewport();
        host.Resize += (_, _) => FitViewport();
        ShowWindow(nativeWindow, SW_HIDE);
        client.EnableRaisingEvents = true;
        client.Exited += (_, _) => BeginInvoke(Close);
        if (client.HasExited) Close();
        return Task.CompletedTask;
    }

    private void FitViewport() => MoveWindow(viewport, 0, 0, host.ClientSize.Width, host.ClientSize.Height, true);

    /// <summary>
    /// The Process is disposed first, so its exit no longer closes this window; disposing the job
    /// handle then ends the client, and the launcher's FormClosed handler, run by the base call,
    /// removes the session map and the connection.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        client.Dispose();
        job.Dispose();
        base.OnFormClosed(e);
    }
}
