using System;
using System.Collections.Generic;
using System.Drawing;

namespace MiteVex
{
    /// <summary>
    /// The few GDI calls the plots use (pens, MoveToEx/LineTo, Polyline) on a device context from
    /// Graphics.GetHdc. gdi32 is not there under Mono, so this keeps the pens in a handle table and
    /// draws with System.Drawing on Graphics.FromHdc.
    /// </summary>
    internal static class GDI
    {
        [Flags]
        public enum PenStyle
        {
            PS_SOLID = 0,
            PS_DASH = 1,
            PS_DOT = 2,
            PS_GEOMETRIC = 0x10000
        }

        public struct POINT
        {
            public int X;
            public int Y;
        }

        private class DcState
        {
            public IntPtr Pen;
            public Point Position;
        }

        private static readonly Dictionary<IntPtr, Pen> pens = new Dictionary<IntPtr, Pen>();
        private static readonly Dictionary<IntPtr, DcState> dcs = new Dictionary<IntPtr, DcState>();
        private static long nextHandle;

        /// <summary>
        /// colorRef is 0x00BBGGRR, as ColorTranslator.ToWin32 gives.
        /// </summary>
        public static IntPtr CreatePen(PenStyle style, int width, uint colorRef)
        {
            var pen = new Pen(ColorTranslator.FromWin32((int)colorRef), Math.Max(1, width));
            if ((style & PenStyle.PS_DOT) != 0)
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
            else if ((style & PenStyle.PS_DASH) != 0)
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            lock (pens)
            {
                var h = (IntPtr)(++nextHandle);
                pens[h] = pen;
                return h;
            }
        }

        /// <summary>
        /// Selects a pen into the device context and returns the one selected before (IntPtr.Zero: the default black pen).
        /// </summary>
        public static IntPtr SelectObject(IntPtr hdc, IntPtr obj)
        {
            lock (pens)
            {
                DcState s = GetState(hdc);
                IntPtr old = s.Pen;
                s.Pen = obj;
                // Selecting the default pen back in ends the use of this device context.
                if (obj == IntPtr.Zero)
                    dcs.Remove(hdc);
                return old;
            }
        }

        public static bool DeleteObject(IntPtr obj)
        {
            lock (pens)
            {
                if (!pens.TryGetValue(obj, out Pen pen))
                    return false;
                pen.Dispose();
                pens.Remove(obj);
                foreach (DcState s in dcs.Values)
                    if (s.Pen == obj)
                        s.Pen = IntPtr.Zero;
                return true;
            }
        }

        public static bool MoveToEx(IntPtr hdc, int x, int y, IntPtr lpPoint)
        {
            lock (pens)
                GetState(hdc).Position = new Point(x, y);
            return true;
        }

        public static bool LineTo(IntPtr hdc, int x, int y)
        {
            lock (pens)
            {
                DcState s = GetState(hdc);
                using (Graphics g = Graphics.FromHdc(hdc))
                    g.DrawLine(GetPen(s), s.Position, new Point(x, y));
                s.Position = new Point(x, y);
            }
            return true;
        }

        public static bool Polyline(IntPtr hdc, POINT[] points, int count)
        {
            if (count < 2)
                return false;
            var p = new Point[count];
            for (int i = 0; i < count; i++)
                p[i] = new Point(points[i].X, points[i].Y);
            lock (pens)
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                    g.DrawLines(GetPen(GetState(hdc)), p);
            }
            return true;
        }

        private static DcState GetState(IntPtr hdc)
        {
            if (!dcs.TryGetValue(hdc, out DcState s))
                dcs[hdc] = s = new DcState();
            return s;
        }

        private static Pen GetPen(DcState s)
        {
            return pens.TryGetValue(s.Pen, out Pen pen) ? pen : Pens.Black;
        }
    }
}
