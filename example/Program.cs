/*
 * Plays the library's caller: queues a few styled text boxes on a white canvas, in debug mode,
 * and writes the PNG to the path given on the command line.
 */
using System;
using Mirinex.Imaging;
using SixLabors.ImageSharp;

namespace Mirinex.Imaging.Example
{
    /// <summary>
    /// The example's entry point.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Renders the example image to the path in the first argument.
        /// </summary>
        /// <param name="args">The output path.</param>
        /// <returns>0 when the image was written, 1 without a path.</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- OUTPUT.png");
                return 1;
            }

            using var generator = new TextImageGenerator(800, 600, Color.White, debugMode: true);
            generator.AddTextBox("Hello **bold** and *italic* world", 50, 40, 700, 100);
            generator.AddTextBox(new TextBox("Right-aligned **price**", 50, 180, 700, 60,
                Color.DarkGreen, Color.OrangeRed).AlignRight());
            generator.AddTextBox(new TextBox("A **multi-line** box wraps its words within the width.\n\nBlank lines and *line breaks* stay.",
                50, 280, 400, 280).WithMultiLine().AlignCenter().WithDebugBorder(Color.Blue, 3f));
            generator.RenderToFile(args[0]);
            Console.WriteLine($"Wrote {args[0]}");
            return 0;
        }
    }
}
