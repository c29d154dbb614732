/*
 * Wraps SDL2 and its image, font, mixer and gfx add-ons behind EZSDL, which owns the window,
 * renderer, cached fonts, cached image textures and input state, while the small EZSDL_ types wrap
 * raw SDL structs and pointers. Init starts SDL and the add-ons, and Setup then opens the window
 * and the renderer that every draw call uses. A frame is built by ClearScreen, the draw and text
 * calls, and UpdateScreen, while PollEvents fills the key, button and d-pad state that IsKeyDown
 * and IsButtonDown read. Shutdown frees the cached fonts and textures before the renderer and
 * window. CoreMapping holds a name lookup, and SDLLog writes to both the console and a file.
 */
using SDL2;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp;
using static System.Threading.Thread;
using System.Linq;

namespace CSharpSDL2Test
{
    /// <summary>
    /// Name lookup with case-insensitive keys, so a key matches whatever its letter case; each key
    /// maps to another name string.
    /// </summary>
    internal class CoreMapping
    {
        public static Dictionary<string, string> coreMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"Amstrad", "Amstrad - CPC" },
            {"Arcade", "MAME"},
	        {"Arduboy", "Arduboy Inc - Arduboy"},
	        {"Atari 2600", "Atari - 2600"},
	        {"Atari 5200", "Atari - 5200"},
	        {"Atari 7800", "Atari - 7800"},
	        {"Atari Jaguar", "Atari - Jaguar"},
	        {"Atari Lynx", "Atari - Lynx"},
	        {"Atari ST-STE-TT-Falcon", "Atari - ST"},
            {"Cave Story", "Cave Story"},
            {"Commodore C64", "Commodore - 64"},
            {"Commodore Amiga", "Commodore - Amiga"},
	        {"Commodore C128", "Commodore - Amiga"},
            {"Commodore PET", "Commodore - PET"},
            {"Commodore VIC-20", "Commodore - VIC-20"},
	        {"DOS", "DOS"},
            {"Dinothawr", "Dinothawr"},
            {"Doom", "DOOM"},
            {"Flashback", "Flashback"},
            {"GCE - Vectrex", "GCE - Vectrex"},
	        {"Fairchild ChannelF", "Fairchild - Channel F"},
            {"Microsoft - MSX", "Microsoft - MSX"},
            {"Mr. Boom", "MrBoom"},
            {"NEC PC Engine SuperGrafx", "NEC - PC Engine SuperGrafx"},
            {"NEC PC Engine", "NEC - PC Engine - TurboGrafx 16" },
            {"NEC PC-8000 - PC-8800 series", "NEC - PC-8001 - PC-8801"},
            {"NEC PC-FX", "NEC - PC-FX"},
            {"NEC PC98", "NEC - PC-98"},
            {"Nintendo DS", "Nintendo - Nintendo DS"},
            {"Nintendo Game Boy Advance", "Nintendo - Game Boy Advance" },
            {"Nintendo Game Boy Color", "Nintendo - Game Boy Color"},
            {"Nintendo Game Boy", "Nintendo - Game Boy"},
            {"Nintendo N64", "Nintendo - Nintendo 64"},
            {"Nintendo NES-Famicom", "Nintendo - Nintendo Entertainment System"},
            {"Nintendo Pokemon Mini", "Nintendo - Pokemon Mini"},
            {"Nintendo SNES-SFC", "Nintendo - Super Nintendo Entertainment System"},
            {"Nintendo Virtual Boy", "Nintendo - Virtual Boy"},
            {"Philips CDi", "Philips - CD-i"},
            {"Quake", "Quake"},
            {"RPG Maker 2000 - 2003", "RPG Maker"},
            {"Rick Dangerous", "Rick Dangerous"},
            {"SNK Neo Geo CD", "SNK - Neo Geo CD"},
            {"SNK Neo Geo Pocket - Color", "SNK - Neo Geo Pocket"},
            {"SNK Neo Geo", "SNK - Neo Geo"},
            {"ScummVM", "ScummVM"},
            {"Sega 32X", "Sega - 32X"},
            {"Sega Atomiswave Naomi", "Sega - Naomi"},
            {"Sega Dreamcast", "Sega - Dreamcast"},
            {"Sega Game Gear", "Sega - Game Gear" },
            {"Sega Master System", "Sega - Master System - Mark III"},
            {"Sega Mega CD - Sega CD", "Sega - Mega-CD - Sega CD"},
            {"Sega Mega Drive - Genesis", "Sega - Mega Drive - Genesis"},
            {"Sega Saturn", "Sega - Saturn"},
            {"Sharp X1", "Sharp - X1"},
            {"Sharp X68000", "Sharp - X68000"},
            {"Sinclair ZX 81", "Sinclair - ZX 81"},
            {"Sinclair ZX Spectrum", "Sinclair - ZX Spectrum"},
            {"Sony PlayStation", "Sony - PlayStation"},
            {"Sony Playstation Portable", "Sony - PlayStation Portable"},
            {"TIC-80", "TIC-80"}
        };
    }

    public static class SDLLog
    {
        /// <summary>
        /// The format and arguments go to both the console and the log file; with no arguments the
        /// text is written as it is. The file is opened in append mode and closed on every call, so
        /// each line is flushed right away.
        /// </summary>
        public static void Log(string format, params object[] arg)
        {
            using StreamWriter writer = new StreamWriter("sdl_log.txt", true);
            // Skipping string.Format when there are no arguments means braces in a plain message
            // are not read as placeholders.
            string line = arg.Length == 0 ? format : string.Format(format, arg);
            Console.WriteLine(line);
            writer.WriteLine(line);
        }
    }

    /// <summary>
    /// Owns an SDL surface pointer and frees it on Dispose. The surface field is a copy of the
    /// struct taken at construction, so edits to it never reach SDL, and RenderText relies on this
    /// when it trims clip_rect.
    /// </summary>
    public class EZSDL_Surface : IDisposable
    {
        public SDL.SDL_Surface surface;
        public IntPtr surfacePtr = IntPtr.Zero;

        public EZSDL_Surface(IntPtr surfacePtr)
        {
            this.surfacePtr = surfacePtr;
            surface = Marshal.PtrToStructure<SDL.SDL_Surface>(surfacePtr);
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Clearing the pointer makes a second Dispose do nothing.
            if (surfacePtr != IntPtr.Zero)
            {
                SDL.SDL_FreeSurface(surfacePtr);
                surfacePtr = IntPtr.Zero;
            }
        }

        #endregion
    }

    /// <summary>
    /// Keeps the size beside the texture pointer so drawing needs no query; Dispose destroys the
    /// texture once and then clears the pointer.
    /// </summary>
    public class EZSDL_Texture : IDisposable
    {
        public int width;
        public int height;
        public IntPtr texturePtr = IntPtr.Zero;

        public EZSDL_Texture(IntPtr texturePtr, int width, int height)
        {
            this.texturePtr = texturePtr;
            this.width = width;
            this.height = height;
        }

        public EZSDL_Texture(IntPtr renderer, EZSDL_Surface surface)
        {
            // Width and height come from the surface, which stays owned by the caller.
            texturePtr = SDL.SDL_CreateTextureFromSurface(renderer, surface.surfacePtr);
            width = surface.surface.w;
            height = surface.surface.h;
        }

        #region IDisposable Support

        public void Dispose()
        {
            if (texturePtr != IntPtr.Zero)
            {
                SDL.SDL_DestroyTexture(texturePtr);
                texturePtr = IntPtr.Zero;
            }
        }

        #endregion
    }

    /// <summary>
    /// Wraps SDL_Color; the named colors are shared static instances, so changing their color field
    /// changes them for every user.
    /// </summary>
    public class EZSDL_Color
    {
        public SDL.SDL_Color color;
        public static EZSDL_Color Black = new EZSDL_Color(0, 0, 0);
        public static EZSDL_Color White = new EZSDL_Color(255, 255, 255);
        public static EZSDL_Color Red = new EZSDL_Color(255, 0, 0);
        public static EZSDL_Color Green = new EZSDL_Color(0, 255, 0);
        public static EZSDL_Color Blue = new EZSDL_Color(0, 0, 255);

        public EZSDL_Color()
        {
            // The default is black with alpha 0, fully transparent.
            color.r = color.g = color.b = color.a = 0;
        }

        public EZSDL_Color(byte r, byte g, byte b)
        {
            color.r = r;
            color.g = g;
            color.b = b;
            // Colors built from RGB are always fully opaque.
            color.a = 255;
        }

        /// <summary>
        /// Packs the color into a pixel value for this surface's format; alpha is left out.
        /// </summary>
        public uint ToInt(EZSDL_Surface surface)
        {
            return SDL.SDL_MapRGB(surface.surface.format, color.r, color.g, color.b);
        }
    }

    public class EZSDL_Rect
    {
        public SDL.SDL_Rect rect;

        public EZSDL_Rect()
        {
            rect.x = rect.y = rect.w = rect.h = 0;
        }

        public EZSDL_Rect(int x, int y, int w, int h)
        {
            rect.x = x;
            rect.y = y;

            // A negative width is read as the negated right edge: x 20 with w -100 gives width 80,
            // ending at 100. Height works the same way from y.
            if ( w < 0)
            {
                w = (-w) - x;
            }
            rect.w = w;

            if (h < 0)
            {
                h = (-h) - y;
            }
            rect.h = h;
        }

        /// <summary>
        /// Grows the rect by the amounts on each side and keeps its centre: a 10×10 rect at 5,5
        /// enlarged by 2,3 becomes 14×16 at 3,2.
        /// </summary>
        public void Enlarge(int amountX, int amountY)
        {
            rect.x -= amountX;
            rect.w += (amountX * 2);
            rect.y -= amountY;
            rect.h += (amountY * 2);
        }

        public int x { get { return rect.x; } }
        public int y { get { return rect.y; } }
        public int w { get { return rect.w; } }
        public int h { get { return rect.h; } }
        /// <summary>
        /// Right edge one past the last column; the drawing calls pass it as the far corner.
        /// </summary>
        public int x2 { get { return rect.x + rect.w; } }
        public int y2 { get { return rect.y + rect.h; } }
    }

    /// <summary>
    /// Holds the SDL handles and per-run caches. Fonts are cached per file and then per size, and
    /// images per file name. The input dictionaries keep the latest pressed state of each key or
    /// button until it is read with autoReset or reset.
    /// </summary>
    public class EZSDL
    {
        public IntPtr window = IntPtr.Zero;
        public IntPtr renderer = IntPtr.Zero;
        public int resolutionX;
        public int resolutionY;
        /// <summary>
        /// Keyed by the joystick button index carried in button events.
        /// </summary>
        Dictionary<byte, bool> buttonsDown = new Dictionary<byte, bool>();
        Dictionary<SDL.SDL_Keycode, bool> keysDown = new Dictionary<SDL.SDL_Keycode, bool>();
        Dictionary<string, EZSDL_Texture> images = new Dictionary<string, EZSDL_Texture>();
        /// <summary>
        /// One handle per file and point size, since TTF_OpenFont opens a font at a single size.
        /// </summary>
        Dictionary<string, Dictionary<int, IntPtr>> fonts = new Dictionary<string, Dictionary<int, IntPtr>>();
        /// <summary>
        /// Set from hat, joystick axis and controller axis events; whichever event came last
        /// decides them.
        /// </summary>
        public bool dpad_up = false;
        public bool dpad_down = false;
        public bool dpad_left = false; 
        public bool dpad_right = false;
        /// <summary>
        /// Describes the most recent axis or controller-button event.
        /// </summary>
        public string debug_text = "debug";

        public bool Init()
        {
            SDL.SDL_SetHint("SDL_WINDOWS_DISABLE_THREAD_NAMING", "1");

            if ( SDL.SDL_Init(SDL.SDL_INIT_VIDEO|SDL.SDL_INIT_JOYSTICK|SDL.SDL_INIT_GAMECONTROLLER) < 0)
            {
                SDLLog.Log($"There was an issue initializing SDL. {SDL.SDL_GetError()}");
                return false;
            }

            if (SDL_ttf.TTF_Init() < 0)
            {
                SDLLog.Log($"There was an issue initializing SDL_ttf. {SDL.SDL_GetError()}");
                return false;
            }

            var imgFlags = SDL_image.IMG_InitFlags.IMG_INIT_PNG | SDL_image.IMG_InitFlags.IMG_INIT_JPG;
            // IMG_Init returns the flags it could set up, so both PNG and JPG must appear in the
            // result.
            if ((SDL_image.IMG_Init(imgFlags) & (int)imgFlags) != (int)imgFlags)
            {
                SDLLog.Log($"There was an issue initializing SDL_image. {SDL.SDL_GetError()}");
                return false;
            }

            // Only MP3 support is required from the mixer.
            if ((SDL_mixer.Mix_Init(SDL_mixer.MIX_InitFlags.MIX_INIT_MP3) & (int)SDL_mixer.MIX_InitFlags.MIX_INIT_MP3) == 0)
            {
                SDLLog.Log($"There was an issue initializing SDL_mixer. {SDL.SDL_GetError()}");
                return false;
            }

            return true;
        }

        public bool Setup(int resolutionX, int resolutionY)
        {
            this.resolutionX = resolutionX;
            this.resolutionY = resolutionY;

            // Opens joystick 0 so PollEvents receives its button, hat and axis events; the
            // returned handle is not kept.
            SDL.SDL_JoystickOpen(0);

            window = SDL.SDL_CreateWindow("SDL Window", SDL.SDL_WINDOWPOS_UNDEFINED, SDL.SDL_WINDOWPOS_UNDEFINED, resolutionX, resolutionY, SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN);
            if (window == IntPtr.Zero)
            {
                SDLLog.Log($"There was an issue creating the window. {SDL.SDL_GetError()}");
                return false;
            }

            renderer = SDL.SDL_CreateRenderer(window, -1, SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED);

            return true;
        }

        /// <summary>
        /// Fonts and textures are freed first because they depend on TTF and the renderer. The
        /// renderer goes before the window, and the libraries are shut down last.
        /// </summary>
        public void Shutdown()
        {
            foreach (var font in fonts.Keys)
            {
                foreach (var size in fonts[font].Keys)
                {
                    SDL_ttf.TTF_CloseFont(fonts[font][size]);
                }
            }
            fonts.Clear();

            foreach (var img in images.Keys)
            {
                images[img].Dispose();
            }
            images.Clear();

            if (renderer != IntPtr.Zero)
            {
                SDL.SDL_DestroyRenderer(renderer);
                renderer = IntPtr.Zero;
            }
            SDL.SDL_DestroyWindow(window);

            SDL_image.IMG_Quit();
            SDL_ttf.TTF_Quit();
            SDL.SDL_Quit();
        }

        /// <summary>
        /// Shows everything drawn on the renderer since the last present.
        /// </summary>
        public void UpdateScreen()
        {
            SDL.SDL_RenderPresent(renderer);
        }

        /// <summary>
        /// Drains the whole SDL event queue on each call. Returns true if a quit event or a Q key
        /// press was among the events.
        /// </summary>
        public bool PollEvents()
        {
            bool quit = false;
            while (SDL.SDL_PollEvent(out SDL.SDL_Event evt) == 1)
            {
                switch (evt.type)
                {
                    case SDL.SDL_EventType.SDL_QUIT:
                        quit = true;
                        break;

                    case SDL.SDL_EventType.SDL_KEYDOWN:
                        // Repeat events are ignored, so holding a key does not re-arm a press that
                        // IsKeyDown has already consumed.
                        if (evt.key.repeat == 0)
                        {
                            keysDown[evt.key.keysym.sym] = true;
                        }
                        if (evt.key.keysym.sym == SDL.SDL_Keycode.SDLK_q)
                        {
                            quit = true;
                        }
                        break;
                    case SDL.SDL_EventType.SDL_KEYUP:
                        keysDown[evt.key.keysym.sym] = false;
                        break;
                    case SDL.SDL_EventType.SDL_JOYBUTTONDOWN:
                        buttonsDown[evt.jbutton.button] = true;
                        break;
                    case SDL.SDL_EventType.SDL_JOYBUTTONUP:
                        buttonsDown[evt.jbutton.button] = false;
                        break;
                    case SDL.SDL_EventType.SDL_JOYHATMOTION:
                        // The hat value is a bit mask, so a diagonal sets two flags and the
                        // centred position clears all four.
                        dpad_up = (evt.jhat.hatValue & SDL.SDL_HAT_UP) == SDL.SDL_HAT_UP;
                        dpad_down = (evt.jhat.hatValue & SDL.SDL_HAT_DOWN) == SDL.SDL_HAT_DOWN;
                        dpad_left = (evt.jhat.hatValue & SDL.SDL_HAT_LEFT) == SDL.SDL_HAT_LEFT;
                        dpad_right = (evt.jhat.hatValue & SDL.SDL_HAT_RIGHT) == SDL.SDL_HAT_RIGHT;
                        break;
                    case SDL.SDL_EventType.SDL_JOYAXISMOTION:
                        // Axis 1 is vertical and axis 0 horizontal, with a dead zone of ±100 in
                        // the signed 16-bit range. Each axis event rewrites all four flags, so
                        // motion on one axis clears the other's flags; axis 0 at -3000 sets only
                        // left.
                        dpad_up = evt.jaxis.axis == 1 && evt.jaxis.axisValue < -100;
                        dpad_down = evt.jaxis.axis == 1 && evt.jaxis.axisValue > 100;
                        dpad_left = evt.jaxis.axis == 0 && evt.jaxis.axisValue < -100;
                        dpad_right = evt.jaxis.axis == 0 && evt.jaxis.axisValue > 100;
                        debug_text = $"jaxis {evt.jaxis.axis} {evt.jaxis.axisValue}";
                        break;
                    case SDL.SDL_EventType.SDL_CONTROLLERAXISMOTION:
                        // Same mapping and threshold for game controller axes.
                        dpad_up = evt.caxis.axis == 1 && evt.caxis.axisValue < -100;
                        dpad_down = evt.caxis.axis == 1 && evt.caxis.axisValue > 100;
                        dpad_left = evt.caxis.axis == 0 && evt.caxis.axisValue < -100;
                        dpad_right = evt.caxis.axis == 0 && evt.caxis.axisValue > 100;
                        debug_text = $"caxis {evt.caxis.axis} {evt.caxis.axisValue}";
                        break;
                    case SDL.SDL_EventType.SDL_CONTROLLERBUTTONDOWN:
                        debug_text = $"cbut {evt.cbutton.button}";
                        break;
                }
            }

            return quit;
        }

        /// <summary>
        /// Draws text with a font cached by file and size, and returns its screen rect; with render
        /// false it only measures. An x or y of -1 centres the text on that axis, so 400-pixel text
        /// at resolutionX 1280 gets x = 440. Empty text returns a zero rect.
        /// </summary>
        public EZSDL_Rect RenderText(string filename, int size, string text, int x, int y, EZSDL_Color color, bool render = true, int maxWidth = 0)
        {
            EZSDL_Rect rect = new EZSDL_Rect();
            if (!string.IsNullOrEmpty(text))
            {
                IntPtr font = IntPtr.Zero;
                // A font that fails to open is still stored, as a zero pointer, and so the check
                // below reports it again on every later call with that file and size.
                if (!fonts.Keys.Contains(filename))
                {
                    font = SDL_ttf.TTF_OpenFont(filename, size);
                    fonts[filename] = new Dictionary<int, IntPtr>();
                    fonts[filename][size] = font;
                }
                else if (fonts[filename].ContainsKey(size))
                {
                    font = fonts[filename][size];
                }
                else
                {
                    font = SDL_ttf.TTF_OpenFont(filename, size);
                    fonts[filename][size] = font;
                }

                if (font == IntPtr.Zero)
                {
                    SDLLog.Log($"Failed to load font {text}");
                    return rect;
                }

                // The rendered surface is freed when the using block ends. The texture made from
                // it is destroyed right after drawing, so only the font stays cached between
                // calls.
                using (var surface = new EZSDL_Surface(SDL_ttf.TTF_RenderUTF8_Blended(font, text, color.color)))
                {
                    if (x == -1)
                    {
                        x = (resolutionX - surface.surface.clip_rect.w) / 2;
                    }

                    if (y == -1)
                    {
                        y = (resolutionY - surface.surface.clip_rect.h) / 2;
                    }

                    // this is a hack to try and stop text from being so large it slips off the screen
                    if (maxWidth > 0 && surface.surface.clip_rect.w > maxWidth)
                    {
                        // This runs after centring, so a centred text is placed by its full width.
                        // Only the copied clip_rect shrinks, and it is then used as the source
                        // rect, so wider text is cut off on the right and not scaled.
                        surface.surface.clip_rect.w = maxWidth;
                    }

                    rect = new EZSDL_Rect(x, y, surface.surface.clip_rect.w, surface.surface.clip_rect.h);

                    if (render)
                    {
                        var texture = SDL.SDL_CreateTextureFromSurface(renderer, surface.surfacePtr);
                        // Source and destination have the same size, so the text is drawn one to
                        // one.
                        SDL.SDL_RenderCopy(renderer, texture, ref surface.surface.clip_rect, ref rect.rect);
                        SDL.SDL_DestroyTexture(texture);
                    }
                }
            }
            return rect;
        }

        /// <summary>
        /// Fills the whole render target with the color, alpha included.
        /// </summary>
        public void ClearScreen(EZSDL_Color color)
        {
            SDL.SDL_SetRenderDrawColor(renderer, color.color.r, color.color.g, color.color.b, color.color.a);
            SDL.SDL_RenderClear(renderer);
        }

        /// <summary>
        /// The corner radius is given in pixels. Coordinates are cut to short, so values outside
        /// ±32767 wrap around.
        /// </summary>
        public void DrawRoundedRectangle(EZSDL_Rect rect, EZSDL_Color color, int radius = 10)
        {
            SDL2_gfx.roundedRectangleRGBA(renderer, (short)rect.x, (short)rect.y, (short)rect.x2, (short)rect.y2, (short)radius, color.color.r, color.color.g, color.color.b, color.color.a);
        }

        public void DrawRectangle(EZSDL_Rect rect, EZSDL_Color color)
        {
            SDL2_gfx.rectangleRGBA(renderer, (short)rect.x, (short)rect.y, (short)rect.x2, (short)rect.y2, color.color.r, color.color.g, color.color.b, color.color.a);
        }

        public void DrawFilledRectangle(EZSDL_Rect rect, EZSDL_Color color)
        {
            SDL2_gfx.boxRGBA(renderer, (short)rect.x, (short)rect.y, (short)rect.x2, (short)rect.y2, color.color.r, color.color.g, color.color.b, color.color.a);
        }

        /// <summary>
        /// Draws the gradient as one-pixel columns and steps each channel by (end - start)/w per
        /// column. Black to white with w 5 gives 0, 51, 102, 153 and 204, so the last column stops
        /// one step short of the end color.
        /// </summary>
        public void HorizGradientRect(EZSDL_Color ezStart, EZSDL_Color ezEnd, int x, int y, int w, int h)
        {
            var start = ezStart.color;
            var end = ezEnd.color;
            SDL.SDL_Rect rect = new SDL.SDL_Rect();
            rect.x = x;
            rect.y = y;
            rect.w = 1;
            rect.h = h;
            
            float pixelR = start.r;
            float pixelG = start.g;
            float pixelB = start.b;
            float stepR = (float)(end.r - start.r) / w;
            float stepG = (float)(end.g - start.g) / w;
            float stepB = (float)(end.b - start.b) / w;

            while (rect.x < x + w)
            {
                // Alpha is fixed at 255, and the float channels are truncated when cast to byte.
                SDL2_gfx.boxRGBA(renderer, (short)rect.x, (short)rect.y, (short)(rect.x + rect.w), (short)(rect.y + rect.h), (byte)pixelR, (byte)pixelG, (byte)pixelB, 255);
                pixelR += stepR;
                pixelG += stepG;
                pixelB += stepB;
                ++rect.x;
            }
        }

        /// <summary>
        /// Loads the file, runs it through SDL_ConvertSurface into the loaded surface's own format,
        /// and caches a texture made from that copy under the file name. Both surfaces are freed
        /// when the using blocks end, so only the texture remains. On failure it logs and returns
        /// false, and nothing is cached.
        /// </summary>
        bool LoadImage(string filename)
        {
            bool ret = false;

            IntPtr image = SDL_image.IMG_Load(filename);
            if (image != IntPtr.Zero)
            {
                using (var loadedImageSurface = new EZSDL_Surface(image))
                {
                    IntPtr optimizedSurface = SDL.SDL_ConvertSurface(image, loadedImageSurface.surface.format, 0);
                    if (optimizedSurface != IntPtr.Zero)
                    {
                        using (var optimizedImageSurface = new EZSDL_Surface(optimizedSurface))
                        {
                            images[filename] = new EZSDL_Texture(renderer, optimizedImageSurface);
                            ret = true;
                        }
                    }
                    else
                    {
                        SDLLog.Log($"SDL_ConvertSurface Error in LoadImage. {SDL.SDL_GetError()} ({filename})");
                    }
                }
            }
            else
            {
                SDLLog.Log($"IMG_Load Error in LoadImage. {SDL.SDL_GetError()} ({filename})");
            }

            return ret;
        }

        /// <summary>
        /// Draws the image at its natural size with x,y as the top-left corner, loading and caching
        /// it on first use. A file that fails to load is tried again on every call, because nothing
        /// is cached for it.
        /// </summary>
        public void BlitImage(string filename, int x, int y)
        {
            if (!images.Keys.Contains(filename))
            {
                if (!LoadImage(filename))
                {
                    return;
                }
            }

            var texture = images[filename];

            var source = new EZSDL_Rect(0, 0, texture.width, texture.height);
            var dest = new EZSDL_Rect(x, y, texture.width, texture.height);
            SDL.SDL_RenderCopy(renderer, texture.texturePtr, ref source.rect, ref dest.rect);
        }

        /// <summary>
        /// The bytes are copied to unmanaged memory so SDL can read them. Passing 1 to IMG_Load_RW
        /// tells it to close the RWops. The buffer itself is freed once the image is loaded. The
        /// output size is rounded to the nearest pixel. For example, 100×0.5 with +0.5 gives 50.
        /// </summary>
        public void SaveImageFromBytes(byte[] imgData, string dstFile, float zoomX = 1f, float zoomY = 1f)
        {
            var imgAlloc  = Marshal.AllocHGlobal(imgData.Length);
            Marshal.Copy(imgData, 0, imgAlloc, imgData.Length);
            var imagePtr = SDL_image.IMG_Load_RW(SDL.SDL_RWFromMem(imgAlloc, imgData.Length), 1);
            Marshal.FreeHGlobal(imgAlloc);

            using (var image = new EZSDL_Surface(imagePtr))
            {
                using (var convertedImage = new EZSDL_Surface(SDL.SDL_ConvertSurfaceFormat(image.surfacePtr, SDL.SDL_PIXELFORMAT_RGBA8888, 0)))
                {
                    var format = Marshal.PtrToStructure<SDL.SDL_PixelFormat>(convertedImage.surface.format);
                    // The output surface takes the converted image's pixel format, and BlitScaled
                    // stretches the whole image into it before it is saved as PNG.
                    using (var outputImage = new EZSDL_Surface(SDL.SDL_CreateRGBSurfaceWithFormat(convertedImage.surface.flags, (int)((convertedImage.surface.w * zoomX)+0.5), (int)((convertedImage.surface.h * zoomY)+0.5), format.BitsPerPixel, format.format)))
                    {
                        SDL.SDL_BlitScaled(convertedImage.surfacePtr, ref convertedImage.surface.clip_rect, outputImage.surfacePtr, ref outputImage.surface.clip_rect);
                        SDL_image.IMG_SavePNG(outputImage.surfacePtr, dstFile);
                    }
                }
            }
        }

        /// <summary>
        /// The enum value is used as the joystick button index. With autoReset a press is consumed,
        /// so the first call returns true and later calls return false until PollEvents sees the
        /// button go down again. A button that has never been seen returns false.
        /// </summary>
        public bool IsButtonDown(RG35XXSP_Buttons button, bool autoReset=true)
        {
            bool pressed = false;
            if (buttonsDown.Keys.Contains((byte)button))
            {
                pressed = buttonsDown[(byte)button];
                if (pressed && autoReset)
                {
                    buttonsDown[(byte)button] = false;
                }
            }
            return pressed;
        }

        /// <summary>
        /// Keys follow the same read-and-consume rule as buttons, keyed by SDL keycode.
        /// </summary>
        public bool IsKeyDown(SDL.SDL_Keycode key, bool autoReset = true)
        {
            bool pressed = false;
            if (keysDown.Keys.Contains(key))
            {
                pressed = keysDown[key];
                if (pressed && autoReset)
                {
                    keysDown[key] = false;
                }
            }
            return pressed;
        }

        /// <summary>
        /// Drops a recorded key press without reading it.
        /// </summary>
        public void ResetKey(SDL.SDL_Keycode key)
        {
            keysDown[key] = false;
        }

        /// <summary>
        /// Drops a recorded button press without reading it.
        /// </summary>
        public void ResetButton(RG35XXSP_Buttons button)
        {
            buttonsDown[(byte)button] = false;
        }
    }
}
