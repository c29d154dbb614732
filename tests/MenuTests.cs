using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using SDL2;
using Xunit;
using static SDL2.SDL.SDL_Keycode;

// The tests share Program's statics, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpSDL2Test.Tests
{
    /// <summary>
    /// Reads and sets Program's private statics, and drives Program.Main on its own thread with
    /// SDL key events.
    /// </summary>
    static class ProgramState
    {
        static FieldInfo Field(string name) => typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        public static T Get<T>(string name) => (T)Field(name).GetValue(null)!;
        public static void Set(string name, object? value) => Field(name).SetValue(null, value);
        public static List<LogText> Log => Get<List<LogText>>("logText");
        public static int TopLogLine => Get<int>("topLogLine");

        public static void AddLineToLog(string text) =>
            typeof(Program).GetMethod("AddLineToLog", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object?[] { text, null });

        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs Main with an empty log and a closed port as the thumbnails site, drives it, then
        /// presses q, which must end it.
        /// </summary>
        public static void RunMain(Action drive)
        {
            Set("libretroThumbsPage", "http://127.0.0.1:1");
            Log.Clear();
            Set("topLogLine", 0);
            var main = new Thread(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() }));
            main.Start();
            // The start-up line is logged once the window is up, just before the menu loop.
            WaitUntil(() => Log.Count > 0);
            try
            {
                drive();
            }
            finally
            {
                Press(SDLK_q);
                Assert.True(main.Join(10000));
            }
        }

        /// <summary>
        /// Pushes a key event and waits until the menu loop has taken it, then a little more, so
        /// that the next event comes in a later frame.
        /// </summary>
        public static void Key(SDL.SDL_EventType type, SDL.SDL_Keycode key)
        {
            var evt = new SDL.SDL_Event { type = type };
            evt.key.keysym.sym = key;
            SDL.SDL_PushEvent(ref evt);
            WaitUntil(() => SDL.SDL_HasEvents(SDL.SDL_EventType.SDL_KEYDOWN, SDL.SDL_EventType.SDL_KEYUP) == SDL.SDL_bool.SDL_FALSE);
            Thread.Sleep(50);
        }

        public static void Press(SDL.SDL_Keycode key) => Key(SDL.SDL_EventType.SDL_KEYDOWN, key);

        public static void AssertSoon<T>(T expected, Func<T> actual)
        {
            WaitUntil(() => Equals(expected, actual()), 2);
            Assert.Equal(expected, actual());
        }
    }

    public class MenuTests
    {
        static int ResizeWidth() => ProgramState.Get<int>("resizeWidth");
        static bool OverwriteExisting() => ProgramState.Get<bool>("overwriteExisting");

        [Fact]
        public void MenuStaysOnItsThreeLinesStepsTheWidthSetsOverwriteAndQuitsOnQ()
        {
            ProgramState.Set("resizeWidth", 200);
            ProgramState.Set("overwriteExisting", false);
            ProgramState.RunMain(() =>
            {
                Assert.Equal("Unable to connect to the Internet!...", ProgramState.Log[0].text);
                Assert.Same(EZSDL_Color.Red, ProgramState.Log[0].color);

                // Up on the first line stays on Resize Width.
                ProgramState.Press(SDLK_UP);
                foreach (var width in new[] { 300, 400, 500, 600, 640 })
                {
                    ProgramState.Press(SDLK_RIGHT);
                    ProgramState.AssertSoon(width, ResizeWidth);
                }
                foreach (var width in new[] { 600, 500, 400, 300, 200, 100, 100 })
                {
                    ProgramState.Press(SDLK_LEFT);
                    ProgramState.AssertSoon(width, ResizeWidth);
                }

                ProgramState.Press(SDLK_DOWN);
                ProgramState.Press(SDLK_RIGHT);
                ProgramState.AssertSoon(true, OverwriteExisting);
                // Down stops on the third line, so one Up comes back to Overwrite Existing.
                ProgramState.Press(SDLK_DOWN);
                ProgramState.Press(SDLK_DOWN);
                ProgramState.Press(SDLK_DOWN);
                ProgramState.Press(SDLK_UP);
                ProgramState.Press(SDLK_LEFT);
                ProgramState.AssertSoon(false, OverwriteExisting);
                Assert.Equal(100, ResizeWidth());
            });
        }

        [Fact]
        public void LogFollowsTheNewestLineOnlyAtTheBottomAndLAndRScrollWithinTheirClamps()
        {
            ProgramState.RunMain(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    ProgramState.AddLineToLog("line " + i);
                }
                Assert.Equal(ProgramState.Log.Count - 14, ProgramState.TopLogLine);

                // Held, l scrolls up to the first line and no further.
                ProgramState.Key(SDL.SDL_EventType.SDL_KEYDOWN, SDLK_l);
                ProgramState.WaitUntil(() => ProgramState.TopLogLine <= 0);
                Thread.Sleep(300);
                ProgramState.Key(SDL.SDL_EventType.SDL_KEYUP, SDLK_l);
                Assert.Equal(0, ProgramState.TopLogLine);
                ProgramState.AddLineToLog("while scrolled up");
                Assert.Equal(0, ProgramState.TopLogLine);

                // Held, r scrolls down to the last full page and no further; the view then follows.
                ProgramState.Key(SDL.SDL_EventType.SDL_KEYDOWN, SDLK_r);
                ProgramState.WaitUntil(() => ProgramState.TopLogLine >= ProgramState.Log.Count - 14);
                Thread.Sleep(300);
                ProgramState.Key(SDL.SDL_EventType.SDL_KEYUP, SDLK_r);
                Assert.Equal(ProgramState.Log.Count - 14, ProgramState.TopLogLine);
                ProgramState.AddLineToLog("at the bottom");
                Assert.Equal(ProgramState.Log.Count - 14, ProgramState.TopLogLine);
            });
        }
    }
}
