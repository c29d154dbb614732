/*
 * Unit tests for single helpers, each checking one fixed input against its expected result. They
 * cover cleaning ROM names, edit distance and similarity, case-insensitive system-name lookup,
 * rectangles with negative sizes, and saving a scaled PNG.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace CSharpSDL2Test.Tests
{
    public class PartsTests
    {
        [Fact]
        public void CleanStringDropsTheExtensionALeadingNumberBracketedTextAndTheGivenTags()
        {
            // The directory, the extension, the parenthesised region and the bracketed flag are
            // all removed.
            Assert.Equal("Crash Bandicoot", FuzzyMatcher.CleanString("/mnt/mmc/roms/PS/Crash Bandicoot (USA) [!].chd"));
            Assert.Equal("Tetris", FuzzyMatcher.CleanString("001 Tetris.gb"));
            Assert.Equal("Tetris", FuzzyMatcher.CleanString("Tetris DX.gbc", "DX", ""));
        }

        [Fact]
        public void FuzzyStringCompareCountsEditsAndGetSimilarityOfTwoEmptyStringsIsOne()
        {
            // Two substitutions and one inserted g make 3, and an empty first string needs one
            // insertion per character.
            Assert.Equal(3, FuzzyMatcher.FuzzyStringCompare("kitten", "sitting"));
            Assert.Equal(7, FuzzyMatcher.FuzzyStringCompare("", "sitting"));
            Assert.Equal(1f, FuzzyMatcher.GetSimilarity("", ""));
        }

        [Fact]
        public void CoreMappingLooksUpSystemNamesIgnoringCase()
        {
            Assert.Equal("Sony - PlayStation", CoreMapping.coreMapping["sony PLAYSTATION"]);
        }

        [Fact]
        public void RectReadsANegativeWidthOrHeightAsTheFarEdge()
        {
            // A negative size is an absolute far edge: x2 = 50 gives w = 50 - 10 = 40, and y2 = 80
            // gives h = 80 - 20 = 60.
            var rect = new EZSDL_Rect(10, 20, -50, -80);
            Assert.Equal((40, 60, 50, 80), (rect.w, rect.h, rect.x2, rect.y2));
        }

        [Fact]
        public void SaveImageFromBytesWritesAPngScaledByItsZoom()
        {
            using var source = new Image<Rgba32>(100, 60);
            using var png = new MemoryStream();
            source.SaveAsPng(png);
            // A GUID file name in the temp directory keeps runs from colliding.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

            // A zoom of 0.5 on each axis turns the 100x60 source into 50x30.
            new EZSDL().SaveImageFromBytes(png.ToArray(), path, 0.5f, 0.5f);

            var saved = Image.Identify(path);
            File.Delete(path);
            Assert.Equal((50, 30), (saved.Width, saved.Height));
        }
    }
}
