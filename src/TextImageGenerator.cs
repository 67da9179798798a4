/*
 * Draws markdown-styled text boxes onto one in-memory RGBA image and encodes it as PNG. A
 * constructor fixes the background and the size, callers queue TextBox objects, and each render
 * call walks that queue in insertion order. For each box it resolves colors and a font family,
 * using a static cache shared by all instances. It then splits the text into bold, italic and
 * plain segments, binary-searches the largest font size that fits the box, and draws the segments
 * at that size. Single-line boxes lay all words out on one row; multi-line boxes wrap words into
 * lines and stack them. Rendering writes straight into the held image, so Dispose must come after
 * the last render.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing;
using SixLabors.Fonts;

namespace Mirinex.Imaging
{
    /// <summary>
    /// Generates images with text boxes that auto-fit text based on `**bold**` and `*italic*` markdown syntax.
    /// </summary>
    public class TextImageGenerator : IDisposable
    {
        /// <summary>
        /// The canvas every render draws onto. A constructor creates it once and it is never
        /// copied, so text from each render stays on it. Dispose sets it to null.
        /// </summary>
        private Image<Rgba32>? _image;
        /// <summary>
        /// Guards Dispose so the image is released at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Static, so a family resolved by one generator is reused by every later one. Keys are the
        /// requested name exactly as given, either a family name or a path containing .ttf. A name
        /// that fell back to the default family maps to that fallback, so the system lookup is not
        /// repeated for it. Concurrent, as generators may render on several threads at once.
        /// </summary>
        private static ConcurrentDictionary<string, FontFamily> _fontCache = new();

        /// <summary>
        /// Gets the width of the generated image.
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// Gets the height of the generated image.
        /// </summary>
        public int Height { get; }

        /// <summary>
        /// Gets or sets whether debug mode is enabled. When true, text box borders are drawn.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Gets or sets the default primary color used when not specified in the TextBox.
        /// </summary>
        public Color DefaultPrimaryColor { get; set; } = Color.Black;

        /// <summary>
        /// Gets or sets the default secondary color (used for bold text) when not specified in the TextBox.
        /// </summary>
        public Color DefaultSecondaryColor { get; set; } = Color.DarkBlue;

        /// <summary>
        /// Gets or sets the default font family name to use when not specified.
        /// </summary>
        public string DefaultFontFamily { get; set; } = "Helvetica";

        /// <summary>
        /// Gets the list of text boxes to render.
        /// </summary>
        public List<TextBox> TextBoxes { get; } = new List<TextBox>();

        /// <summary>
        /// Gets or sets the default debug border color.
        /// </summary>
        public Color DebugBorderColor { get; set; } = Color.Red;

        /// <summary>
        /// Gets or sets the default debug border width in pixels.
        /// </summary>
        public float DebugBorderWidth { get; set; } = 1f;

        #region Constructors

        /// <summary>
        /// Creates a new image generator with a transparent background.
        /// </summary>
        /// <param name="width">Image width in pixels.</param>
        /// <param name="height">Image height in pixels.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(int width, int height, bool debugMode = false)
        {
            // Width and Height come from the arguments and the canvas starts fully transparent, so
            // areas without text stay transparent.
            Width = width;
            Height = height;
            DebugMode = debugMode;
            _image = new Image<Rgba32>(width, height, Color.Transparent);
        }

        /// <summary>
        /// Creates a new image generator with a solid color background.
        /// </summary>
        /// <param name="width">Image width in pixels.</param>
        /// <param name="height">Image height in pixels.</param>
        /// <param name="backgroundColor">Background color.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(int width, int height, Color backgroundColor, bool debugMode = false)
        {
            // Same as the transparent constructor, except every pixel starts as backgroundColor.
            Width = width;
            Height = height;
            DebugMode = debugMode;
            _image = new Image<Rgba32>(width, height, backgroundColor);
        }

        /// <summary>
        /// Creates a new image generator from a background image file.
        /// The generator adapts to the background image's dimensions.
        /// </summary>
        /// <param name="backgroundImagePath">Path to the background image file (PNG, JPG, GIF, BMP, WebP).</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(string backgroundImagePath, bool debugMode = false)
        {
            // An empty path is rejected with ArgumentNullException just like a null one. A missing
            // file fails here, before any decoding is attempted.
            if (string.IsNullOrEmpty(backgroundImagePath))
                throw new ArgumentNullException(nameof(backgroundImagePath));
            if (!File.Exists(backgroundImagePath))
                throw new FileNotFoundException("Background image not found.", backgroundImagePath);

            DebugMode = debugMode;
            // Width and Height are taken from the decoded image, so they are only known after
            // loading. ImageSharp detects the format from the file content.
            _image = Image.Load<Rgba32>(backgroundImagePath);
            Width = _image.Width;
            Height = _image.Height;
        }

        /// <summary>
        /// Creates a new image generator from background image byte data.
        /// The generator adapts to the background image's dimensions.
        /// </summary>
        /// <param name="backgroundImageData">Image data as byte array.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(byte[] backgroundImageData, bool debugMode = false)
        {
            // An empty array is rejected the same way as null. Any other bytes go to the decoder,
            // which throws if it cannot recognise the format.
            if (backgroundImageData == null || backgroundImageData.Length == 0)
                throw new ArgumentNullException(nameof(backgroundImageData));

            DebugMode = debugMode;
            _image = Image.Load<Rgba32>(backgroundImageData);
            Width = _image.Width;
            Height = _image.Height;
        }

        /// <summary>
        /// Creates a new image generator from a background image downloaded from a URL.
        /// The generator adapts to the background image's dimensions.
        /// </summary>
        /// <param name="backgroundImageUri">URI of the background image.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(Uri backgroundImageUri, bool debugMode = false)
        {
            if (backgroundImageUri == null)
                throw new ArgumentNullException(nameof(backgroundImageUri));

            byte[] imageData;
            using (var httpClient = new HttpClient())
            {
                // The download blocks the calling thread until the whole body has arrived. A
                // failing request throws from here and no image is created. The client is disposed
                // right after, so no connection outlives the constructor.
                imageData = httpClient.GetByteArrayAsync(backgroundImageUri).GetAwaiter().GetResult();
            }

            DebugMode = debugMode;
            _image = Image.Load<Rgba32>(imageData);
            Width = _image.Width;
            Height = _image.Height;
        }

        /// <summary>
        /// Creates a new image generator from a background image file with custom dimensions.
        /// The background image is resized to fit the specified dimensions.
        /// </summary>
        /// <param name="width">Target image width in pixels.</param>
        /// <param name="height">Target image height in pixels.</param>
        /// <param name="backgroundImagePath">Path to the background image file (PNG, JPG, GIF, BMP, WebP).</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(int width, int height, string backgroundImagePath, bool debugMode = false)
        {
            if (string.IsNullOrEmpty(backgroundImagePath))
                throw new ArgumentNullException(nameof(backgroundImagePath));
            if (!File.Exists(backgroundImagePath))
                throw new FileNotFoundException("Background image not found.", backgroundImagePath);

            Width = width;
            Height = height;
            DebugMode = debugMode;
            _image = Image.Load<Rgba32>(backgroundImagePath);
            // Width and Height come from the arguments, and the loaded image is then resized to
            // those dimensions. Text box coordinates therefore refer to the requested size, not to
            // the source image.
            _image.Mutate(x => x.Resize(width, height));
        }

        /// <summary>
        /// Creates a new image generator from background image byte data with custom dimensions.
        /// The background image is resized to fit the specified dimensions.
        /// </summary>
        /// <param name="width">Target image width in pixels.</param>
        /// <param name="height">Target image height in pixels.</param>
        /// <param name="backgroundImageData">Image data as byte array.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(int width, int height, byte[] backgroundImageData, bool debugMode = false)
        {
            if (backgroundImageData == null || backgroundImageData.Length == 0)
                throw new ArgumentNullException(nameof(backgroundImageData));

            Width = width;
            Height = height;
            DebugMode = debugMode;
            _image = Image.Load<Rgba32>(backgroundImageData);
            _image.Mutate(x => x.Resize(width, height));
        }

        /// <summary>
        /// Creates a new image generator from a background image downloaded from a URL with custom dimensions.
        /// The background image is resized to fit the specified dimensions.
        /// </summary>
        /// <param name="width">Target image width in pixels.</param>
        /// <param name="height">Target image height in pixels.</param>
        /// <param name="backgroundImageUri">URI of the background image.</param>
        /// <param name="debugMode">If true, text box borders will be drawn.</param>
        public TextImageGenerator(int width, int height, Uri backgroundImageUri, bool debugMode = false)
        {
            if (backgroundImageUri == null)
                throw new ArgumentNullException(nameof(backgroundImageUri));

            byte[] imageData;
            using (var httpClient = new HttpClient())
            {
                // Same blocking download as the size-adapting URI constructor; here the bytes are
                // decoded and then resized to width by height.
                imageData = httpClient.GetByteArrayAsync(backgroundImageUri).GetAwaiter().GetResult();
            }

            Width = width;
            Height = height;
            DebugMode = debugMode;
            _image = Image.Load<Rgba32>(imageData);
            _image.Mutate(x => x.Resize(width, height));
        }

        #endregion

        #region Image Generation

        /// <summary>
        /// Adds a text box to render.
        /// </summary>
        /// <param name="textBox">Text box configuration.</param>
        /// <returns>This instance for chaining.</returns>
        public TextImageGenerator AddTextBox(TextBox textBox)
        {
            if (textBox == null)
                throw new ArgumentNullException(nameof(textBox));

            TextBoxes.Add(textBox);
            return this;
        }

        /// <summary>
        /// Adds a text box to render with basic parameters.
        /// </summary>
        /// <param name="text">Text content with optional markdown.</param>
        /// <param name="x">X coordinate of the text box.</param>
        /// <param name="y">Y coordinate of the text box.</param>
        /// <param name="width">Width of the text box.</param>
        /// <param name="height">Height of the text box.</param>
        /// <returns>This instance for chaining.</returns>
        public TextImageGenerator AddTextBox(string text, int x, int y, int width, int height)
        {
            // The box is built from position, size and text only. Any colors, font or debug
            // settings it leaves null fall back to the generator defaults when it is rendered.
            TextBoxes.Add(new TextBox(text, x, y, width, height));
            return this;
        }

        /// <summary>
        /// Renders the image and returns it as a byte array.
        /// </summary>
        /// <returns>PNG image data.</returns>
        public byte[] RenderToPng()
        {
            // Draws every queued box onto the held image before encoding. Each call draws the
            // boxes again on top of the previous result, so calling any render method twice paints
            // the same text twice.
            RenderTextBoxes();

            using (var stream = new MemoryStream())
            {
                _image!.SaveAsPng(stream);
                // ToArray copies the buffer, so the returned array stays valid after the stream is
                // disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Renders the image and saves it as PNG to the specified file path.
        /// </summary>
        /// <param name="filePath">Output file path.</param>
        public void RenderToFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            RenderTextBoxes();
            // SaveAsPng always uses PNG encoding, whatever extension filePath has.
            _image!.SaveAsPng(filePath);
        }

        /// <summary>
        /// Renders the image and writes it to the specified stream.
        /// </summary>
        /// <param name="stream">Output stream.</param>
        public void RenderToStream(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            RenderTextBoxes();
            // The stream is not disposed here; the caller owns it.
            _image!.SaveAsPng(stream);
        }

        #endregion

        #region Private Rendering Methods

        private void RenderTextBoxes()
        {
            // Boxes are drawn in insertion order, so where boxes overlap, a later box paints over
            // an earlier one.
            foreach (var textBox in TextBoxes)
            {
                RenderTextBox(textBox);
            }
        }

        private void RenderTextBox(TextBox textBox)
        {
            // Draw debug border if enabled
            if (DebugMode)
            {
                // Per-box border settings override the generator's. The border is drawn before the
                // text, so text lying over it covers it. It is drawn even when the box has no
                // text.
                var borderColor = textBox.DebugBorderColor ?? DebugBorderColor;
                var borderWidth = textBox.DebugBorderWidth ?? DebugBorderWidth;
                _image!.Mutate(ctx =>
                {
                    var rect = new RectangleF(textBox.X, textBox.Y, textBox.Width, textBox.Height);
                    ctx.Draw(borderColor, borderWidth, rect);
                });
            }

            // A box with null or empty text stops here, after its debug border but before any font
            // lookup.
            if (string.IsNullOrEmpty(textBox.Text))
                return;

            // Determine colors
            var primaryColor = textBox.PrimaryColor ?? DefaultPrimaryColor;
            // Bold segments use the secondary color; italic and plain segments both use the
            // primary color.
            var secondaryColor = textBox.SecondaryColor ?? DefaultSecondaryColor;

            // Get font family
            var fontFamilyName = textBox.FontFamily ?? DefaultFontFamily;
            // family is filled from three sources in order: the static cache, then a font file
            // when the name contains .ttf, then the installed system fonts with a fixed fallback
            // family.
            FontFamily family = default;
            bool foundFont = false;

            if (_fontCache.ContainsKey(fontFamilyName))
            {
                family = _fontCache[fontFamilyName];
                foundFont = true;
            }
            else if (fontFamilyName.Contains(".ttf"))
            {
                // Loads the file into a fresh collection. Only a non-default family is cached and
                // marked found. Otherwise, or when the file is missing or unreadable, the path
                // string itself goes to the system font lookup below.
                try
                {
                    family = new FontCollection().Add(fontFamilyName);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FontException)
                {
                }
                if(family != default)
                {
                    foundFont = true;
                    _fontCache[fontFamilyName] = family;
                }
            }

            if(!foundFont)
            {
                // The requested name is cached whether or not the system lookup succeeds. On
                // failure it is cached against the fallback family, so every later box asking for
                // the same unknown name gets the fallback straight from the cache.
                if (!SystemFonts.TryGet(fontFamilyName, out family))
                {
                    family = SystemFonts.Get("Arial"); // Fallback
                    _fontCache[fontFamilyName] = family;
                } else
                {
                    _fontCache[fontFamilyName] = family;
                }
            }

            // Parse markdown into styled segments
            var segments = ParseMarkdown(textBox.Text);

            // Find optimal font size and render segments
            float optimalSize;
            // Both branches raise the chosen size to at least 1 before drawing, because a
            // MinFontSize below 1 can make the search return a smaller value.
            if (textBox.MultiLine)
            {
                // Multi-line: Find optimal font size that fits both dimensions for multi-line
                optimalSize = FindOptimalFontSizeMultiLine(
                    segments,
                    textBox,
                    family);

                // Ensure minimum font size
                if (optimalSize < 1f)
                    optimalSize = 1f;

                RenderSegmentsMultiLine(segments, textBox, family, optimalSize, primaryColor, secondaryColor);
            }
            else
            {
                // Single-line: Split into words
                var wordSegments = SplitSegmentsIntoWords(segments);
                
                // Find optimal font size that fits both dimensions
                optimalSize = FindOptimalFontSize(
                    wordSegments,
                    textBox,
                    family);

                // Ensure minimum font size
                if (optimalSize < 1f)
                    optimalSize = 1f;

                // Single-line boxes are measured and drawn from word-level segments. Line-break
                // segments stay in this list and are drawn in place. Each segment's position only
                // advances horizontally, so newlines do not move later words to a new row here.
                RenderSegments(wordSegments, textBox, family, optimalSize, primaryColor, secondaryColor);
            }

            // Debug: Draw label showing the font size used
            if (DebugMode)
            {
                var debugBorderColor = textBox.DebugBorderColor ?? DebugBorderColor;
                // The label shows the chosen size with one decimal, for example 37.4px, in bold at
                // size 20 and in the box's border color. It sits 15 pixels above the box; if that
                // would put it above the image top, it moves 2 pixels inside the box. It is drawn
                // after the text, so it stays visible over it.
                var debugLabelText = $"{optimalSize:F1}px";
                var debugFont = SystemFonts.CreateFont("Arial", 20f, FontStyle.Bold);

                _image!.Mutate(ctx =>
                {
                    var labelPos = new PointF(textBox.X + 2, textBox.Y - 15);
                    if (labelPos.Y < 0)
                        labelPos = new PointF(textBox.X + 2, textBox.Y + 2); // Place inside if no room above

                    ctx.DrawText(debugLabelText, debugFont, debugBorderColor, labelPos);
                });
            }
        }

        /// <summary>
        /// Binary search between MinFontSize (default 1) and MaxFontSize, which defaults to twice
        /// the box's smaller side. Each probe is tested with TextFitsInBox: a fit records the probe
        /// and raises the lower bound, a miss lowers the upper bound. The loop stops once the range
        /// is 0.5 or narrower. Example: a 200 by 50 box searches 1 to 100, the first probe is 50.5,
        /// and after eight halvings the range is about 0.39 wide.
        /// </summary>
        private float FindOptimalFontSize(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family)
        {
            float minSize = textBox.MinFontSize ?? 1f;
            // When MaxFontSize is below MinFontSize, the upper bound is raised to match. The loop
            // then never runs and MinFontSize is returned.
            float maxSize = textBox.MaxFontSize ?? Math.Min(textBox.Width, textBox.Height) * 2;

            // Ensure minSize <= maxSize
            if (maxSize < minSize)
                maxSize = minSize;

            // If no probe fits, the untested minSize is returned and the text is drawn at that
            // size regardless of fit.
            float optimalSize = minSize;

            // Binary search for optimal font size
            while (maxSize - minSize > 0.5f)
            {
                float testSize = (minSize + maxSize) / 2f;

                if (TextFitsInBox(segments, textBox, family, testSize))
                {
                    optimalSize = testSize;
                    minSize = testSize;
                }
                else
                {
                    maxSize = testSize;
                }
            }

            return optimalSize;
        }

        /// <summary>
        /// Models one row. It adds up each segment's measured width, keeps only the tallest
        /// segment's height, and compares both against the box. Whitespace segments count toward
        /// the width because they sit between words when drawn.
        /// </summary>
        private bool TextFitsInBox(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family,
            float fontSize)
        {
            float totalWidth = 0;
            float maxHeight = 0;

            foreach (var segment in segments)
            {
                // Bold takes precedence over italic. ParseMarkdown never sets both flags, so a
                // segment is never drawn bold italic.
                var fontStyle = segment.IsBold ? FontStyle.Bold :
                               segment.IsItalic ? FontStyle.Italic :
                               FontStyle.Regular;

                Font font;
                // If creating the styled font throws, the segment falls back to regular style. The
                // same fallback is used everywhere a segment font is made, so measuring and
                // drawing agree.
                try
                {
                    font = family.CreateFont(fontSize, fontStyle);
                }
                catch
                {
                    font = family.CreateFont(fontSize, FontStyle.Regular);
                }

                var textOptions = new TextOptions(font);
                // Each segment is measured on its own and the widths are summed, so the row width
                // is exactly that sum.
                var size = TextMeasurer.MeasureSize(segment.Text, textOptions);

                totalWidth += size.Width;
                if (size.Height > maxHeight)
                    maxHeight = size.Height;
            }

            // Both limits must hold; a row exactly as wide or as tall as the box still fits.
            return totalWidth <= textBox.Width && maxHeight <= textBox.Height;
        }

        /// <summary>
        /// Lays the word segments out left to right on one row, using the same measurements
        /// TextFitsInBox made, so the row drawn is the row that was tested. A first pass computes
        /// fonts and sizes and the drawing pass reuses them, because the total width must be known
        /// before any X position.
        /// </summary>
        private void RenderSegments(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family,
            float fontSize,
            Color primaryColor,
            Color secondaryColor)
        {
            // First pass: calculate total width and create fonts
            float totalWidth = 0;
            float maxHeight = 0;
            var fonts = new List<Font>();
            var sizes = new List<FontRectangle>();

            foreach (var segment in segments)
            {
                var fontStyle = segment.IsBold ? FontStyle.Bold :
                               segment.IsItalic ? FontStyle.Italic :
                               FontStyle.Regular;

                Font font;
                try
                {
                    font = family.CreateFont(fontSize, fontStyle);
                }
                catch
                {
                    font = family.CreateFont(fontSize, FontStyle.Regular);
                }

                fonts.Add(font);

                var textOptions = new TextOptions(font);
                var size = TextMeasurer.MeasureSize(segment.Text, textOptions);
                sizes.Add(size);

                totalWidth += size.Width;
                if (size.Height > maxHeight)
                    maxHeight = size.Height;
            }

            // Calculate starting X based on alignment
            float startX;
            // Example for a box at X 10 and Width 200 with a row 120 wide: Left starts at 10,
            // Center at 10 + 40 = 50, Right at 10 + 80 = 90. A row wider than the box puts the
            // start left of X for Center and Right.
            switch (textBox.Alignment)
            {
                case TextAlignment.Center:
                    startX = textBox.X + (textBox.Width - totalWidth) / 2f;
                    break;
                case TextAlignment.Right:
                    startX = textBox.X + textBox.Width - totalWidth;
                    break;
                default: // Left
                    startX = textBox.X;
                    break;
            }

            // Center vertically in the box
            float startY = textBox.Y + (textBox.Height - maxHeight) / 2f;

            // Second pass: render each segment with its own style
            float currentX = startX;
            // The row's top is placed so the tallest segment is centered vertically: a box 50 high
            // at Y 0 with a row 30 high starts at 10. All segments share this Y.
            _image!.Mutate(ctx =>
            {
                for (int i = 0; i < segments.Count; i++)
                {
                    var segment = segments[i];
                    var font = fonts[i];
                    var size = sizes[i];

                    var color = segment.IsBold ? secondaryColor : primaryColor;
                    var position = new PointF(currentX, startY);

                    ctx.DrawText(segment.Text, font, color, position);

                    // Each segment starts where the previous one's measured width ended; no extra
                    // gap is added.
                    currentX += size.Width;
                }
            });
        }

        /// <summary>
        /// Finds the optimal font size for multi-line text boxes where both width and height constraints must be satisfied.
        /// </summary>
        private float FindOptimalFontSizeMultiLine(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family)
        {
            float minSize = textBox.MinFontSize ?? 1f;
            // The default upper bound is the box height, since a single line cannot be taller than
            // that. Otherwise this is the same halving loop as the single-line search, testing
            // each probe with TextFitsInBoxMultiLine. If nothing fits, MinFontSize is returned
            // untested.
            float maxSize = textBox.MaxFontSize ?? textBox.Height; // For multi-line, max is box height

            // Ensure minSize <= maxSize
            if (maxSize < minSize)
                maxSize = minSize;

            float optimalSize = minSize;

            // Binary search for optimal font size
            while (maxSize - minSize > 0.5f)
            {
                float testSize = (minSize + maxSize) / 2f;

                if (TextFitsInBoxMultiLine(segments, textBox, family, testSize))
                {
                    optimalSize = testSize;
                    minSize = testSize;
                }
                else
                {
                    maxSize = testSize;
                }
            }

            return optimalSize;
        }

        /// <summary>
        /// Checks if text fits in the box with proper multi-line wrapping calculation.
        /// </summary>
        private bool TextFitsInBoxMultiLine(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family,
            float fontSize)
        {
            // Every line's width is checked as well as the height, because a word wider than the
            // box gets a line by itself and would overflow it. Example: at
            // fontSize 40 with a multiplier of 1.2 each line takes 48, so two lines (96) fit a box
            // 100 high and three (144) do not.
            float lineHeight = fontSize * textBox.LineHeightMultiplier;
            var lines = WrapTextToLines(segments, textBox.Width, family, fontSize);
            // The line count includes empty lines made by consecutive line breaks, so blank lines
            // use up height.
            float totalHeight = lines.Count * lineHeight;

            return totalHeight <= textBox.Height
                && lines.TrueForAll(line => TextFitsInBox(line, textBox, family, fontSize));
        }

        /// <summary>
        /// Wraps segments into lines that fit within the specified width.
        /// </summary>
        private List<List<TextSegment>> WrapTextToLines(
            List<TextSegment> segments,
            float maxWidth,
            FontFamily family,
            float fontSize)
        {
            // Greedy word wrap: words are appended while the summed width stays within maxWidth,
            // and the first word that would overflow starts a new line. The text is re-split into
            // words here, so callers pass the segments straight from ParseMarkdown.
            var lines = new List<List<TextSegment>>();
            var currentLine = new List<TextSegment>();
            float currentLineWidth = 0;

            // Split segments into words for better wrapping
            var wordSegments = SplitSegmentsIntoWords(segments);

            // Example with maxWidth 100: "aaa" (60) starts the line and a space (10) brings it to
            // 70. Adding "bbb" (60) would make 130, so the space is trimmed, ["aaa"] is closed,
            // and "bbb" opens the next line at 60.
            for (int i = 0; i < wordSegments.Count; i++)
            {
                var segment = wordSegments[i];

                // Create font and measure text
                var fontStyle = segment.IsBold ? FontStyle.Bold :
                               segment.IsItalic ? FontStyle.Italic :
                               FontStyle.Regular;

                Font font;
                try
                {
                    font = family.CreateFont(fontSize, fontStyle);
                }
                catch
                {
                    font = family.CreateFont(fontSize, FontStyle.Regular);
                }

                var textOptions = new TextOptions(font);
                // Every segment is measured, line breaks included, although a line break's width
                // is never used.
                var textSize = TextMeasurer.MeasureSize(segment.Text, textOptions);
                float segWidth = textSize.Width;

                // Handle explicit line breaks
                if (segment.IsLineBreak)
                {
                    // Remove trailing whitespace from current line
                    while (currentLine.Count > 0 && currentLine[currentLine.Count - 1].IsWhitespace)
                    {
                        // Trailing spaces are trimmed before a break closes the line, so they
                        // never count as content of that line.
                        currentLine.RemoveAt(currentLine.Count - 1);
                    }

                    // Always complete current line (even if empty, for paragraph breaks)
                    lines.Add(currentLine);
                    // The line is closed even when it is empty, so "a\n\nb" yields three lines
                    // with a blank one in the middle.
                    currentLine = new List<TextSegment>();
                    currentLineWidth = 0;
                }
                // Whitespace is kept unless it would lead a line
                else if (segment.IsWhitespace)
                {
                    // Whitespace is dropped at the start of a line, including just after a wrap or
                    // a break, so lines never begin with spaces. It is added without a width
                    // check, even past maxWidth, and is trimmed again if the next word wraps.
                    if (currentLine.Count > 0)
                    {
                        currentLine.Add(segment);
                        currentLineWidth += segWidth;
                    }
                }
                else
                {
                    // This is actual text content
                    // Check if adding this word would exceed the width
                    bool fitsOnLine = currentLineWidth + segWidth <= maxWidth;

                    // A word wider than maxWidth is still accepted on an empty line, so every line
                    // holds at least one word and the wrap always advances.
                    if (fitsOnLine || currentLine.Count == 0)
                    {
                        // Add to current line if it fits or if it's the first item on the line
                        currentLine.Add(segment);
                        currentLineWidth += segWidth;
                    }
                    else
                    {
                        // Remove trailing whitespace before ending this line
                        while (currentLine.Count > 0 && currentLine[currentLine.Count - 1].IsWhitespace)
                        {
                            currentLine.RemoveAt(currentLine.Count - 1);
                        }

                        // End current line and start a new one
                        if (currentLine.Count > 0)
                        {
                            lines.Add(currentLine);
                        }

                        // Start new line with this word
                        currentLine = new List<TextSegment> { segment };
                        // The overflowing word opens the new line, and its width becomes that
                        // line's starting width.
                        currentLineWidth = segWidth;
                    }
                }
            }

            // Add final line
            // Remove trailing whitespace from the last line too
            while (currentLine.Count > 0 && currentLine[currentLine.Count - 1].IsWhitespace)
            {
                currentLine.RemoveAt(currentLine.Count - 1);
            }
            
            // After the last segment the open line is trimmed and added only if it has content, so
            // a trailing line break adds no empty final line: "a\n" yields one line.
            if (currentLine.Count > 0)
            {
                lines.Add(currentLine);
            }

            return lines;
        }

        /// <summary>
        /// Splits segments into individual words to allow proper text wrapping.
        /// </summary>
        private List<TextSegment> SplitSegmentsIntoWords(List<TextSegment> segments)
        {
            // Breaks each styled segment into word, horizontal-whitespace and line-break pieces,
            // each keeping the parent's bold and italic flags. Example: "Hello  world\n" gives
            // "Hello", a two-space whitespace piece, "world" and a line break. Whitespace other
            // than spaces, tabs and newline sequences, such as a lone carriage return, matches no
            // group and is dropped.
            var wordSegments = new List<TextSegment>();

            foreach (var segment in segments)
            {
                // Split by whitespace (spaces, tabs) AND newlines
                // Regex matches: 
                // 1. Newline sequences (e.g. \r\n, \n)
                // 2. Non-whitespace sequences (words)
                // 3. Horizontal whitespace sequences (spaces, tabs)
                var matches = Regex.Matches(segment.Text, @"(\r?\n)|(\S+)|([ \t]+)");

                foreach (Match match in matches)
                {
                    // Group 1 is a newline sequence, with \r\n kept as one piece. It is marked
                    // both whitespace and line break, and WrapTextToLines checks IsLineBreak
                    // first, so it ends the line instead of acting as a space.
                    if (match.Groups[1].Success)
                    {
                        // It's a line break
                        wordSegments.Add(new TextSegment
                        {
                            Text = match.Value,
                            IsBold = segment.IsBold,
                            IsItalic = segment.IsItalic,
                            IsWhitespace = true,
                            IsLineBreak = true
                        });
                    }
                    else
                    {
                        // Group 3 marks horizontal whitespace; any other match here is a word from
                        // group 2.
                        wordSegments.Add(new TextSegment
                        {
                            Text = match.Value,
                            IsBold = segment.IsBold,
                            IsItalic = segment.IsItalic,
                            IsWhitespace = match.Groups[3].Success
                        });
                    }
                }
            }

            return wordSegments;
        }

        /// <summary>
        /// Renders text segments across multiple lines if needed.
        /// </summary>
        private void RenderSegmentsMultiLine(
            List<TextSegment> segments,
            TextBox textBox,
            FontFamily family,
            float fontSize,
            Color primaryColor,
            Color secondaryColor)
        {
            // Wraps with the same width, font size and multiplier as TextFitsInBoxMultiLine, so
            // the lines drawn are the ones whose height was tested.
            float lineHeight = fontSize * textBox.LineHeightMultiplier;
            var lines = WrapTextToLines(segments, textBox.Width, family, fontSize);

            // Calculate total height
            float totalHeight = lines.Count * lineHeight;

            // Center vertically in box
            float startY = textBox.Y + (textBox.Height - totalHeight) / 2f;

            // The block of lines is centered vertically, and each line's top is startY plus its
            // index times lineHeight. Example: three lines of 48 in a box 200 high at Y 0 give
            // startY 28 and tops at 28, 76 and 124.
            _image!.Mutate(ctx =>
            {
                for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                {
                    var line = lines[lineIndex];
                    float currentY = startY + lineIndex * lineHeight;

                    // Calculate line width
                    float lineWidth = 0f;
                    var lineFonts = new List<Font>();
                    var lineSizes = new List<FontRectangle>();

                    // Each line is measured again for its own width, so alignment is computed for
                    // each line separately. An empty line from a paragraph break has width 0 and
                    // draws nothing.
                    foreach (var seg in line)
                    {
                        var fontStyle = seg.IsBold ? FontStyle.Bold :
                                       seg.IsItalic ? FontStyle.Italic :
                                       FontStyle.Regular;

                        Font font;
                        try
                        {
                            font = family.CreateFont(fontSize, fontStyle);
                        }
                        catch
                        {
                            font = family.CreateFont(fontSize, FontStyle.Regular);
                        }

                        lineFonts.Add(font);

                        var textOptions = new TextOptions(font);
                        var size = TextMeasurer.MeasureSize(seg.Text, textOptions);
                        lineSizes.Add(size);

                        lineWidth += size.Width;
                    }

                    // Calculate X position based on alignment
                    float startX;
                    // Same alignment rule as the single-line path, applied to this line's width
                    // only.
                    switch (textBox.Alignment)
                    {
                        case TextAlignment.Center:
                            startX = textBox.X + (textBox.Width - lineWidth) / 2f;
                            break;
                        case TextAlignment.Right:
                            startX = textBox.X + textBox.Width - lineWidth;
                            break;
                        default: // Left
                            startX = textBox.X;
                            break;
                    }

                    // Render segments in this line
                    float currentX = startX;
                    for (int i = 0; i < line.Count; i++)
                    {
                        var seg = line[i];
                        var font = lineFonts[i];
                        var size = lineSizes[i];

                        var color = seg.IsBold ? secondaryColor : primaryColor;
                        var position = new PointF(currentX, currentY);

                        ctx.DrawText(seg.Text, font, color, position);

                        // Segments advance by their measured width, so the gaps between words come
                        // only from the whitespace segments kept inside the line.
                        currentX += size.Width;
                    }
                }
            });
        }

        /// <summary>
        /// Parses markdown text with `**bold**` and `*italic*` syntax.
        /// </summary>
        /// <param name="text">Text with markdown.</param>
        /// <returns>List of text segments with formatting info.</returns>
        private List<TextSegment> ParseMarkdown(string text)
        {
            // Parse `**` (bold) and `*` (italic) syntax
            var segments = new List<TextSegment>();
            
            // Null or empty text yields an empty list; RenderTextBox already returns before
            // reaching this for such text.
            if (string.IsNullOrEmpty(text))
                return segments;

            // Pattern explanation:
            // (\*\*(.+?)\*\*) -> Matches **text**
            // |
            // (\*(.+?)\*)     -> Matches *text*
            
            var regex = new Regex(@"(\*\*(.+?)\*\*)|(\*(.+?)\*)", RegexOptions.Singleline);
            // At each position the regex tries the bold alternative first, so "**a**" becomes bold
            // rather than italic with stray asterisks. Both patterns are lazy, and Singleline lets
            // them span newlines. Markers do not nest: "**a *b* c**" gives one bold segment "a *b*
            // c" with its asterisks kept. An unmatched asterisk stays in the plain text.
            int lastIndex = 0;

            foreach (Match match in regex.Matches(text))
            {
                // Add any text before this match as plain text
                if (match.Index > lastIndex)
                {
                    // Text between matches becomes a plain segment. Example: "Hi **there** *you*"
                    // gives "Hi " plain, "there" bold, " " plain and "you" italic; the markers
                    // themselves are never kept.
                    string plainText = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(plainText))
                    {
                        segments.Add(new TextSegment { Text = plainText, IsBold = false, IsItalic = false });
                    }
                }

                // Add the matched styled text
                if (match.Groups[1].Success) // Bold
                {
                    segments.Add(new TextSegment { Text = match.Groups[2].Value, IsBold = true, IsItalic = false });
                }
                else if (match.Groups[3].Success) // Italic
                {
                    segments.Add(new TextSegment { Text = match.Groups[4].Value, IsBold = false, IsItalic = true });
                }

                // lastIndex moves past the whole match, markers included.
                lastIndex = match.Index + match.Length;
            }

            // Add any remaining plain text
            if (lastIndex < text.Length)
            {
                // Text after the last match, or the whole text when nothing matched, becomes the
                // final plain segment.
                string remainingText = text.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    segments.Add(new TextSegment { Text = remainingText, IsBold = false, IsItalic = false });
                }
            }
            
            // If no segments were created, add the whole text as a single segment
            if (segments.Count == 0)
            {
                 // Guarantees at least one segment for any non-empty input.
                 segments.Add(new TextSegment { Text = text, IsBold = false, IsItalic = false });
            }

            return segments;
        }

        #endregion
        #region IDisposable

        /// <summary>
        /// Disposes the generator and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Runs the shared disposal path with disposing set to true.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose method.
        /// </summary>
        /// <param name="disposing">True if disposing managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing. The image is released only when disposing is true,
            // and after that the render methods have no image to draw on.
            if (!_disposed)
            {
                if (disposing)
                {
                    _image?.Dispose();
                    _image = null;
                }
                _disposed = true;
            }
        }

        #endregion

        #region TextSegment (Private)

        /// <summary>
        /// Represents a segment of text with formatting information.
        /// </summary>
        private class TextSegment
        {
            /// <summary>
            /// Text holds the segment's characters without markdown markers. ParseMarkdown sets
            /// IsBold and IsItalic, and they are copied to every word piece. Only
            /// SplitSegmentsIntoWords sets IsWhitespace and IsLineBreak, and a line break always
            /// has IsWhitespace set as well.
            /// </summary>
            public string Text { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsWhitespace { get; set; }
            public bool IsLineBreak { get; set; }
        }

        #endregion
    }
}
