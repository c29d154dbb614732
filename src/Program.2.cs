/*
 * Runs a handheld boxart scraper: a fixed-size SDL screen shows two options, a run/stop entry and
 * a scrolling log, while a worker thread downloads cover images. Main polls input each frame,
 * edits the static option fields and starts or stops ProcessThread, which reads those same fields
 * while it runs. The worker lists the thumbnail server's system folders, maps each local core
 * directory to one of them, and fuzzy-matches every ROM file name against that system's boxart
 * list. A matched image is resized and saved as PNG. Both threads report through AddLineToLog,
 * whose list is shared under a lock with DrawLog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Web;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CSharpSDL2Test
{
    /// <summary>
    /// Button codes passed to sdl.IsButtonDown; Main reads Menu, L1, R1 and A, and the other
    /// members are not read here.
    /// </summary>
    public enum RG35XXSP_Buttons : byte
    {
        Menu=11,
        Start=10,
        Select=9,
        X=6,
        Y=5,
        B=4,
        A=3,
        R1=8,
        R2=13,
        L1=7,
        L2=12,
        Volume_Up=2,
        Volume_Down=1
    }

    internal class Program
    {
        /// <summary>
        /// Root of the thumbnail server; the THUMBNAILS_URL environment variable replaces the
        /// built-in default when set.
        /// </summary>
        static string libretroThumbsPage = Environment.GetEnvironmentVariable("THUMBNAILS_URL") ?? "https://thumbnails.libretro.com";
        /// <summary>
        /// ROM roots searched in order; each may hold a subfolder named after a core directory.
        /// </summary>
        static List<string> drives = new List<string> { "/mnt/mmc/roms", "/mnt/sdcard/roms", "/mnt/usb/roms" };
        static string infoDirectory = "/mnt/mmc/MUOS/info";
        static string font="NotoSans-Regular.ttf";
        static string promptFont = "promptfont.ttf";
        static string goodTimesFont = "good times rg.ttf";
        static EZSDL_Color light_gold = new EZSDL_Color(238,213,20);
        static EZSDL_Color dark_gold = new EZSDL_Color(206,159,4);
        static string glyphX = "⇐";
        static string glyphY = "⇑";
        static string glyphB = "⇒";
        static string glyphA = "⇓";
        static string glyphL = "↜";
        static string glyphR = "↝";
        static string glyphSelect = "⇷";
        static string glyphStart = "⇸";
        static string glyphBurgerMenu = "⇻";
        static string glyphOptions = "⇥";
        static string glyphDpadLeft = "⇿";
        static string glyphDpadUp = "∀";
        static string glyphDpadRight = "∁";
        static string glyphDpadDown = "∂";
        /// <summary>
        /// Written by both the UI thread and the worker, so every read or change of the list
        /// happens inside lock(logText).
        /// </summary>
        static List<LogText> logText = new List<LogText>();
        /// <summary>
        /// Index of the first log entry drawn; AddLineToLog moves it forward only while the view is
        /// already at the bottom.
        /// </summary>
        static int topLogLine = 0;
        static int maxVisibleLogLines = 14;
        /// <summary>
        /// Read by the worker for each saved image, so a change made during a run applies to the
        /// ROMs processed after it.
        /// </summary>
        static int resizeWidth = 200;
        static bool overwriteExisting = false;
        /// <summary>
        /// Set by the UI to ask the worker to stop; the worker checks it only between directories,
        /// drives and ROMs, so a download already in progress finishes first.
        /// </summary>
        static bool quitThread = false;
        /// <summary>
        /// Draws entries from topLogLine downward, 4 pixels in from the box edges, and stops once
        /// the next entry could run past the bottom edge.
        /// </summary>
        static void DrawLog(EZSDL sdl, EZSDL_Rect logRectangle)
        {

            lock (logText)
            {
                int yLoc = logRectangle.y + 2;
                foreach (var logLine in logText.Skip(topLogLine))
                {
                    var logRect = sdl.RenderText(font, 14, logLine.text, logRectangle.x + 4, yLoc, logLine.color, true, logRectangle.w - 8);
                    yLoc += logRect.h;
                    // The line just drawn stands in for the height of the next one, so the loop
                    // stops before a line that might cross y2.
                    if (yLoc >= logRectangle.y2 - logRect.h)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Appends a colored entry, mirrors it to the console, and auto-scrolls only if the view
        /// was already showing the newest lines.
        /// </summary>
        static void AddLineToLog(string text, EZSDL_Color color = null)
        {
            lock (logText)
            {
                if (color == null)
                {
                    color = EZSDL_Color.White;
                }
                logText.Add(new LogText(text, color));
                if (logText.Count > maxVisibleLogLines)
                {
                    // The condition holds when topLogLine sat at the last full page before this
                    // add. Example with 14 visible lines: the 16th entry makes Count 16, so a
                    // topLogLine of 1 (16-1-14) becomes 2. If the user had scrolled up, the view
                    // stays where it is.
                    if (topLogLine == logText.Count - 1 - maxVisibleLogLines)
                    {
                        topLogLine = logText.Count - maxVisibleLogLines;
                    }
                }
                Console.WriteLine(text);
            }
        }
        /// <summary>
        /// Draws one "label value" row at x=5 and moves lineHeight down by the label's height so
        /// the next row goes below it; a selected row gets a 30-pixel gold gradient bar and swapped
        /// text colors.
        /// </summary>
        static void OutputLine(EZSDL sdl,object text,object value,ref int lineHeight,bool selected)
        {
            EZSDL_Color labelColor = EZSDL_Color.White;
            EZSDL_Color valueColor = light_gold;
            if (selected)
            {
                sdl.HorizGradientRect(light_gold, dark_gold, 0, lineHeight, sdl.resolutionX, 30);
                labelColor = EZSDL_Color.Black;
                valueColor = EZSDL_Color.White;
            }
            EZSDL_Rect strRect1=sdl.RenderText(font,20, text.ToString(),5, lineHeight,labelColor,true,0);
            // The value starts at the label's right edge, so the two read as one line.
            sdl.RenderText(font, 20, value.ToString(), strRect1.x2, strRect1.y, valueColor, true, 0);
            lineHeight += strRect1.h;
        }
        /// <summary>
        /// Runs the frame loop until the window is closed or Menu is pressed: draw, read input,
        /// change state, present.
        /// </summary>
        static void Main(string[] args)
        {

            // Milliseconds between repeats while L1 or R1 is held down, measured from
            // buttonDelayTOD.
            int holdDelayTOD = 50;
            Thread thrd = null;
            uint buttonDelayTOD = SDL2.SDL.SDL_GetTicks();
            // Screen y of the first option row; OutputLine moves a copy of it down for each row.
            int lineLoc = 50;
            // Selected row: 0 is resize width, 1 is overwrite, 2 is run/stop. The up/down handlers
            // clamp it to that range.
            int optionLoc = 0;


            //Initialize;
            EZSDL sdl = new EZSDL();
            sdl.Init();
            sdl.Setup(640,480); //RG35X+

            // A startup probe: a null result means the request threw, and the outcome is only
            // logged, so the menu opens either way.
            if (GetHTTPString(libretroThumbsPage) == null)
            {
                AddLineToLog("Unable to connect to the Internet!...", EZSDL_Color.Red);
            }
            else
            {
                AddLineToLog("Connection to " + libretroThumbsPage + " established...");
            }
            
            while (true)
            {
                if (sdl.PollEvents() || sdl.IsButtonDown(RG35XXSP_Buttons.Menu, true)) { break; }

                //Clear screen and draw UX
                sdl.ClearScreen(EZSDL_Color.Black);
                sdl.RenderText(font,25, "muOS BoxArt Scraper v0.1a",-1, 2, light_gold, true, 0);
                //Resize Width:
                int textLoc = lineLoc;
                OutputLine(sdl, "Resize Width: ", resizeWidth, ref textLoc, optionLoc == 0);
                OutputLine(sdl, "Overwrite Existing: ", overwriteExisting, ref textLoc, optionLoc == 1);


                //Log Output
                OutputLine(sdl, "Run Scraping Process", "", ref textLoc, optionLoc == 2);
                // The log box starts 15 pixels below the last option row.
                EZSDL_Rect logRect=new EZSDL_Rect(5,textLoc+15,-(sdl.resolutionX-5),-(sdl.resolutionY-45));
                sdl.DrawRectangle(logRect,dark_gold);
                DrawLog(sdl, logRect);

                EZSDL_Rect rect2;
                // Each hint is placed at the right edge of the previous one plus 10 pixels, so the
                // bottom bar is laid out from left to right.
                rect2 = OutputButtonText(sdl, glyphDpadUp, "Up", 5, sdl.resolutionY - 30);
                rect2 = OutputButtonText(sdl, glyphDpadDown, "Down", rect2.x2 + 10, rect2.y);
                switch (optionLoc)
                {
                    case 0:
                        rect2 = OutputButtonText(sdl, glyphDpadLeft, "Decrease", rect2.x2 + 10, rect2.y);


                        rect2 = OutputButtonText(sdl, glyphDpadRight, "Increase", rect2.x2 + 10, rect2.y);
                        break;
                    case 1:
                        rect2 = OutputButtonText(sdl, glyphDpadLeft, "False", rect2.x2 + 10, rect2.y);

                        rect2 = OutputButtonText(sdl, glyphDpadRight, "True", rect2.x2 + 10, rect2.y);
                        break;
                    case 2:
                        // The label reads "Stop" only while a worker exists and has not reached
                        // the Stopped state.
                        rect2 = OutputButtonText(sdl, glyphA, thrd == null || (thrd.ThreadState ==System.Threading.ThreadState.Stopped) ? "Run" : "Stop", rect2.x2 + 10, rect2.y);
                        break;
                }
                rect2 = OutputButtonText(sdl, glyphL, "Log Up", rect2.x2 + 10, rect2.y);
                rect2 = OutputButtonText(sdl, glyphR, "Log Down", rect2.x2 + 10, rect2.y);


                //Option Select
                if (sdl.dpad_up || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_UP, true))
                {
                    optionLoc--;
                    if (optionLoc < 0) { optionLoc = 0; }
                    // Clearing the flag makes one d-pad press move the selection one row, not one
                    // row per frame.
                    sdl.dpad_up = false;
                }
                if (sdl.dpad_down || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_DOWN, true))
                {
                    optionLoc++;
                    if (optionLoc > 2) { optionLoc = 2; }
                    sdl.dpad_down = false;
                }
                // Unlike the other inputs, L1/R1 scrolling repeats while held, at most once per
                // holdDelayTOD milliseconds.
                if(SDL2.SDL.SDL_GetTicks() - buttonDelayTOD > holdDelayTOD)
                {
                    if (sdl.IsButtonDown(RG35XXSP_Buttons.L1, false) || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_l, false))
                    {
                        topLogLine--;
                        if (topLogLine < 0) { topLogLine = 0; }
                        buttonDelayTOD = SDL2.SDL.SDL_GetTicks();
                    }
                    if (sdl.IsButtonDown(RG35XXSP_Buttons.R1, false) || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_r, false))
                    {
                        topLogLine++;
                        // Scrolling down is capped so the last page stays full: with 20 entries
                        // and 14 visible lines, topLogLine stops at 6.
                        if (topLogLine>logText.Count-maxVisibleLogLines)
                        {
                            topLogLine = logText.Count - maxVisibleLogLines;
                        }
                        buttonDelayTOD = SDL2.SDL.SDL_GetTicks();
                    }
                }
                //Switch based on option
                if (optionLoc==0)
                {
                    if (sdl.dpad_left || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_LEFT, true))
                    {
                        // Widths step by 100 from 100 to 600, with 640 as the top stop. Left from
                        // 640 gives 600; left from 100 gives 0, which resets to 100.
                        if (resizeWidth==640) { resizeWidth -= 40; }
                        else { resizeWidth -= 100; }
                        if (resizeWidth <= 0) { resizeWidth = 100; }
                        sdl.dpad_left = false;
                    }
                    if (sdl.dpad_right || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_RIGHT, true))
                    {
                        resizeWidth += 100;
                        // Right from 600 gives 700, which is clamped to 640. Right from 640 gives
                        // 740, which is clamped back to 640.
                        if (resizeWidth > 600) { resizeWidth = 640; }
                        sdl.dpad_right = false;
                    }
                }
                if (optionLoc==1)
                {
                    if (sdl.dpad_left || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_LEFT, true))
                    {
                        overwriteExisting = false;
                        sdl.dpad_left = false;
                    }
                    if (sdl.dpad_right || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_RIGHT, true))
                    {
                        overwriteExisting = true;
                        sdl.dpad_right = false;
                    }
                }
                if (optionLoc == 2)
                {
                    if(sdl.IsButtonDown(RG35XXSP_Buttons.A, true) || sdl.IsKeyDown(SDL2.SDL.SDL_Keycode.SDLK_a, true))
                    {
                        // A fresh thread is created for each run; quitThread is cleared first, or
                        // a leftover stop request would end the new run at its first check.
                        if (thrd == null || thrd.ThreadState == System.Threading.ThreadState.Stopped)
                        {
                            quitThread = false;
                            thrd = new Thread(ProcessThread);
                            thrd.Start();
                        }
                        else if (thrd.ThreadState == System.Threading.ThreadState.Running || (thrd.ThreadState == System.Threading.ThreadState.WaitSleepJoin))
                        {
                            AddLineToLog("User stopped processing", light_gold);
                            quitThread = true;
                            // Join blocks the frame loop until the worker reaches its next
                            // quitThread check, so the screen freezes during any download in
                            // progress.
                            thrd.Join();
                            thrd = null;
                        }
                    }
                }
                sdl.UpdateScreen();
            }
            sdl.Shutdown();
            // Exiting does not set quitThread, so a running worker is joined and allowed to finish
            // its whole pass after SDL shuts down.
            if (thrd != null && thrd.ThreadState == System.Threading.ThreadState.Running)
            {
                thrd.Join();
            }
        }
        /// <summary>
        /// Draws a gold prompt glyph and a white label 3 pixels to its right, and returns the
        /// label's rectangle for chaining the next hint.
        /// </summary>
        static EZSDL_Rect OutputButtonText(EZSDL sdl,string glyph,string text,int x,int y)
        {
            var strRect1 = sdl.RenderText(promptFont, 20, glyph, x, y, light_gold, true);
            var rect2 = sdl.RenderText(font, 20, text, strRect1.x2 + 3, strRect1.y - 2, EZSDL_Color.White, true);
            // The label is drawn 2 pixels higher than the glyph; moving the returned y back down
            // keeps chained calls on the first y. Example: y=450 draws the label at 448 and
            // returns 450.
            rect2.rect.y += 2;
            return rect2;
        }

        /// <summary>
        /// The scrape pass. Any exception escaping the per-ROM image handling ends the whole run
        /// with "Major error", logged by WriteException.
        /// </summary>
        public static void ProcessThread(object obj)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows, fixed local folders take the place of the device paths.
                    infoDirectory = "C:\\Downloads\\RG35XXSP\\emudrive\\info";
                    drives = new List<string> { "C:\\Downloads\\RG35XXSP\\ROMS" };
                }
                string str = GetHTTPString(libretroThumbsPage);
                if (str != null)
                {
                    AddLineToLog("Retrieved systems from thumbnails.libretro.com");
                }
                else
                {
                    AddLineToLog("Failed to retrieve systems from thumbnails.libretro.com", EZSDL_Color.Red);
                }
                // Captures each anchor's href value. Group 1 holds the opening quote, and the \1
                // backreference ends the value at the matching quote, so group 2 is the link.
                var regex = new Regex(@"<a\s+(?:[^>]*?\s+)?href=([""'])(.*?)\1", RegexOptions.IgnoreCase);
                // Folder links are the hrefs that contain a slash, minus the parent link; the list
                // only feeds the count logged next.
                List<string> directories = regex.Matches(str)
                    .Select(x => x.Groups[2].Value)
                    .Where(x => x.Contains("/") && x != "../")
                    .Select(x => x.Replace("/", ""))
                    .ToList();
                AddLineToLog($"Found {directories.Count} systems");
                // Each subdirectory of info/core is one core; its name is also the ROM subfolder
                // name looked up under every drive.
                string[] coreDirectories = Directory.GetDirectories(Path.Combine(infoDirectory, "core"));
                AddLineToLog($"Found {coreDirectories.Length} muOS active directories");
                if (quitThread)
                {
                    return;
                }
                foreach (var coreDir in coreDirectories)
                {
                    if (quitThread)
                    {
                        return;
                    }
                    AddLineToLog("Processing directory " + coreDir);
                    string cfgFile = Path.Combine(coreDir, "core.cfg");
                    if (!File.Exists(cfgFile))
                    {
                        AddLineToLog("Unable to read cfg file: " + cfgFile, light_gold);
                        continue;
                    }
                    using (StreamReader sr = new StreamReader(cfgFile))
                    {
                        // The first line of core.cfg is skipped; the second line is used as the
                        // system name.
                        sr.ReadLine();
                        string systemName = sr.ReadLine()!;
                        AddLineToLog("Core type: " + systemName + " Found");
                        // Systems with no CoreMapping entry are skipped with a warning.
                        if (CoreMapping.coreMapping.ContainsKey(systemName))
                        {
                            //Grab image list from https://thumbnails.libretro.com/Sony%20-%20PlayStation/
                            string baseUrl = libretroThumbsPage + "/" + CoreMapping.coreMapping[systemName] + "/Named_Boxarts";
                            str = GetHTTPString(baseUrl);
                            if (str == null)
                            {
                                AddLineToLog("Failed to retrieve boxart list for " + systemName, EZSDL_Color.Red);
                                continue;
                            }

                            // Listing hrefs are URL-decoded so they can be compared with local
                            // file names; the same raw value is appended to baseUrl for the
                            // download.
                            List<string> boxartNames = regex.Matches(str)
                                .Select(x => HttpUtility.UrlDecode(x.Groups[2].Value))
                                .Where(x => x != "../")
                                .ToList();
                            
                            string systemDir = Path.GetFileName(coreDir);
                            foreach (var drive in drives)
                            {
                                if (quitThread)
                                {
                                    return;
                                }
                                // Look for system directories
                                string romPath = drive + "/" + systemDir;
                                if(Directory.Exists(romPath))
                                {
                                    // Look for files
                                    var roms = Directory.GetFiles(romPath);
                                    AddLineToLog("Processing path: " + romPath);
                                    AddLineToLog($"Roms found: {roms.Length}");
                                    foreach (var rom in roms)
                                    {
                                        if (quitThread)
                                        {
                                            return;
                                        }
                                        // The target file keeps the ROM's base name with a .png
                                        // extension, so an existing file means the ROM is skipped
                                        // unless overwriteExisting is set.
                                        string saveName = infoDirectory + "/catalogue/" + systemName + "/box/" + Path.GetFileNameWithoutExtension(rom) + ".png";
                                        if (overwriteExisting || !File.Exists(saveName))
                                        {
                                            //do comparison checks to find appropriate picture and download it!
                                            int bestMatch = -1;
                                            // The ROM's full path is what goes to CleanString.
                                            string cleanRom = FuzzyMatcher.CleanString(rom);
                                            string? bestRomName = null;
                                            foreach (var romBoxart in boxartNames)
                                            {
                                                int score = FuzzyMatcher.FuzzyStringCompare(FuzzyMatcher.CleanString(romBoxart), cleanRom);
                                                // Lower scores count as closer. The first candidate
                                                // is always taken, and later ones replace it only
                                                // when strictly lower, so on a tie the earliest
                                                // listed name wins.
                                                if (bestMatch == -1 || score < bestMatch)
                                                {
                                                    bestMatch = score;
                                                    bestRomName = romBoxart;
                                                }
                                            }
                                            // Only a best score under 15 leads to a download;
                                            // otherwise the cleaned name is logged as unmatched.
                                            if (bestMatch!=-1 && bestMatch <15)
                                            {
                                                byte[]? arr = GetHTTPBytes(baseUrl + "/" + bestRomName);
                                                // Failures while loading, resizing or saving are
                                                // caught per ROM, so one bad image does not stop the
                                                // loop.
                                                try
                                                {
                                                    using (Image image = Image.Load(arr))
                                                    {
                                                        // A height of 0 tells ImageSharp to keep the aspect
                                                        // ratio: a 400x300 cover at width 200 becomes
                                                        // 200x150.
                                                        image.Mutate(x => x.Resize(resizeWidth,0));
                                                        image.SaveAsPng(saveName);
                                                        AddLineToLog("Processed: " + Path.GetFileName(rom));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    AddLineToLog("Failed to process for: " + Path.GetFileName(rom), EZSDL_Color.Red);
                                                    WriteException(ex);
                                                }
                                            }
                                            else
                                            {
                                                AddLineToLog($"Unable to match: {cleanRom}", light_gold);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            AddLineToLog("Unable to map core directory", light_gold);
                        }
                    }
                }

                // Reached after the loops finish; a stop request at this point still reports the
                // run as aborted.
                if (quitThread)
                {
                    AddLineToLog("Process Aborted!", EZSDL_Color.Red);
                    return;
                }
                AddLineToLog("Process Finished! (Press the Menu key to exit)", EZSDL_Color.Green);
            }
            catch (Exception ex)
            {
                AddLineToLog("Major error while processing!", EZSDL_Color.Red);
                WriteException(ex);
            }
        }

        /// <summary>
        /// Blocking GET that returns the response body; any exception is written to the console and
        /// the method returns null. The status code is not checked, so an error page body comes
        /// back as content.
        /// </summary>
        static string GetHTTPString(string url)
        {
            string? content = null;
            try
            {
                // A new HttpClient is created and disposed on every call, and .Result blocks the
                // calling thread until the body arrives.
                using (var client = new HttpClient())
                {
                    using (HttpResponseMessage response = client.GetAsync(url).Result)
                    {
                        content = response.Content.ReadAsStringAsync().Result;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
            return content!;
        }
        /// <summary>
        /// The byte-array counterpart of GetHTTPString, with the same null-on-exception result and
        /// no status check.
        /// </summary>
        static byte[]? GetHTTPBytes(string url)
        {
            byte[]? bytes = null;
            try
            {
                using (var client = new HttpClient())
                {
                    using (HttpResponseMessage response = client.GetAsync(url).Result)
                    {
                        bytes = response.Content.ReadAsByteArrayAsync().Result;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
            return bytes;
        }
        /// <summary>
        /// Writes the message and then one line per stack frame as file(line) - method, to the
        /// console only, not the on-screen log.
        /// </summary>
        public static void WriteException(Exception ex)
        {
            Console.WriteLine(ex.Message);

            StackTrace stackTrace = new StackTrace(ex, true);
            foreach (var frame in stackTrace.GetFrames())
            {
                // Without debug symbols the file name is empty and the line number is 0.
                Console.WriteLine("  " + Path.GetFileName(frame.GetFileName()) + "(" + frame.GetFileLineNumber().ToString() + ") - " + frame.GetMethod());
            }
        }
    }
}
