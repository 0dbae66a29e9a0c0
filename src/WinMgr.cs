/*
 * Declares the dwmapi DwmSetWindowAttribute import, which sets an attribute on a window handle,
 * and the three-value WmDensity enum.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SolvaLio.PdfHelper
{
    internal static class Dwm
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }

    public enum WmDensity
    {
        Sparse = 0,
        Normal = 1,
        Dense = 2,
    }
}
