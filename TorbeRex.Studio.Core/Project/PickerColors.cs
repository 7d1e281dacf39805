namespace TorbeRex.Studio.Core.Project;

/// <summary>
/// An ARGB colour, four bytes from 0 to 255. Built rather than trusted, so a caller cannot produce one a byte
/// cannot hold.
/// </summary>
public readonly record struct Argb(byte A, byte R, byte G, byte B)
{
    /// <summary>
    /// Alpha 255 is fully opaque.
    /// </summary>
    public static Argb Rgb(byte r, byte g, byte b) => new(255, r, g, b);
}

/// <summary>
/// The arithmetic behind the colour picker: what a colour is as '#RRGGBB' text, as HSV or HSL, and the shades
/// that make one column of the standard palette.
/// </summary>
public static partial class PickerColors
{
    public const int Columns = 10;

    /// <summary>
    /// A specification string as an ARGB colour; <c>false</c> for anything that is not one.
    /// </summary>
    public static bool TryParse(string? text, out Argb color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Every leading '#' is stripped, and a 0x prefix after that too, so "#0xFF8000" parses
        // like "FF8000".
        var hex = text.Trim().TrimStart('#');
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];

        // Only six or eight digits parse. The three-digit short form is refused.
        if (hex.Length is not (6 or 8)) return false;
        if (hex.Any(c => !Uri.IsHexDigit(c))) return false;

        // A three-byte colour has no alpha channel, so it paints opaque rather than clear.
        var start = hex.Length == 8 ? 2 : 0;
        // With eight digits the order is AARRGGBB. For example, "80FF0000" gives A=128, R=255,
        // G=0, B=0.
        var alpha = hex.Length == 8 ? (byte)Convert.ToInt32(hex[..2], 16) : (byte)255;
        color = new(
            alpha,
            Convert.ToByte(hex[start..(start + 2)], 16),
            Convert.ToByte(hex[(start + 2)..(start + 4)], 16),
            Convert.ToByte(hex[(start + 4)..(start + 6)], 16));
        return true;
    }

    /// <summary>
    /// The '#RRGGBB' root of whatever specification a stored colour uses, upper case - which is what a
    /// theme's own palette is given as - or '#000000'.
    /// </summary>
    public static string Normalize(string? color)
    {
        if (!TryParse(color, out var c)) return "#000000";
        // Alpha is dropped, so "80FF0000" normalizes to "#FF0000".
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    /// <summary>
    /// An ARGB colour as '#RRGGBB'.
    /// </summary>
    public static string Hex(Argb c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// A colour as '#RRGGBB'.
    /// </summary>
    public static string Hex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>
    /// The top row of the standard palette: white and black, then up to eight theme colours at 60 HSL
    /// lightness, each once.
    /// </summary>
    public static List<string> TopRow(IEnumerable<string> theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var row = new List<string> { "#FFFFFF", "#000000" };
        // Two slots are taken by white and black, which leaves room for at most eight theme
        // colours.
        foreach (var colour in theme.Take(Columns - 2))
        {
            var normal = colour.Trim().ToUpperInvariant();
            // Only the hue is kept. An unparseable entry falls back to default Argb, whose hue is
            // 0. Hue 0 at S 1, L 0.6 gives chroma 0.8 and m 0.2, so the result is #FF3333.
            var shade = Hex(FromHsl(ToHsl(TryParse(normal, out var c) ? c : default).Hue, 1.0, 0.60));
            // Theme colours that share a hue give the same shade and appear once, so the row can
            // be shorter than ten.
            if (!row.Contains(shade))
                row.Add(shade);
        }
        return row;
    }

    /// <summary>
    /// A column: row 0 is the colour itself, rows 1 to 9 are shades at set saturation and lightness.
    /// </summary>
    public static string Shade(string color, int row) => row switch
    {
        0 => color,
        1 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.80)),
        2 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.60)),
        3 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.40)),
        4 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.25)),
        5 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.90)),
        6 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.60)),
        7 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 1.0, 0.40)),
        8 => Hex(FromHsl(24, 0.51, 0.30)),
        9 => Hex(FromHsl(ToHsl(ParseOrThrow(color)).Hue, 0.51, 0.30)),
        _ => throw new ArgumentOutOfRangeException(nameof(row)),
    };

    /// <summary>
    /// An ARGB colour as HSV, with hue in degrees 0–360 and the rest 0–1.
    /// </summary>
    public static (double Hue, double Saturation, double Value) ToHsv(Argb c)
    {
        var r = c.R / 255.0;
        var g = c.G / 255.0;
        var b = c.B / 255.0;
        var high = Math.Max(r, Math.Max(g, b));
        var low = Math.Min(r, Math.Min(g, b));
        var span = high - low;

        var hue = span == 0 ? 0
            : high == r ? 60 * (((g - b) / span) % 6)
            : high == g ? 60 * (((b - r) / span) + 2)
            : 60 * (((r - g) / span) + 4);
        // The C# % operator keeps the sign of its left side, so a red-dominant colour with b > g
        // comes out negative and is wrapped into 0–360.
        if (hue < 0) hue += 360;

        // Black has high = 0, and its saturation is set to 0 instead of dividing by zero.
        return (hue, high == 0 ? 0 : span / high, high);
    }

    /// <summary>
    /// An HSV colour with hue in degrees 0–360 and everything else 0–1, out-of-range channels clamped.
    /// </summary>
    public static Argb FromHsv(double h, double s, double v)
    {
        // Any hue is wrapped into 0–360 first. For example, -30 becomes 330 and 420 becomes 60.
        h = ((h % 360) + 360) % 360;
        // The % 6 keeps the sector index in 0–5, matching the switch arms below.
        var i = (int)(h / 60) % 6;
        var f = (h / 60) - Math.Floor(h / 60);
        var p = v * (1 - s);
        var q = v * (1 - (f * s));
        var t = v * (1 - ((1 - f) * s));

        var (r, g, b) = i switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
        // Channel clamps each result, so an s or v outside 0–1 still yields valid bytes.
        return new(255, Channel(r), Channel(g), Channel(b));
    }

    /// <summary>
    /// An ARGB colour as HSL, with hue in degrees 0–360 and the rest 0–1.
    /// </summary>
    public static (double Hue, double Saturation, double Lightness) ToHsl(Argb c)
    {
        var r = c.R / 255.0;
        var g = c.G / 255.0;
        var b = c.B / 255.0;
        var high = Math.Max(r, Math.Max(g, b));
        var low = Math.Min(r, Math.Min(g, b));
        var span = high - low;

        var lightness = (high + low) / 2;
        // span is 0 whenever lightness is 0 or 1, so the guard also keeps the denominator from
        // reaching 0.
        var saturation = span == 0 ? 0 : span / (1 - Math.Abs((2 * lightness) - 1));

        var hue = span == 0 ? 0
            : high == r ? 60 * (((g - b) / span) % 6)
            : high == g ? 60 * (((b - r) / span) + 2)
            : 60 * (((r - g) / span) + 4);
        if (hue < 0) hue += 360;

        return (hue, saturation, lightness);
    }

    /// <summary>
    /// An HSL colour with hue in degrees 0–360 and everything else 0–1, out-of-range input clamped.
    /// </summary>
    public static Argb FromHsl(double h, double s, double l)
    {
        h = ((h % 360) + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        l = Math.Clamp(l, 0, 1);

        // For example, L 0.25 with S 1 gives chroma (1 - |0.5 - 1|) * 1 = 0.5 and m = 0.
        var chroma = (1 - Math.Abs((2 * l) - 1)) * s;
        var x = chroma * (1 - Math.Abs(((h / 60) % 2) - 1));
        var m = l - (chroma / 2);

        // h is below 360 here, so the sector is 0–5, and the last arm covers sector 5.
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (chroma, x, 0.0),
            1 => (x, chroma, 0.0),
            2 => (0.0, chroma, x),
            3 => (0.0, x, chroma),
            4 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x),
        };
        return new(255, Channel(r + m), Channel(g + m), Channel(b + m));
    }

    private static Argb ParseOrThrow(string color) =>
        TryParse(color, out var c) ? c : throw new FormatException($"'{color}' is not a colour.");

    /// <summary>
    /// Math.Round rounds halves to even, so 0.5 * 255 = 127.5 becomes 128.
    /// </summary>
    private static byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
