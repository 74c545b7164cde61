/*
 * Each call sends ABM_GETTASKBARPOS to the shell, which fills the passed APPBARDATA with the
 * taskbar's edge and screen rectangle. Each public method makes its own call and reads one part of
 * the answer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SeldeRo.Helpers
{
    /// <summary>
    /// Where the Windows taskbar sits and how big it is, from the shell (SHAppBarMessage).
    /// </summary>
    public static class TaskBar
    {
        public enum TaskBarEdge
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3
        }

        private const int ABM_GETTASKBARPOS = 5;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left, top, right, bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        private static APPBARDATA GetTaskBarData()
        {
            // cbSize must hold the struct's own size for the shell to accept it.
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            SHAppBarMessage(ABM_GETTASKBARPOS, ref data);
            return data;
        }

        public static TaskBarEdge GetTaskBarEdge()
        {
            // The enum values match the shell's edge codes 0 to 3, so the cast needs no mapping.
            return (TaskBarEdge)GetTaskBarData().uEdge;
        }

        public static Size GetTaskBarSize()
        {
            RECT rc = GetTaskBarData().rc;
            // Width and height come from the rectangle; for example, left 0, right 1920, top 1040
            // and bottom 1080 give 1920 by 40.
            return new Size(rc.right - rc.left, rc.bottom - rc.top);
        }
    }
}
