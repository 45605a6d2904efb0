namespace LanriRel.Helpers;

public static class KeyNotationHelper
{
    private static readonly string[] Minor = ["G#m", "D#m", "A#m", "Fm", "Cm", "Gm", "Dm", "Am", "Em", "Bm", "F#m", "C#m"];
    private static readonly string[] Major = ["B", "F#", "C#", "G#", "D#", "A#", "F", "C", "G", "D", "A", "E"];

    /// <summary>
    /// "8A" gives "Am" and "8B" gives "C"; anything that is not 1A..12B comes back unchanged.
    /// </summary>
    public static string ConvertCamelotToClassic(string key)
    {
        var value = key?.Trim().ToUpperInvariant() ?? "";
        if (value.Length is < 2 or > 3 || !int.TryParse(value[..^1], out int number) || number is < 1 or > 12)
            return key ?? "";
        return value[^1] switch
        {
            'A' => Minor[number - 1],
            'B' => Major[number - 1],
            _ => key!
        };
    }
}
