/*
 * Checks the colour types against fixed values: hex parsing written back by ToHex, rgba text, the
 * exception for each bad string, and gradient colours at a fraction or at a value within a range.
 */
using System;
using Xunit;

namespace Mirinex.Imaging.Tests
{
    public class ColorTests
    {
        [Fact]
        public void ParsesHexAndWritesItBack()
        {
            Assert.Equal("#1A2B3C", new RGB("#1A2B3C").ToHex());
            Assert.Equal("#FF8000", new RGB("FF", "80", "00").ToHex());
            Assert.Equal("#FF000080", new RGBA("FF", "00", "00", "80").ToHex());
            Assert.Equal("#1A2B3CFF", new RGBA("1A2B3C").ToHex());
            Assert.Equal("#10203040", new RGBA(16, 32, 48, 64).ToHex());
            // An RGB prints opacity 1, and 1A, 2B and 3C are 26, 43 and 60.
            Assert.Equal("rgba(26, 43, 60, 1)", new RGB("1A2B3C").ToRGBA());
            // The argument, not the copied alpha of 0, sets the opacity, printed with two decimals
            // as 0.33.
            Assert.Equal("rgba(16, 32, 48, 0.33)", new RGBA(new RGBA(16, 32, 48, 0)).ToRGBA(0.333m));
            Assert.Equal(127, new RGBA("1A2B3C").SetTransparency(0.5m).A);
        }

        [Fact]
        public void RejectsEmptyShortAndNonHexText()
        {
            Assert.Throws<ArgumentNullException>(() => new RGB(""));
            Assert.Throws<ArgumentNullException>(() => new RGBA((string)null!));
            Assert.Throws<ArgumentException>(() => new RGB("#12345"));
            Assert.Throws<FormatException>(() => new RGB("12345G"));
        }

        [Fact]
        public void RgbaToRgbaPrintsItsAlphaAsAnOpacity()
        {
            // 128/255 is about 0.502, printed as 0.5.
            Assert.Equal("rgba(255, 0, 0, 0.5)", new RGBA(255, 0, 0, 128).ToRGBA());
            Assert.Equal("rgba(255, 0, 0, 1)", new RGBA(255, 0, 0, 255).ToRGBA());
            RGB heldAsRgb = new RGBA(255, 0, 0, 0);
            Assert.Equal("rgba(255, 0, 0, 0)", heldAsRgb.ToRGBA());
        }

        [Fact]
        public void GradientsGiveTheColourBetweenStops()
        {
            var start = new RGBA(0, 0, 0, 255);
            var end = new RGBA(200, 100, 50, 255);
            // Halfway from black to (200, 100, 50) is (100, 50, 25), which is 64, 32 and 19 in
            // hex.
            Assert.Equal("#643219FF", RGBAGradient.GetGradientOfTwoColor(0.5m, start, end).ToHex());

            var red = new RGBA("FF0000");
            var green = new RGBA("00FF00");
            var blue = new RGBA("0000FF");
            // With three stops, 0.75 lies halfway from green to blue, so those channels get 127.5,
            // written as 7F.
            Assert.Equal("#007F7FFF", RGBAGradient.GetGradientColor(0.75m, red, green, blue).ToHex());
            // 25 within 10 to 30 is (25 - 10) / 20 = 0.75, the same fraction used just above.
            Assert.Equal("#007F7FFF", new RGBAGradient(red, green, blue).Color(25, 10, 30).ToHex());
        }

        [Fact]
        public void GradientClampsPercentAndFallsBackToTheFirstColour()
        {
            var gradient = new RGBAGradient(new RGB("FF0000"), new RGB("00FF00"), new RGB("0000FF"));
            Assert.Equal("#0000FFFF", gradient.Color(1.5m).ToHex());
            Assert.Equal("#FF0000FF", gradient.Color(-1m).ToHex());
            Assert.Equal("#00FF00FF", gradient.Color(0.5m).ToHex());
            // A null value, and on the next line a zero-width range, both give the first stop.
            Assert.Equal("#FF0000FF", gradient.Color(null, 0, 10).ToHex());
            Assert.Equal("#FF0000FF", gradient.Color(5, 3, 3).ToHex());
        }
    }
}
