// Stand-in binding for SDL2_gfx: no served NuGet package binds it, so this declares only the
// three functions that src/Program.cs calls, each from Debian's libSDL2_gfx (libsdl2-gfx-dev).
using System;
using System.Runtime.InteropServices;

namespace SDL2
{
    public static class SDL2_gfx
    {
        const string nativeLibName = "SDL2_gfx";

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rectangleRGBA(IntPtr renderer, short x1, short y1, short x2, short y2, byte r, byte g, byte b, byte a);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int roundedRectangleRGBA(IntPtr renderer, short x1, short y1, short x2, short y2, short rad, byte r, byte g, byte b, byte a);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int boxRGBA(IntPtr renderer, short x1, short y1, short x2, short y2, byte r, byte g, byte b, byte a);
    }
}
