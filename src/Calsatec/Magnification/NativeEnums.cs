/*
 * Gathers Win32 constants for alpha blending, window styles, layered windows, magnifier filtering
 * and magnifier styles into internal enums, so interop code can pass them as typed values; nothing
 * here runs. Sets marked [Flags] are bit masks combined with |, e.g. ULW_COLORKEY | ULW_ALPHA
 * gives 0x3.
 */
using System;
using System.ComponentModel;

namespace Calsatec.Magnification
{
    [Flags]
    internal enum BlendOperations : byte
    {
        /// <summary>
        /// Being zero, AC_SRC_OVER is the value with no bit set, so HasFlag(AC_SRC_OVER) is true
        /// for every value.
        /// </summary>
        AC_SRC_OVER = 0x00,
        AC_SRC_ALPHA = 0x01
    }

    [Description("Common extended window styles")]
    internal enum CommonExtendedWindowStyles : int
    {
        WS_EX_OVERLAPPEDWINDOW = 0x00000300,
        WS_EX_PALETTEWINDOW = 0x00000188
    }

    [Description("Common window styles")]
    internal enum CommonWindowStyles : int
    {
        WS_TILED = 0x00000000,
        WS_ICONIC = 0x20000000,
        WS_SIZEBOX = 0x00040000,
        WS_OVERLAPPEDWINDOW = 0x00CF0000,
        WS_TILEDWINDOW = 0x00CF0000,
        /// <summary>
        /// 0x80880000 is above int.MaxValue, so the unchecked cast is needed; it is stored as a
        /// negative int with the same bits.
        /// </summary>
        WS_POPUPWINDOW = unchecked((int)0x80880000),
        WS_CHILDWINDOW = 0x40000000
    }

    internal enum FilterMode : int
    {
        MW_FILTERMODE_EXCLUDE = 0,
        MW_FILTERMODE_INCLUDE = 1
    }

    [Flags]
    [Description("Layered window flags")]
    internal enum LayeredWindowAttributeFlags : int
    {
        LWA_COLORKEY = 0x00000001,
        LWA_ALPHA = 0x00000002
    }

    [Flags]
    internal enum LayeredWindowUpdateFlags : int
    {
        ULW_COLORKEY = 0x00000001,
        ULW_ALPHA = 0x00000002,
        ULW_OPAQUE = 0x00000004
    }

    internal enum MagnifierStyle : int
    {
        MS_SHOWMAGNIFIEDCURSOR = 0x0001,
        MS_CLIPAROUNDCURSOR = 0x0002,
        MS_INVERTCOLORS = 0x0004
    }
}
