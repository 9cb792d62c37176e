// Stand-in for Microsoft's Chinese converter
// (Microsoft.International.Converters.TraditionalChineseToSimplifiedConverter), which the package
// registry does not serve. Windows' LCMapStringEx does the conversion, so it works on Windows only,
// as the program does.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Microsoft.International.Converters.TraditionalChineseToSimplifiedConverter
{
    public enum ChineseConversionDirection
    {
        SimplifiedToTraditional,
        TraditionalToSimplified
    }

    public static class ChineseConverter
    {
        private const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        private const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int LCMapStringEx(string lpLocaleName, uint dwMapFlags, string lpSrcStr, int cchSrc,
            [Out] char[] lpDestStr, int cchDest, IntPtr lpVersionInformation, IntPtr lpReserved, IntPtr sortHandle);

        public static string Convert(string text, ChineseConversionDirection direction)
        {
            if (string.IsNullOrEmpty(text)) return text;
            uint flags = direction == ChineseConversionDirection.SimplifiedToTraditional
                ? LCMAP_TRADITIONAL_CHINESE
                : LCMAP_SIMPLIFIED_CHINESE;
            int size = LCMapStringEx("zh-CN", flags, text, text.Length, null, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (size == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = new char[size];
            size = LCMapStringEx("zh-CN", flags, text, text.Length, buffer, size, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (size == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new string(buffer, 0, size);
        }
    }
}
