namespace Mirinex.Imaging;

/// <summary>
/// Horizontal alignment of text within a text box
/// </summary>
public enum TextAlignment
{
    /// <summary>
    /// Text starts at the box's left edge (the default)
    /// </summary>
    Left,

    /// <summary>
    /// Text is centered between the box's edges
    /// </summary>
    Center,

    /// <summary>
    /// Text ends at the box's right edge
    /// </summary>
    Right
}
