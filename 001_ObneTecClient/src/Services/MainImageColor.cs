/*
 * Turns color names and hex codes into RGB and derives palette colors from them using relative
 * luminance and contrast ratio. Parse handles every string input, so an unrecognized value
 * silently becomes the dark gray (60,60,60) and all derived colors are built from it. Deepen,
 * Plate and Pill darken by repeated scaling toward a luminance target, Accent lightens by fixed
 * channel steps, and Mix, Tint and Shade blend linearly. The methods that compute RGB return
 * through Hex, which clamps each channel to 0..255.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>主图视觉色盘的纯计算算法(客户端侧), 在进程内直接算 RGB。</summary>
public static class MainImageColor
{
    /// <summary>任意颜色 token / 复合色名 -> (r, g, b)。不认识的返回 (60,60,60)。</summary>
    public static (int r, int g, int b) Parse(string? raw)
    {
        // Hex input: #rgb expands to #rrggbb, e.g. #abc gives (170,187,204); longer codes use only
        // their first six digits; anything shorter or not hex gives (60,60,60).
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return (60, 60, 60);
        if (s.StartsWith("#", StringComparison.Ordinal))
        {
            var h = s.Substring(1);
            if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            if (h.Length >= 6 &&
                int.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r) &&
                int.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
                return (r, g, b);
            return (60, 60, 60);
        }
        // Names match case-insensitively; anything unlisted, including mixes like "navy/gold",
        // goes to Compound with its original casing.
        switch (s.ToLowerInvariant())
        {
            case "white": return (255, 255, 255);
            case "black": return (0, 0, 0);
            case "ink":   return (26, 26, 26);
            case "red":   return (214, 40, 32);
            case "deep-red": case "wine": return (122, 26, 26);
            case "orange": return (232, 106, 32);
            case "amber": case "gold": return (240, 170, 40);
            case "yellow": return (255, 213, 74);
            case "cream": case "beige": return (247, 236, 214);
            case "green": return (58, 140, 84);
            case "deep-green": return (26, 74, 44);
            case "blue":  return (30, 95, 216);
            case "navy": case "deep-blue": return (18, 42, 74);
            case "teal":  return (26, 122, 122);
            case "cyan":  return (40, 190, 214);
            case "brown": case "caramel": return (122, 74, 40);
            case "pink":  return (232, 120, 150);
            default:      return Compound(s);
        }
    }

    private static (int, int, int) Compound(string s)
    {
        // Splits on -to-, _to_, to, /, whitespace, commas and 、, trims dashes, underscores and
        // spaces, and keeps parts longer than one character; the first part Single recognizes
        // wins, e.g. "Navy / Gold" gives navy, (18,42,74). Single knows fewer names than Parse,
        // with no ink or deep-* entries.
        var parts = Regex.Split(s, @"(-to-|_to_|to|/|\s+|,|、)")
            .Select(x => x.Trim('-', '_', ' '))
            .Where(x => x.Length > 1)
            .ToList();

        foreach (string p in parts)
        {
            var c = Single(p);
            if (c != null) return c.Value;
        }
        return (60, 60, 60);
    }

    /// <summary>
    /// Returns null for unknown names so that Compound moves on to the next part.
    /// </summary>
    private static (int, int, int)? Single(string name) => name.Trim().ToLowerInvariant() switch
    {
        "white" => (255, 255, 255),
        "black" => (0, 0, 0),
        "red"   => (214, 40, 32),
        "wine"  => (122, 26, 26),
        "orange" => (232, 106, 32),
        "amber" or "gold" => (240, 170, 40),
        "yellow" => (255, 213, 74),
        "cream" or "beige" => (247, 236, 214),
        "green"  => (58, 140, 84),
        "blue"   => (30, 95, 216),
        "navy"   => (18, 42, 74),
        "teal"   => (26, 122, 122),
        "cyan"   => (40, 190, 214),
        "brown" or "caramel" => (122, 74, 40),
        "pink"   => (232, 120, 150),
        _        => default((int, int, int)?),
    };

    public static string Hex(int r, int g, int b)
    {
        // Channels are clamped before formatting, e.g. Hex(300, -5, 16) gives #FF0010.
        int Clamp(int v) => v < 0 ? 0 : v > 255 ? 255 : v;
        return "#" + Clamp(r).ToString("X2") + Clamp(g).ToString("X2") + Clamp(b).ToString("X2");
    }

    /// <summary>WCAG 相对亮度 (0..1)。</summary>
    public static double RelLuminance(string hex)
    {
        (int r, int g, int b) = Parse(hex);
        // Converts a 0..255 channel to linear light; the weighted sum gives 1.0 for white and 0
        // for black.
        static double Ch(double v)
        {
            v /= 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Ch(r) + 0.7152 * Ch(g) + 0.0722 * Ch(b);
    }

    public static double Contrast(string a, string b)
    {
        double la = RelLuminance(a), lb = RelLuminance(b);
        double hi = Math.Max(la, lb), lo = Math.Min(la, lb);
        // Symmetric ratio from 1 to 21: white on black is (1 + 0.05) / (0 + 0.05) = 21, and white
        // on Ink is about 17.4.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>同色相压暗,直到相对亮度 &lt;= targetLuminance。防"看似黑实际灰"。</summary>
    public static string Deepen(string hex, double targetLuminance = 0.32)
    {
        (int r, int g, int b) = Parse(hex);
        // Each pass scales all channels by 0.92, for at most 40 passes; e.g. #FFFFFF at the
        // default target takes seven passes to reach #8F8F8F.
        for (int i = 0; i < 40 && RelLuminance(Hex(r, g, b)) > targetLuminance; i++)
        {
            r = (int)Math.Round(r * 0.92);
            g = (int)Math.Round(g * 0.92);
            b = (int)Math.Round(b * 0.92);
        }
        // Results darker than 0.02 are lifted by 14 per channel, so Deepen("#000000") returns
        // #0E0E0E.
        if (RelLuminance(Hex(r, g, b)) < 0.02)
        {
            static int Lift(int v) => Math.Min(255, v + 14);
            return Hex(Lift(r), Lift(g), Lift(b));
        }
        return Hex(r, g, b);
    }

    public const string Ink = "#1A1A1A";
    public const string White = "#FFFFFF";

    /// <summary>0~1 之间的 t: Mix(a, b, 0) = a, Mix(a, b, 1) = b。</summary>
    public static string Mix(string a, string b, double t)
    {
        (int r1, int g1, int b1) = Parse(a);
        (int r2, int g2, int b2) = Parse(b);
        // t is clamped to 0..1 and channels round half to even: Mix(#000000, #FFFFFF, 0.5) gives
        // 127.5, rounded to 128, i.e. #808080.
        double k = Math.Clamp(t, 0, 1);
        return Hex(
            (int)Math.Round(r1 + (r2 - r1) * k),
            (int)Math.Round(g1 + (g2 - g1) * k),
            (int)Math.Round(b1 + (b2 - b1) * k));
    }

    /// <summary>混 t 比例的白(浅化)。t ∈ [0, 1]。</summary>
    public static string Tint(string hex, double t) => Mix(hex, White, t);

    /// <summary>混 t 比例的黑(压暗)。</summary>
    public static string Shade(string hex, double t) => Mix(hex, "#000000", t);

    /// <summary>尽量拉开前后景对比。</summary>
    public static string OnColor(string background)
    {
        double tl = Contrast(White, background);
        double td = Contrast(Ink, background);
        // Ties go to White.
        return tl >= td ? White : Ink;
    }

    /// <summary>
    /// Keeps text when it already meets minRatio; otherwise it falls back to whichever of White or
    /// Ink contrasts more.
    /// </summary>
    public static string ReadableOn(string text, string background, double minRatio = 4.5)
        => Contrast(text, background) >= minRatio ? text : OnColor(background);

    public static string Plate(string basis, double minContrast = 7)
    {
        // A blank basis uses a fixed fallback color; the first pass targets luminance 0.34.
        string plate = Deepen(string.IsNullOrWhiteSpace(basis) ? "#7A2E12" : basis, 0.34);
        int guard = 0;
        // Up to 12 more passes, each aiming at 75% of the current luminance but not below 0.06,
        // until the better of White or Ink reaches minContrast; after 12 passes it returns
        // whatever it has.
        while (Contrast(OnColor(plate), plate) < minContrast && guard++ < 12)
            plate = Deepen(plate, Math.Max(0.06, RelLuminance(plate) * 0.75));
        return plate;
    }

    public static string Accent(string basis)
    {
        (int r, int g, int b) = Parse(basis);
        int guard = 0;
        // Raises red, green and blue by 18, 16 and 10, capped at 255, for at most 12 passes until
        // luminance reaches 0.42.
        while (RelLuminance(Hex(r, g, b)) < 0.42 && guard++ < 12)
        {
            r = Math.Min(255, r + 18);
            g = Math.Min(255, g + 16);
            b = Math.Min(255, b + 10);
        }
        return Hex(r, g, b);
    }

    /// <summary>白字 ≥ 4.5:1 的深色胶囊。</summary>
    public static string Pill(string basis)
    {
        string pill = Deepen(basis, 0.30);
        int guard = 0;
        // Up to 10 more passes, each aiming at 72% of the current luminance with a 0.05 floor; the
        // loop stops early once white reaches 4.5:1.
        while (Contrast(White, pill) < 4.5 && guard++ < 10)
            pill = Deepen(pill, Math.Max(0.05, RelLuminance(pill) * 0.72));
        return pill;
    }
}
