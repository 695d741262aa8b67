/*
 * Converts a stored hue name into a brush for a monogram, choosing the background or text colour
 * from a fixed table of colour pairs.
 */
namespace CalraVo.Client.App.Views;

/// <summary>Projects a stored brand hue into the locked monogram background or text pairing.</summary>
internal sealed class MonogramBrushConverter(bool background) : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// Shared instances, so bindings can reference one per role without constructing their own.
    /// </summary>
    internal static MonogramBrushConverter Background { get; } = new(background: true);
    internal static MonogramBrushConverter Foreground { get; } = new(background: false);

    /// <summary>
    /// Keys compare ordinally, so matching is case-sensitive: "Violet" misses and falls back to
    /// gray.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string Background, string Foreground)> Pairs = new(System.StringComparer.Ordinal)
    {
        ["violet"] = ("#241C4F", "#A78BFA"),
        ["green"] = ("#103A2F", "#34D399"),
        ["amber"] = ("#423211", "#F5B942"),
        ["gray"] = ("#1E1E2C", "#9C9EB4"),
    };

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-string or unknown values all use the gray pair.
        var hueColors = value is string hue && Pairs.TryGetValue(hue, out var found) ? found : Pairs["gray"];
        // Each call parses the hex string and returns a new brush.
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(
            background ? hueColors.Background : hueColors.Foreground));
    }

    /// <summary>
    /// Only one-way bindings are supported.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException("The monogram hue is read-only.");
}
