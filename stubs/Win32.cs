// Stand-in for the host's Win32 interop wrapper (user32/gdi32 calls). It does the same jobs
// with Windows Forms and System.Drawing so the plug-in runs where those DLLs do not exist.
namespace Brimerel.GCMS.Win32
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    public static class User32
    {
        [Flags]
        public enum MenuFlags : uint
        {
            MF_STRING = 0x0,
            MF_ENABLED = 0x0,
            MF_DISABLED = 0x2,
            MF_SEPARATOR = 0x800
        }

        public enum WindowMessage
        {
            WM_KEYDOWN = 0x0100,
            WM_KEYUP = 0x0101,
            WM_CHAR = 0x0102,
            WM_SYSKEYDOWN = 0x0104,
            WM_SYSKEYUP = 0x0105
        }

        // Control.FromHandle does not keep a control alive, so the menus made here are held.
        private static readonly List<ContextMenuStrip> s_menus = new List<ContextMenuStrip>();

        public static IntPtr CreateMenu()
        {
            ContextMenuStrip strip = new ContextMenuStrip();
            lock (s_menus)
            {
                s_menus.Add(strip);
            }
            return strip.Handle;
        }

        public static bool AppendMenu(IntPtr hMenu, MenuFlags flags, UIntPtr id, string text)
        {
            ToolStrip strip = Control.FromHandle(hMenu) as ToolStrip;
            if (strip == null)
            {
                return false;
            }
            if ((flags & MenuFlags.MF_SEPARATOR) != 0)
            {
                strip.Items.Add(new ToolStripSeparator());
            }
            else
            {
                ToolStripMenuItem item = new ToolStripMenuItem(text ?? string.Empty);
                item.Tag = (uint)id;
                item.Enabled = (flags & MenuFlags.MF_DISABLED) == 0;
                strip.Items.Add(item);
            }
            return true;
        }

        /// <summary>Used with IntPtr.Zero for separators; a non-zero pointer is read as a Unicode string.</summary>
        public static bool AppendMenu(IntPtr hMenu, MenuFlags flags, UIntPtr id, IntPtr text)
        {
            string s = text == IntPtr.Zero ? string.Empty : System.Runtime.InteropServices.Marshal.PtrToStringUni(text);
            return AppendMenu(hMenu, flags, id, s);
        }

        /// <summary>
        /// Unlike user32's SetParent, which changes only the parent, this also docks the child to
        /// fill its new parent and makes it visible.
        /// </summary>
        public static IntPtr SetParent(IntPtr child, IntPtr newParent)
        {
            Control childControl = Control.FromHandle(child);
            Control parent = Control.FromHandle(newParent);
            if (childControl == null || parent == null)
            {
                return IntPtr.Zero;
            }
            Control oldParent = childControl.Parent;
            Form form = childControl as Form;
            if (form != null)
            {
                form.TopLevel = false;
            }
            childControl.Parent = parent;
            childControl.Dock = DockStyle.Fill;
            childControl.Visible = true;
            return oldParent != null ? oldParent.Handle : IntPtr.Zero;
        }
    }

    public static class GDI32
    {
        public struct Size
        {
            public int cx;
            public int cy;
        }

        // One fixed font for all text; GDI+ objects are not thread-safe, so calls are serialized.
        private static readonly Font s_font = new Font(FontFamily.GenericMonospace, 10f);

        /// <summary>
        /// Measures with the one fixed 10-point monospace font. GDI's GetTextExtentPoint32 uses
        /// whatever font is selected into the device context, so widths here can differ from the
        /// real ones.
        /// </summary>
        public static bool GetTextExtentPoint32(IntPtr hdc, string text, int length, ref Size size)
        {
            string s = Part(text, length);
            lock (s_font)
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    SizeF measured = g.MeasureString(s, s_font);
                    size.cx = (int)Math.Ceiling(measured.Width);
                    size.cy = (int)Math.Ceiling(measured.Height);
                }
            }
            return true;
        }

        /// <summary>
        /// Always draws in black with the fixed font. GDI's TextOut takes the font and text colour
        /// selected into the device context.
        /// </summary>
        public static bool TextOut(IntPtr hdc, int x, int y, string text, int length)
        {
            string s = Part(text, length);
            lock (s_font)
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    g.DrawString(s, s_font, Brushes.Black, x, y);
                }
            }
            return true;
        }

        private static string Part(string text, int length)
        {
            if (text == null)
            {
                return string.Empty;
            }
            return text.Substring(0, Math.Max(0, Math.Min(length, text.Length)));
        }
    }
}
