using System;

namespace PelsaTo.App.Models
{
    /// <summary>
    /// One game window's screen geometry.
    /// </summary>
    public sealed record GameWindowInfo(
        IntPtr Hwnd,
        int Pid,
        double X,
        double Y,
        double Width,
        double Height,
        bool Minimized,
        bool Visible)
    {
        /// <summary>Whether this is a window we can actually grab frames from.</summary>
        public bool Usable => Hwnd != IntPtr.Zero && Visible && !Minimized && Width > 0 && Height > 0;
    }
}
