/*
 * Models colors as byte channels and turns them into text. RGB parses a six-digit hex code,
 * optionally led by '#', and writes it back as an uppercase hex string or a CSS rgba() string.
 * RGBA adds an alpha byte that defaults to 255 and can be set from a 0 to 1 opacity. RGBAGradient
 * interpolates between colors: the two-color method does the per-channel arithmetic, and the
 * multi-color method finds which pair a percentage falls between, rescales it and passes it on.
 * Instances of RGBAGradient hold a color list and map either a percentage or a value within a
 * min/max range onto it.
 */
using System;
using System.Linq;

namespace Mirinex.Imaging
{
    public class RGB
    {
        public RGB()
        {
        }

        public RGB(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;         
        }

        public RGB(string r, string g, string b)
        {
            // The three parts are joined before parsing, so only their combined length is checked:
            // "FF", "80", "00" gives FF8000, and a '#' is accepted only at the start of r.
            ParseRGB(r+g+b);
        }
        
        public RGB(string rgb)
        {
            ParseRGB(rgb);
        }
        
        private void ParseRGB(string rgb)
        {
            if (string.IsNullOrEmpty(rgb))
            {
                // Empty input also raises ArgumentNullException rather than ArgumentException.
                throw new ArgumentNullException(nameof(rgb), "RGB value cannot be null or empty.");
            }
            if (rgb.StartsWith("#"))
            {
                rgb = rgb.Substring(1); // Remove the '#' character
            }
            // The length is checked after the '#' is stripped, so "#ABCDEF" and "ABCDEF" both pass
            // while three-digit short forms are rejected.
            if (rgb.Length != 6)
            {
                throw new ArgumentException("RGB value must be 6 characters long.", nameof(rgb));
            }
            // Each pair is read as hex, and a non-hex character makes byte.Parse throw
            // FormatException; for example "1A2B3C" gives R=26, G=43, B=60.
            R = byte.Parse(rgb.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            G = byte.Parse(rgb.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            B = byte.Parse(rgb.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
        }
        
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public virtual string ToHex()
        {
            // X2 pads each channel to two uppercase digits, so R=10, G=255, B=0 gives "#0AFF00".
            return $"#{R:X2}{G:X2}{B:X2}";
        }

        public virtual string ToRGBA() { 
            // The alpha is always 1 here, and "0.##" prints it as "1".
            return $"rgba({R}, {G}, {B}, {1.0M.ToString("0.##", ParseText.enCulture)})";
        }

        public virtual string ToRGBA(decimal opacity)
        {
           // The opacity is not clamped and is printed with at most two decimals and no trailing
           // zeros: 0.5 gives "0.5" and 0.333 gives "0.33".
           return  $"rgba({R}, {G}, {B}, {opacity.ToString("0.##", ParseText.enCulture)})";
        }

    }

    public class RGBA : RGB
    {

        /// <summary>
        /// The 255 default makes every color built without an alpha value fully opaque.
        /// </summary>
        public byte A { get; set; } = 255;
        public RGBA()
        {
        }

        /// <summary>
        /// The base parse accepts only six hex digits, so the alpha stays 255.
        /// </summary>
        public RGBA(string rgb) : base(rgb)
        {
        }
        public RGBA(byte r, byte g, byte b, byte a) : base(r, g, b)
        {
            A = a;
        }
        public RGBA(string r, string g, string b, string a = "FF") : base(r, g, b)
        {           
            // The base constructor joins and parses r, g and b first; the alpha is then parsed on
            // its own as hex, and the default "FF" gives 255.
            A = byte.Parse(a, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Only R, G and B are copied, and the alpha is 255 even when the argument is itself an
        /// RGBA.
        /// </summary>
        public RGBA(RGB rgb) : this(rgb.R, rgb.G, rgb.B, 255)
        {          
        }

        public RGBA SetTransparency(decimal opacity)
        {
            // Opacity is clamped to 0..1 and the cast truncates, so 0.5 gives 127 and 1 gives 255;
            // the instance is changed in place and returned for chaining.
            if (opacity < 0) opacity = 0;
            if (opacity > 1) opacity = 1;          
            A = (byte)(opacity * 255M);
            return this;
        }

        public override string ToHex()
        {
            // The alpha is appended as two more digits in RRGGBBAA order, so A=128 on red gives
            // "#FF000080".
            return base.ToHex() + A.ToString("X2");
        }

        public override string ToRGBA() { 
            // The alpha byte is printed as a CSS opacity from 0 to 1, so A=128 gives "0.5".
            return $"rgba({R}, {G}, {B}, {(A / 255M).ToString("0.##", ParseText.enCulture)})";
        }

        public override string ToRGBA(decimal opacity)
        {
           // Prints the given opacity and ignores A.
           return  $"rgba({R}, {G}, {B}, {opacity.ToString("0.##", ParseText.enCulture)})";
        }

    }

    public class RGBAGradient
    {

        public static RGBA GetGradientOfTwoColor(decimal percent, RGBA start, RGBA end)
        {
            if (percent > 1) percent = 1;
            if (percent < 0) percent = 0;
            // The percent is cut to whole percent and scaled to a step count from 0 to 1000, so
            // 0.257 becomes 25 and then 250; each channel moves by (end - start) / 1000 per step.
            int step = (int)(percent * 100) * 10;
            decimal stepCount = 1000;
            decimal redChangePerStep = (end.R - start.R) / stepCount;
            decimal greenChangePerStep = (end.G - start.G) / stepCount;
            decimal blueChangePerStep = (end.B - start.B) / stepCount;
            decimal aChangePerStep = (end.A - start.A) / stepCount;
            // With start R=0, end R=200 and 250 steps, R = 0 + 0.2 * 250 = 50. The byte casts drop
            // fractions, results stay between the two endpoint channels, percent 1 returns end
            // exactly, and a new RGBA is returned with the inputs left unchanged.
            return new RGBA
            {
                R = (byte)(start.R + redChangePerStep * step),
                G = (byte)(start.G + greenChangePerStep * step),
                B = (byte)(start.B + blueChangePerStep * step),
                A = (byte)(start.A + aChangePerStep * step),
            };

        }

        /// <summary>
        /// Filled once by the constructor and read by both Color methods.
        /// </summary>
        RGBA[] colors;

        public static RGBA GetGradientColor(decimal percent, params RGBA[] colors)
        {
            if (percent > 1) percent = 1;
            if (percent < 0) percent = 0;
            // Splits 0..1 into colors.Length - 1 equal segments, so at least two colors are
            // needed; with one, the decimal division by zero throws DivideByZeroException.
            decimal partPercent = 1M / (colors.Length - 1);
            int partIndex = (int)(percent / partPercent);
            // Percent 1 would land one past the last segment, so it is pulled back into the last
            // one.
            if (partIndex >= colors.Length - 1) partIndex = colors.Length - 2;
            var minpercent = partPercent * partIndex;
            // The percent is rescaled to its segment. With three colors and 0.75: the width is
            // 0.5, the index is 1, and (0.75 - 0.5) / 0.5 = 0.5, halfway between colors[1] and
            // colors[2].
            return GetGradientOfTwoColor((percent - minpercent) / partPercent, colors[partIndex], colors[partIndex + 1]);
        }


        public RGBAGradient(params RGB[] colors)
        {
            // Each color is copied into a new RGBA with alpha 255, so later changes to the passed
            // objects do not reach the gradient.
            this.colors = colors.Select(m => new RGBA(m)).ToArray();
        }

        public RGB Color(decimal? val, decimal minvalue, decimal maxvalue)
        {
            // Equal bounds would divide by zero, so they give the first color, as a null value
            // does.
            if (minvalue == maxvalue || val == null) return Color(0);
            // With min 10, max 30 and val 25 this gives 0.75; values outside the range are clamped
            // later to the end colors.
            decimal percent = (val.Value - minvalue) / (maxvalue - minvalue);
            return Color(percent);
        }


        public RGB Color(decimal? percent)
        {
            // A null percent counts as 0; the result is an RGBA returned as RGB.
            return GetGradientColor(percent ?? 0, colors);

        }


    }
}
