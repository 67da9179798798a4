/*
 * Stand-in for SixLabors.ImageSharp.Drawing, which is not to be used here (paid licence). It holds
 * only the two extension methods Mirinex.Imaging calls. Both turn their shape into closed polygons,
 * fill them with the non-zero rule, one sample at each pixel centre and no anti-aliasing, into a
 * layer the size of the image, and blend that layer onto the image with ImageSharp's DrawImage.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    /// <summary>
    /// Stand-in drawing extensions: a rectangle outline and text.
    /// </summary>
    public static class DrawingExtensions
    {
        /// <summary>
        /// Strokes the outline of a rectangle. The line runs through the centres of the rectangle's
        /// edge pixels, so a thickness of 1 colours exactly its first and last rows and columns.
        /// </summary>
        /// <param name="source">The image processing context.</param>
        /// <param name="color">The line colour.</param>
        /// <param name="thickness">The line thickness in pixels.</param>
        /// <param name="shape">The rectangle to outline.</param>
        /// <returns>The context, for chaining.</returns>
        public static IImageProcessingContext Draw(this IImageProcessingContext source, Color color, float thickness, RectangleF shape)
        {
            float half = thickness / 2f;
            float left = shape.Left + 0.5f, top = shape.Top + 0.5f, right = shape.Right - 0.5f, bottom = shape.Bottom - 0.5f;
            // The inner rectangle runs the other way round, so the non-zero rule leaves it empty.
            var outer = new List<Vector2>
            {
                new(left - half, top - half), new(right + half, top - half),
                new(right + half, bottom + half), new(left - half, bottom + half)
            };
            var inner = new List<Vector2>
            {
                new(left + half, top + half), new(left + half, bottom - half),
                new(right - half, bottom - half), new(right - half, top + half)
            };
            return Fill(source, color, new List<List<Vector2>> { outer, inner });
        }

        /// <summary>
        /// Draws text with its layout origin at the given location, as TextMeasurer measures it.
        /// </summary>
        /// <param name="source">The image processing context.</param>
        /// <param name="text">The text to draw.</param>
        /// <param name="font">The font to draw with.</param>
        /// <param name="color">The text colour.</param>
        /// <param name="location">The top left of the text.</param>
        /// <returns>The context, for chaining.</returns>
        public static IImageProcessingContext DrawText(this IImageProcessingContext source, string text, Font font, Color color, PointF location)
        {
            var outlines = new OutlineCollector();
            TextRenderer.RenderTextTo(outlines, text, new TextOptions(font) { Origin = location });
            return Fill(source, color, outlines.Figures);
        }

        /// <summary>
        /// Fills the closed polygons with the non-zero winding rule and blends them onto the image.
        /// </summary>
        private static IImageProcessingContext Fill(IImageProcessingContext source, Color color, List<List<Vector2>> figures)
        {
            Size size = source.GetCurrentSize();
            using var layer = new Image<Rgba32>(size.Width, size.Height);
            Rgba32 pixel = color.ToPixel<Rgba32>();
            var crossings = new List<(float X, int Winding)>();
            for (int y = 0; y < size.Height; y++)
            {
                float sampleY = y + 0.5f;
                crossings.Clear();
                foreach (var figure in figures)
                {
                    for (int i = 0; i < figure.Count; i++)
                    {
                        Vector2 a = figure[i], b = figure[(i + 1) % figure.Count];
                        if ((a.Y <= sampleY) != (b.Y <= sampleY))
                        {
                            float x = a.X + (sampleY - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                            crossings.Add((x, b.Y > a.Y ? 1 : -1));
                        }
                    }
                }

                crossings.Sort((p, q) => p.X.CompareTo(q.X));
                int winding = 0;
                for (int i = 0; i < crossings.Count - 1; i++)
                {
                    winding += crossings[i].Winding;
                    if (winding == 0)
                        continue;
                    // Pixels whose centre lies between this crossing and the next are inside.
                    int from = Math.Max(0, (int)MathF.Ceiling(crossings[i].X - 0.5f));
                    int to = Math.Min(size.Width, (int)MathF.Ceiling(crossings[i + 1].X - 0.5f));
                    for (int x = from; x < to; x++)
                        layer[x, y] = pixel;
                }
            }

            return source.DrawImage(layer, 1f);
        }

        /// <summary>
        /// Collects the glyph outlines that TextRenderer hands on, with curves flattened into lines.
        /// </summary>
        private sealed class OutlineCollector : IGlyphRenderer
        {
            private const int CurveSteps = 8;

            public List<List<Vector2>> Figures { get; } = new();

            public void MoveTo(Vector2 point) => Figures.Add(new List<Vector2> { point });

            public void LineTo(Vector2 point) => Figures[^1].Add(point);

            public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
            {
                Vector2 start = Figures[^1][^1];
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = i / (float)CurveSteps, u = 1 - t;
                    LineTo(u * u * start + 2 * u * t * secondControlPoint + t * t * point);
                }
            }

            public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
            {
                Vector2 start = Figures[^1][^1];
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = i / (float)CurveSteps, u = 1 - t;
                    LineTo(u * u * u * start + 3 * u * u * t * secondControlPoint + 3 * u * t * t * thirdControlPoint + t * t * t * point);
                }
            }

            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

            public TextDecorations EnabledDecorations() => TextDecorations.None;

            public void BeginFigure() { }

            public void EndFigure() { }

            public void EndGlyph() { }

            public void BeginText(in FontRectangle bounds) { }

            public void EndText() { }

            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
        }
    }
}
