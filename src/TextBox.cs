/*
 * Holds the settings for one block of text to be drawn into an image: its rectangle, optional
 * colors, font family, wrapping, alignment, font size limits, line spacing and a debug border.
 * Nothing here draws or measures; the class only stores values, set through the constructors, the
 * properties, or the With and Align methods. Each of those methods sets one or two properties and
 * returns the same instance, so calls can be chained. Optional settings are nullable and stay null
 * until set, so a reader can tell an unset value from a chosen one. Alignment keeps its enum
 * default until set, and LineHeightMultiplier starts at 1.3.
 */
namespace Mirinex.Imaging;

/// <summary>
/// Represents a text box with comprehensive appearance and layout settings for image rendering
/// </summary>
public class TextBox
{
    /// <summary>
    /// The text to be displayed in the text box
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// X coordinate of the text box position in the image
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Y coordinate of the text box position in the image
    /// </summary>
    public int Y { get; set; }

    /// <summary>
    /// Width of the text box
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// Height of the text box
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// Primary color for text and backgrounds (optional)
    /// </summary>
    public SixLabors.ImageSharp.Color? PrimaryColor { get; set; }

    /// <summary>
    /// Secondary color for accents and details (optional)
    /// </summary>
    public SixLabors.ImageSharp.Color? SecondaryColor { get; set; }

    /// <summary>
    /// Font family name for text rendering (optional)
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>
    /// Enable multi-line text rendering. When true, text will wrap within the width boundary.
    /// </summary>
    public bool MultiLine { get; set; }

    /// <summary>
    /// Debug border color for visual debugging (optional)
    /// </summary>
    public SixLabors.ImageSharp.Color? DebugBorderColor { get; set; }

    /// <summary>
    /// Debug border width for visual debugging (optional)
    /// </summary>
    public float? DebugBorderWidth { get; set; }

    /// <summary>
    /// Text alignment within the text box
    /// </summary>
    public TextAlignment Alignment { get; set; }

    /// <summary>
    /// Minimum font size for auto-scaling text (optional)
    /// </summary>
    public float? MinFontSize { get; set; }

    /// <summary>
    /// Maximum font size for auto-scaling text (optional)
    /// </summary>
    public float? MaxFontSize { get; set; }

    /// <summary>
    /// Line height multiplier for multi-line text (default is 1.3)
    /// </summary>
    public float LineHeightMultiplier { get; set; } = 1.3f;

    /// <summary>
    /// Creates a new TextBox instance
    /// </summary>
    public TextBox() { }

    /// <summary>
    /// Creates a new TextBox with basic positioning
    /// </summary>
    /// <param name="text">Text to display</param>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <param name="width">Width</param>
    /// <param name="height">Height</param>
    public TextBox(string text, int x, int y, int width, int height)
    {
        // Values are stored as passed with no checks, so a zero or negative width or height is
        // kept as is; every other constructor ends up here, directly or through the rectangle
        // overloads.
        Text = text;
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Creates a new TextBox with colors
    /// </summary>
    /// <param name="text">Text to display</param>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <param name="width">Width</param>
    /// <param name="height">Height</param>
    /// <param name="primaryColor">Primary color</param>
    /// <param name="secondaryColor">Secondary color</param>
    public TextBox(string text, int x, int y, int width, int height, 
        SixLabors.ImageSharp.Color primaryColor, SixLabors.ImageSharp.Color secondaryColor)
        : this(text, x, y, width, height)
    {
        // This runs after the basic constructor has set the text and bounds, so only the two
        // colors are added here, and both become non-null.
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;
    }

    /// <summary>
    /// Creates a new TextBox with colors and font
    /// </summary>
    /// <param name="text">Text to display</param>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <param name="width">Width</param>
    /// <param name="height">Height</param>
    /// <param name="primaryColor">Primary color</param>
    /// <param name="secondaryColor">Secondary color</param>
    /// <param name="fontFamily">Font family name</param>
    public TextBox(string text, int x, int y, int width, int height, 
        SixLabors.ImageSharp.Color primaryColor, SixLabors.ImageSharp.Color secondaryColor, string fontFamily)
        : this(text, x, y, width, height, primaryColor, secondaryColor)
    {
        // Chained through the color constructor, so this overload has set the text, bounds and
        // both colors before it stores the font name.
        FontFamily = fontFamily;
    }

    /// <summary>
    /// Creates a new TextBox with SixLabors.ImageSharp.Rectangle bounds
    /// </summary>
    /// <param name="text">Text to display</param>
    /// <param name="bounds">Rectangle boundaries</param>
    public TextBox(string text, SixLabors.ImageSharp.Rectangle bounds)
        : this(text, bounds.X, bounds.Y, bounds.Width, bounds.Height)
    {
    }

    /// <summary>
    /// Creates a new TextBox with SixLabors.ImageSharp.Rectangle bounds and colors
    /// </summary>
    /// <param name="text">Text to display</param>
    /// <param name="bounds">Rectangle boundaries</param>
    /// <param name="primaryColor">Primary color</param>
    /// <param name="secondaryColor">Secondary color</param>
    public TextBox(string text, SixLabors.ImageSharp.Rectangle bounds, 
        SixLabors.ImageSharp.Color primaryColor, SixLabors.ImageSharp.Color secondaryColor)
        : this(text, bounds.X, bounds.Y, bounds.Width, bounds.Height, primaryColor, secondaryColor)
    {
    }

    /// <summary>
    /// Gets the SixLabors.ImageSharp.Rectangle representation of the text box bounds
    /// </summary>
    public SixLabors.ImageSharp.Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// Sets the primary color and returns the TextBox for method chaining
    /// </summary>
    /// <param name="color">Primary color to set</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithPrimaryColor(SixLabors.ImageSharp.Color color)
    {
        // Each With method writes the property and returns this rather than a copy, so a chain
        // such as new TextBox(...).WithPrimaryColor(c).AlignCenter() changes one object, and every
        // other reference to it sees the change.
        PrimaryColor = color;
        return this;
    }

    /// <summary>
    /// Sets the secondary color and returns the TextBox for method chaining
    /// </summary>
    /// <param name="color">Secondary color to set</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithSecondaryColor(SixLabors.ImageSharp.Color color)
    {
        // No method here sets a color back to null; that can only be done through the property
        // itself.
        SecondaryColor = color;
        return this;
    }

    /// <summary>
    /// Sets the font family and returns the TextBox for method chaining
    /// </summary>
    /// <param name="fontFamily">Font family name to set</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithFont(string fontFamily)
    {
        // The name is stored as passed; nothing here checks that it names an available font.
        FontFamily = fontFamily;
        return this;
    }

    /// <summary>
    /// Sets both primary and secondary colors and returns the TextBox for method chaining
    /// </summary>
    /// <param name="primaryColor">Primary color to set</param>
    /// <param name="secondaryColor">Secondary color to set</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithColors(SixLabors.ImageSharp.Color primaryColor, SixLabors.ImageSharp.Color secondaryColor)
    {
        // The two properties are independent, so setting them together is the same as calling
        // WithPrimaryColor and then WithSecondaryColor.
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;
        return this;
    }

    /// <summary>
    /// Enables multi-line text rendering with word wrapping
    /// </summary>
    /// <param name="multiLine">Enable multi-line rendering</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithMultiLine(bool multiLine = true)
    {
        // The parameter defaults to true, so WithMultiLine() turns wrapping on and
        // WithMultiLine(false) turns it off again.
        MultiLine = multiLine;
        return this;
    }

    /// <summary>
    /// Sets the line height multiplier for multi-line text
    /// </summary>
    /// <param name="multiplier">Line height multiplier (default is 1.3)</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithLineHeight(float multiplier)
    {
        // Replaces the 1.3 default; the multiplier is stored without bounds, so 0 or a negative
        // value is kept as given.
        LineHeightMultiplier = multiplier;
        return this;
    }

    /// <summary>
    /// Enables debug border for visual debugging
    /// </summary>
    /// <param name="color">Debug border color</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithDebugBorderColor(SixLabors.ImageSharp.Color color)
    {
        // Sets only the color; DebugBorderWidth stays null unless it is set separately or through
        // WithDebugBorder.
        DebugBorderColor = color;
        return this;
    }

    /// <summary>
    /// Sets the debug border width for visual debugging
    /// </summary>
    /// <param name="width">Debug border width</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithDebugBorderWidth(float width)
    {
        // Sets only the width and leaves the color as it was, null included.
        DebugBorderWidth = width;
        return this;
    }

    /// <summary>
    /// Enables debug border with both color and width
    /// </summary>
    /// <param name="color">Debug border color</param>
    /// <param name="width">Debug border width</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithDebugBorder(SixLabors.ImageSharp.Color color, float width)
    {
        // Sets both debug border values in one call, the same as calling WithDebugBorderColor and
        // then WithDebugBorderWidth.
        DebugBorderColor = color;
        DebugBorderWidth = width;
        return this;
    }

    /// <summary>
    /// Sets the text alignment within the text box
    /// </summary>
    /// <param name="alignment">Text alignment mode</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithAlignment(TextAlignment alignment)
    {
        // This is the general form of the three Align methods below, each of which writes one
        // fixed TextAlignment member.
        Alignment = alignment;
        return this;
    }

    /// <summary>
    /// Sets text alignment to left
    /// </summary>
    /// <returns>This TextBox instance</returns>
    public TextBox AlignLeft()
    {
        // Same as WithAlignment(TextAlignment.Left).
        Alignment = TextAlignment.Left;
        return this;
    }

    /// <summary>
    /// Sets text alignment to center
    /// </summary>
    /// <returns>This TextBox instance</returns>
    public TextBox AlignCenter()
    {
        // Same as WithAlignment(TextAlignment.Center).
        Alignment = TextAlignment.Center;
        return this;
    }

    /// <summary>
    /// Sets text alignment to right
    /// </summary>
    /// <returns>This TextBox instance</returns>
    public TextBox AlignRight()
    {
        // Same as WithAlignment(TextAlignment.Right).
        Alignment = TextAlignment.Right;
        return this;
    }

    /// <summary>
    /// Sets the minimum font size for auto-scaling
    /// </summary>
    /// <param name="size">Minimum font size</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithMinFontSize(float size)
    {
        // Sets only the lower limit; MaxFontSize keeps whatever value it had, null included.
        MinFontSize = size;
        return this;
    }

    /// <summary>
    /// Sets the maximum font size for auto-scaling
    /// </summary>
    /// <param name="size">Maximum font size</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithMaxFontSize(float size)
    {
        // Sets only the upper limit, with no comparison against MinFontSize.
        MaxFontSize = size;
        return this;
    }

    /// <summary>
    /// Sets both minimum and maximum font sizes for auto-scaling
    /// </summary>
    /// <param name="minSize">Minimum font size</param>
    /// <param name="maxSize">Maximum font size</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithFontSizeRange(float minSize, float maxSize)
    {
        // Both limits are stored as given and are not compared, so their order is whatever the
        // caller passed.
        MinFontSize = minSize;
        MaxFontSize = maxSize;
        return this;
    }

    /// <summary>
    /// Disables auto-scaling by setting min and max to the same value
    /// </summary>
    /// <param name="size">Fixed font size</param>
    /// <returns>This TextBox instance</returns>
    public TextBox WithFixedFontSize(float size)
    {
        // With both limits equal, for example 14 and 14, the allowed range holds that one size
        // only.
        MinFontSize = size;
        MaxFontSize = size;
        return this;
    }
}
