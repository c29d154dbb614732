/*
 * Each test copies a sample SD card into a fresh temp directory and starts Python's http.server on
 * a free loopback port to serve thumbnails. It then points Program's private statics at that
 * directory and server through ProgramState. xUnit builds a new instance per test, so every test
 * gets its own card copy and server. Dispose stops the server and deletes the copy. Run calls
 * ProcessThread on its own thread, and the tests check the saved covers and the log lines it
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SixLabors.ImageSharp;
using Xunit;

namespace CSharpSDL2Test.Tests
{
    /// <summary>
    /// Runs ProcessThread against the stand-in thumbnails server, started on a free port of
    /// 127.0.0.1, and a temporary copy of the stand-in SD card.
    /// </summary>
    public class ScrapeTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each instance its own card directory, so no test sees another's
        /// covers.
        /// </summary>
        readonly string card = Path.Combine(Path.GetTempPath(), "sdcard-" + Guid.NewGuid());
        readonly Process server;

        public ScrapeTests()
        {
            string stubs = AppContext.BaseDirectory;
            // Walks up from the test binary's directory to the first ancestor that holds
            // stubs/sdcard.
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "sdcard")))
            {
                stubs = Path.GetDirectoryName(stubs)!;
            }
            stubs = Path.Combine(stubs, "stubs");
            string sdcard = Path.Combine(stubs, "sdcard");
            foreach (var file in Directory.GetFiles(sdcard, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(card, Path.GetRelativePath(sdcard, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }

            // Port 0 lets the OS choose a free port, and stopping the listener releases it for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var arguments = new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", Path.Combine(stubs, "thumbnails") };
            // http.server logs each request to stderr, and reading it asynchronously drains the
            // pipe so the server cannot stall on a full buffer.
            server = Process.Start(new ProcessStartInfo("python3", arguments) { RedirectStandardError = true })!;
            server.BeginErrorReadLine();
            // Waits up to the default 10 seconds for the first successful connection, because the
            // server needs time to start listening.
            ProgramState.WaitUntil(() =>
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });

            ProgramState.Set("libretroThumbsPage", "http://127.0.0.1:" + port);
            ProgramState.Set("infoDirectory", Path.Combine(card, "MUOS", "info"));
            ProgramState.Set("drives", new List<string> { Path.Combine(card, "roms") });
            ProgramState.Set("resizeWidth", 200);
            ProgramState.Set("overwriteExisting", false);
            // The statics outlive each test, so quitThread and overwriteExisting are reset in case
            // an earlier test set them to true.
            ProgramState.Set("quitThread", false);
        }

        public void Dispose()
        {
            // Waiting for exit before deleting lets the next test start after this server is gone.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(card, true);
        }

        /// <summary>Starts ProcessThread as the menu does, waits for it, and returns the log.</summary>
        static List<string> Run()
        {
            // Clearing first leaves only this run's lines, and the 60-second join fails the test
            // instead of hanging it.
            ProgramState.Log.Clear();
            var thrd = new Thread(Program.ProcessThread);
            thrd.Start();
            Assert.True(thrd.Join(60000));
            return ProgramState.Log.Select(line => line.text).ToList();
        }

        string Cover(string system, string rom) => Path.Combine(card, "MUOS", "info", "catalogue", system, "box", rom + ".png");

        string[] Covers() => Directory.GetFiles(Path.Combine(card, "MUOS", "info", "catalogue"), "*.png", SearchOption.AllDirectories);

        [Fact]
        public void RunSavesACoverAtTheResizeWidthForEachMatchedRomAndLogsEachStep()
        {
            var log = Run();

            // The stand-in covers are 400x300 and 100x90; at a width of 200 they keep their aspect.
            var crash = Image.Identify(Cover("Sony PlayStation", "Crash Bandicoot (USA)"));
            // At width 200, the 400x300 cover scales by 0.5 to 150 high, and the 100x90 cover
            // scales up by 2 to 180 high.
            Assert.Equal((200, 150), (crash.Width, crash.Height));
            var tetris = Image.Identify(Cover("Nintendo Game Boy", "Tetris (W) [!]"));
            Assert.Equal((200, 180), (tetris.Width, tetris.Height));
            // Only two covers appear, because the unmatched ROM and the unmapped directory add
            // none.
            Assert.Equal(2, Covers().Length);
            Assert.Contains("Unable to match: Homebrew Test Cartridge Volume Two", log);
            Assert.Contains("Unable to map core directory", log);
            Assert.Contains(log, line => line.StartsWith("Unable to read cfg file"));
            Assert.StartsWith("Process Finished!", log.Last());
        }

        [Fact]
        public void AnExistingCoverIsKeptUnlessOverwriteExistingIsTrue()
        {
            string cover = Cover("Sony PlayStation", "Crash Bandicoot (USA)");
            // A text file under the cover's name counts as existing, so the first run leaves it
            // byte for byte.
            File.WriteAllText(cover, "old cover");

            Run();
            Assert.Equal("old cover", File.ReadAllText(cover));

            ProgramState.Set("overwriteExisting", true);
            Run();
            // Reading a width of 200 from the file shows it has been replaced by a real PNG.
            Assert.Equal(200, Image.Identify(cover).Width);
        }

        [Fact]
        public void ARunStoppedByQuitThreadSavesNothing()
        {
            // The flag is set before the thread starts, so the run stops before any cover is
            // saved.
            ProgramState.Set("quitThread", true);
            Run();
            Assert.Empty(Covers());
        }

        [Fact]
        public void ARunWithNoServerListeningLogsTheFailureAndSavesNothing()
        {
            // With the server gone the port refuses connections, so fetching the systems fails and
            // ProcessThread logs both errors.
            server.Kill();
            server.WaitForExit();

            var log = Run();

            Assert.Contains(log, line => line.StartsWith("Failed to retrieve systems"));
            Assert.Contains("Major error while processing!", log);
            Assert.Empty(Covers());
        }
    }
}
