using System.Runtime.InteropServices;

namespace PelsaTo.App.Helpers;

/// <summary>
/// Puts text on the clipboard through Win32 directly, retrying while another program holds it
/// open (WPF's Clipboard throws at once in that case).
/// </summary>
public static class ClipboardText
{
    /// <summary>Win32 error of the last failed attempt.</summary>
    public static int LastError { get; private set; }

    public static bool TryWriteWithRetry(string text, int attempts, int delayMs)
    {
        for (int i = 0; i < attempts; i++)
        {
            if (OpenClipboard(IntPtr.Zero))
            {
                try
                {
                    if (!EmptyClipboard()) { LastError = Marshal.GetLastWin32Error(); return false; }
                    var bytes = (text.Length + 1) * 2;
                    var mem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes);
                    if (mem == IntPtr.Zero) { LastError = Marshal.GetLastWin32Error(); return false; }
                    var p = GlobalLock(mem);
                    Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
                    Marshal.WriteInt16(p, text.Length * 2, 0);
                    GlobalUnlock(mem);
                    // On success the clipboard owns the memory.
                    if (SetClipboardData(CF_UNICODETEXT, mem) == IntPtr.Zero)
                    {
                        LastError = Marshal.GetLastWin32Error();
                        GlobalFree(mem);
                        return false;
                    }
                    return true;
                }
                finally { CloseClipboard(); }
            }
            LastError = Marshal.GetLastWin32Error();
            if (i < attempts - 1) Thread.Sleep(delayMs);
        }
        return false;
    }

    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);
}
