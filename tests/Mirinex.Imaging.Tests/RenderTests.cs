/*
 * Renders text boxes with TextImageGenerator, reloads the PNG bytes with ImageSharp, and checks
 * pixels, sizes and exceptions. Most checks go through InkBounds, which finds pixels of exactly
 * one colour, so they depend on text and borders landing in their exact colour. Render and
 * RenderPng build, fill and dispose a generator, so each test only states the canvas and its
 * boxes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Mirinex.Imaging.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// A TrueType file on a fixed system path; the font test uses it both as a box's font and
        /// as the generator's default, so that test needs the file to exist.
        /// </summary>
        private const string SerifPath = "/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf";

        [Fact]
        public void CanvasComesFromSizeColourFileOrBytes()
        {
            // With no colour given, the canvas is transparent: alpha is 0 in the middle.
            using (var transparent = new TextImageGenerator(4, 3))
            using (var image = Image.Load<Rgba32>(transparent.RenderToPng()))
            {
                Assert.Equal(0, image[1, 1].A);
            }

            byte[] png = new TextImageGenerator(30, 20, Color.Orange).RenderToPng();
            string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
            File.WriteAllBytes(path, png);
            // Constructors given only an image keep its 30 by 20 size, while those also given a
            // width and height scale it to 60 by 40. The centre pixel stays orange either way.
            var canvases = new[]
            {
                (new TextImageGenerator(path), 30, 20),
                (new TextImageGenerator(png), 30, 20),
                (new TextImageGenerator(60, 40, path), 60, 40),
                (new TextImageGenerator(60, 40, png), 60, 40),
            };
            foreach (var (generator, width, height) in canvases)
            {
                using var image = Image.Load<Rgba32>(generator.RenderToPng());
                generator.Dispose();
                Assert.Equal((width, height), (image.Width, image.Height));
                Assert.Equal(Color.Orange.ToPixel<Rgba32>(), image[width / 2, height / 2]);
            }
            File.Delete(path);
        }

        [Fact]
        public async Task CanvasComesFromAUri()
        {
            byte[] png = new TextImageGenerator(30, 20, Color.Orange).RenderToPng();
            // Listening on port 0 lets the system pick a free port, and the probe stops at once so
            // the HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                // Exactly two requests are answered, one for each generator built from the URI
                // below.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    context.Response.ContentType = "image/png";
                    context.Response.OutputStream.Write(png);
                    context.Response.Close();
                }
            });

            var uri = new Uri($"http://127.0.0.1:{port}/background.png");
            using var adopted = new TextImageGenerator(uri);
            using var resized = new TextImageGenerator(60, 40, uri);
            using var image = Image.Load<Rgba32>(resized.RenderToPng());
            Assert.Equal((30, 20), (adopted.Width, adopted.Height));
            Assert.Equal((60, 40), (image.Width, image.Height));
            // The five-second limit makes a server still blocked in GetContext fail the test with
            // a timeout instead of hanging it.
            await serving.WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void ConstructorsAndRenderersRejectMissingArguments()
        {
            string missing = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
            // An empty path or an empty byte array raises ArgumentNullException, just as null
            // does. A path to no file raises FileNotFoundException.
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator(""));
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator(10, 10, (string)null!));
            Assert.Throws<FileNotFoundException>(() => new TextImageGenerator(missing));
            Assert.Throws<FileNotFoundException>(() => new TextImageGenerator(10, 10, missing));
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator(Array.Empty<byte>()));
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator(10, 10, (byte[])null!));
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator((Uri)null!));
            Assert.Throws<ArgumentNullException>(() => new TextImageGenerator(10, 10, (Uri)null!));

            using var generator = new TextImageGenerator(10, 10);
            Assert.Throws<ArgumentNullException>(() => generator.AddTextBox(null!));
            Assert.Throws<ArgumentNullException>(() => generator.RenderToFile(""));
            Assert.Throws<ArgumentNullException>(() => generator.RenderToStream(null!));
        }

        [Fact]
        public void QueuedBoxesRenderToPngFileAndStream()
        {
            using var generator = new TextImageGenerator(120, 60, Color.White);
            generator.AddTextBox("Queued", 0, 0, 120, 60);
            byte[] png = generator.RenderToPng();
            using (var image = Image.Load<Rgba32>(png))
            {
                Assert.False(InkBounds(image, Color.Black).IsEmpty);
            }

            string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
            // Rendering the same generator again gives byte-identical output to a file and to a
            // stream, so a render leaves the queued box in place.
            generator.RenderToFile(path);
            Assert.Equal(png, File.ReadAllBytes(path));
            File.Delete(path);
            using var stream = new MemoryStream();
            generator.RenderToStream(stream);
            Assert.Equal(png, stream.ToArray());
        }

        [Fact]
        public void TextBoxSettingsAreHonoured()
        {
            var bounds = new Rectangle(10, 20, 180, 60);
            // WithColors replaces the Red and Blue given to the constructor, so plain text is
            // sought in Green and bold text in Purple.
            var box = new TextBox("Hi **there**", bounds, Color.Red, Color.Blue)
                .WithColors(Color.Green, Color.Purple)
                .WithFont("Arial")
                .WithFixedFontSize(20)
                .AlignRight();
            Assert.Equal(bounds, box.Bounds);

            using var image = Render(new TextImageGenerator(200, 100, Color.White), box);
            var plain = InkBounds(image, Color.Green);
            var bold = InkBounds(image, Color.Purple);
            Assert.False(plain.IsEmpty);
            // The box ends at x = 190, so right-aligned bold text must end at most 5 pixels short
            // of it. At fixed size 20, its ink must be 12 to 18 pixels tall.
            Assert.InRange(bold.Right, 185, 190);
            Assert.InRange(bold.Height, 12, 18);
        }

        [Fact]
        public void MarkdownPicksTheFaceAndTheColour()
        {
            // Boxes given no colours take the generator's defaults: Green for plain text and
            // Purple for bold.
            var generator = new TextImageGenerator(300, 200, Color.White)
            {
                DefaultPrimaryColor = Color.Green,
                DefaultSecondaryColor = Color.Purple
            };
            using var image = Render(generator,
                new TextBox("I", 0, 0, 100, 100).WithFixedFontSize(60),
                new TextBox("*I*", 100, 0, 100, 100).WithFixedFontSize(60),
                new TextBox("**I**", 200, 0, 100, 100).WithFixedFontSize(60),
                new TextBox("*", 0, 100, 100, 100, Color.Red, Color.Blue));

            var upright = InkBounds(image, Color.Green, new Rectangle(0, 0, 100, 100));
            var italic = InkBounds(image, Color.Green, new Rectangle(100, 0, 100, 100));
            var bold = InkBounds(image, Color.Purple, new Rectangle(200, 0, 100, 100));
            Assert.True(italic.Width > upright.Width + 4);
            Assert.True(bold.Width > upright.Width + 2);
            Assert.Equal(upright.Height, bold.Height);
            // The lone asterisk shows as Red text and no Blue appears, so an unpaired marker is
            // drawn as plain text.
            Assert.False(InkBounds(image, Color.Red).IsEmpty);
            Assert.True(InkBounds(image, Color.Blue).IsEmpty);
        }

        [Fact]
        public void SingleLineFitsTheBoxAndAligns()
        {
            using var image = Render(new TextImageGenerator(300, 200, Color.White),
                new TextBox("Fit this row", 0, 0, 300, 100),
                new TextBox("Right", 0, 100, 300, 100).AlignRight());

            // The fitted row spans nearly all 300 pixels, and its ink centre must be within 10
            // pixels of the box's middle row, 50.
            var fitted = InkBounds(image, Color.Black, new Rectangle(0, 0, 300, 100));
            Assert.InRange(fitted.Left, 0, 5);
            Assert.InRange(fitted.Right, 275, 300);
            Assert.InRange(fitted.Top + fitted.Height / 2, 40, 60);

            var right = InkBounds(image, Color.Black, new Rectangle(0, 100, 300, 100));
            // Right-aligned text must end within 8 pixels of x = 300 and be centred near row 150
            // of the lower box.
            Assert.InRange(right.Right, 292, 300);
            Assert.InRange(right.Top + right.Height / 2, 140, 160);
        }

        [Fact]
        public void FontSizeRangeBoundsTheFit()
        {
            byte[] fixedSize = RenderPng(new TextBox("Hi", 0, 0, 200, 100).WithFixedFontSize(30));
            // A range given as 30 then 10 must render byte for byte like a fixed size of 30, while
            // the default, unfixed size must differ.
            Assert.Equal(fixedSize, RenderPng(new TextBox("Hi", 0, 0, 200, 100).WithFontSizeRange(30, 10)));
            Assert.NotEqual(fixedSize, RenderPng(new TextBox("Hi", 0, 0, 200, 100)));
        }

        [Fact]
        public void MultiLineWrapsWordsIntoRows()
        {
            // The canvas is 40 pixels wider than the box, so ink past x = 200 would show. At least
            // three separate bands of inked rows mean the text was laid out over several rows.
            using var image = Render(new TextImageGenerator(240, 200, Color.White),
                new TextBox("one two three four five six\n\nseven", 0, 0, 200, 200).WithMultiLine());
            var ink = InkBounds(image, Color.Black);
            Assert.InRange(ink.Right, 100, 200);
            Assert.True(InkRows(image) >= 3);
        }

        [Fact]
        public void MultiLineSizeKeepsALongWordInsideTheBox()
        {
            // The canvas reaches x = 300, but the chosen size must still let the whole word end
            // inside the 120-pixel box.
            using var image = Render(new TextImageGenerator(300, 120, Color.White),
                new TextBox("Extraordinarily", 0, 0, 120, 120).WithMultiLine());
            Assert.InRange(InkBounds(image, Color.Black).Right, 60, 120);
        }

        [Fact]
        public void FontFamilyIsANameOrATtfPathWithArialFallback()
        {
            byte[] arial = RenderPng(new TextBox("Font", 0, 0, 200, 100).WithFont("Arial"));
            byte[] serif = RenderPng(new TextBox("Font", 0, 0, 200, 100).WithFont(SerifPath));
            // An unknown family must render exactly like Arial, while the TTF path renders
            // differently. The generator's DefaultFontFamily applies when a box names no font.
            Assert.Equal(arial, RenderPng(new TextBox("Font", 0, 0, 200, 100).WithFont("No Such Family")));
            Assert.NotEqual(arial, serif);
            Assert.Equal(serif, RenderPng(new TextBox("Font", 0, 0, 200, 100), SerifPath));
        }

        [Fact]
        public void DebugModeDrawsBordersAndSizeLabels()
        {
            using var image = Render(new TextImageGenerator(200, 120, Color.White, debugMode: true),
                new TextBox("a", 20, 60, 160, 50).WithDebugBorder(Color.Blue, 2f),
                new TextBox("b", 20, 0, 160, 40));

            // Box a's Blue border is sampled on its left edge, x = 20, halfway down at row 85. Box
            // b has no border colour given, so it must get a Red border on its top row.
            Assert.Equal(Color.Blue.ToPixel<Rgba32>(), image[20, 85]);
            Assert.Equal(Color.Red.ToPixel<Rgba32>(), image[100, 0]);
            // The label areas start two pixels right of the boxes' left edge. Box a's area lies
            // just above its top at row 60, and box b's, since it starts at row 0, lies inside its
            // top.
            Assert.False(InkBounds(image, Color.Blue, new Rectangle(22, 42, 150, 16)).IsEmpty);
            Assert.False(InkBounds(image, Color.Red, new Rectangle(22, 2, 150, 20)).IsEmpty);
        }

        [Fact]
        public void DisposeReleasesTheImageOnce()
        {
            var generator = new TextImageGenerator(10, 10);
            generator.Dispose();
            // A second Dispose must not throw, but rendering afterwards raises
            // NullReferenceException.
            generator.Dispose();
            Assert.Throws<NullReferenceException>(() => generator.RenderToPng());
        }

        private static Image<Rgba32> Render(TextImageGenerator generator, params TextBox[] boxes)
        {
            // The generator is disposed once rendered, and the caller owns and disposes the
            // returned image.
            using (generator)
            {
                foreach (var box in boxes)
                    generator.AddTextBox(box);
                return Image.Load<Rgba32>(generator.RenderToPng());
            }
        }

        private static byte[] RenderPng(TextBox box, string defaultFontFamily = "Helvetica")
        {
            // Every call uses the same 200 by 100 white canvas, so only the box and the default
            // family can make two results differ.
            using var generator = new TextImageGenerator(200, 100, Color.White) { DefaultFontFamily = defaultFontFamily };
            return generator.AddTextBox(box).RenderToPng();
        }

        /// <summary>
        /// The smallest rectangle that holds every pixel of exactly this colour within the area
        /// (the whole image by default); empty when there is none.
        /// </summary>
        private static Rectangle InkBounds(Image<Rgba32> image, Color color, Rectangle? area = null)
        {
            var pixel = color.ToPixel<Rgba32>();
            // Clipping to the image's bounds keeps an area that reaches past the edges from
            // indexing outside the image.
            var within = Rectangle.Intersect(area ?? image.Bounds(), image.Bounds());
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = within.Top; y < within.Bottom; y++)
            {
                for (int x = within.Left; x < within.Right; x++)
                {
                    // Only an exact match counts, so a pixel whose colour was blended at an edge
                    // is left out.
                    if (image[x, y] != pixel)
                        continue;
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    // Right and bottom are exclusive: a lone match at (5, 7) gives left 5, top 7,
                    // right 6 and bottom 8, a 1 by 1 rectangle, and right staying -1 means nothing
                    // matched.
                    right = Math.Max(right, x + 1);
                    bottom = Math.Max(bottom, y + 1);
                }
            }
            return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Counts the runs of image rows that hold black ink.
        /// </summary>
        private static int InkRows(Image<Rgba32> image)
        {
            int runs = 0;
            bool previous = false;
            for (int y = 0; y < image.Height; y++)
            {
                // Each row is tested as a one-pixel-high strip across the full width.
                bool ink = !InkBounds(image, Color.Black, new Rectangle(0, y, image.Width, 1)).IsEmpty;
                // A band is counted where an inked row follows a blank one, so ink on rows 3 to 10
                // and 15 to 20 gives 2.
                if (ink && !previous)
                    runs++;
                previous = ink;
            }
            return runs;
        }
    }
}
