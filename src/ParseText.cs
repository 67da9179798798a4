using System.Globalization;

namespace Mirinex.Imaging;

/// <summary>
/// Shared settings for turning values into text
/// </summary>
public static class ParseText
{
    /// <summary>
    /// The en-US culture, so numbers are written with a '.' decimal point whatever the machine's culture
    /// </summary>
    public static readonly CultureInfo enCulture = new("en-US");
}
