/*
 * Game-independent helpers for the plugin: parsing slot names, deciding when to mark a slot or
 * restore its fill, the error policy, parsing mode and color, and building an antialiased
 * rounded-rect alpha mask on a MaskSize square.
 */
using System;
using System.Globalization;

namespace HotbarTint;

public enum TintMode
{
    Background,
    Glow,
    Off,
}

/// <summary>
/// Color channels as floats; the parser produces values in 0..1.
/// </summary>
public struct Rgba
{
    public float R, G, B, A;

    public Rgba(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }
}

public enum ErrorAction
{
    ResetCache,
    Disable,
}

// Pure logic with no Unity or game dependency; the plugin adapts these to Unity types.
public static class TintLogic
{
    public const string DefaultColor = "#3C8CFF";
    public const float DefaultOpacity = 0.6f;

    public const int SlotCount = 8;
    public const int MaskSize = 68;
    public const float SlotInset = 6f;
    public const float CornerRadius = 8f;
    public const int MaxErrorsInARow = 3;

    /// <summary>
    /// Maps "slotN" to a 0-based column: "slot1" gives 0 and "slot8" gives 7, while "slot9",
    /// "slot08", "slot+1" and "slot" give -1. NumberStyles.None rejects signs and whitespace, and a
    /// number too large for int fails TryParse.
    /// </summary>
    public static int SlotColumn(string name)
    {
        if (name == null || !name.StartsWith("slot", StringComparison.Ordinal))
        {
            return -1;
        }
        if (!int.TryParse(name.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
        {
            return -1;
        }
        // Reject leading zeros ("slot08").
        if (name.Length != 4 + n.ToString(CultureInfo.InvariantCulture).Length)
        {
            return -1;
        }
        return n >= 1 && n <= SlotCount ? n - 1 : -1;
    }

    // Marked = a real item sits on column x row 0 and is equipped.
    public static bool ShouldMark(bool hasItem, bool equipped) => hasItem && equipped;

    // Turn the fill back on for an occupied, unequipped slot whose fill was left off.
    public static bool ShouldRestoreFill(bool fixEnabled, bool hasItem, bool equipped, bool fillEnabled)
        => fixEnabled && hasItem && !equipped && !fillEnabled;

    /// <summary>
    /// Counts below MaxErrorsInARow mean clear the cache and retry; reaching it means disable.
    /// </summary>
    public static ErrorAction OnFrameError(int errorsInARow)
        => errorsInARow >= MaxErrorsInARow ? ErrorAction.Disable : ErrorAction.ResetCache;

    /// <summary>
    /// Trims and ignores case; null, empty or unknown text falls back to Background.
    /// </summary>
    public static TintMode ParseMode(string text)
    {
        switch ((text ?? "").Trim().ToLowerInvariant())
        {
            case "glow":
                return TintMode.Glow;
            case "off":
                return TintMode.Off;
            default:
                return TintMode.Background;
        }
    }

    /// <summary>
    /// Unparseable text falls back to DefaultColor. Alpha is multiplied by the opacity clamped to
    /// 0..1, so "#FF000080" with opacity 0.5 gives A ≈ 0.502 × 0.5 ≈ 0.25.
    /// </summary>
    public static Rgba ParseColor(string text, float opacity)
    {
        if (!TryParseHex(text, out var c))
        {
            TryParseHex(DefaultColor, out c);
        }
        c.A *= Math.Max(0f, Math.Min(1f, opacity));
        return c;
    }

    /// <summary>
    /// Accepts six or eight hex digits, with or without a leading "#". Six digits get an opaque
    /// alpha byte appended: "FF8000" becomes 0xFF8000FF, giving R=1, G≈0.502, B=0, A=1.
    /// AllowHexSpecifier rejects a "0x" prefix and signs.
    /// </summary>
    private static bool TryParseHex(string text, out Rgba c)
    {
        c = default;
        var s = (text ?? "").Trim();
        if (s.StartsWith("#", StringComparison.Ordinal))
        {
            s = s.Substring(1);
        }
        if (s.Length != 6 && s.Length != 8)
        {
            return false;
        }
        if (!uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
        {
            return false;
        }
        if (s.Length == 6)
        {
            v = (v << 8) | 0xFF;
        }
        c = new Rgba(
            ((v >> 24) & 0xFF) / 255f,
            ((v >> 16) & 0xFF) / 255f,
            ((v >> 8) & 0xFF) / 255f,
            (v & 0xFF) / 255f);
        return true;
    }

    // Antialiased coverage of the rounded-rect visible area: 1 inside, 0 outside, 0..1 across the
    // 1px feather. SDF < 0 inside, >= 0 outside.
    public static float RoundedRectCoverage(float px, float py, int size, float inset, float radius)
    {
        var half = size / 2f - inset;
        var qx = Math.Abs(px - size / 2f) - (half - radius);
        var qy = Math.Abs(py - size / 2f) - (half - radius);
        var dist = (float)Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0))
                   + Math.Min(Math.Max(qx, qy), 0) - radius;
        return Math.Max(0f, Math.Min(1f, 0.5f - dist));
    }

    // Coverage mask, bottom-left origin, alpha = pixel coverage.
    public static float[] BuildMask(TintMode mode, int glowWidth)
    {
        const int n = MaskSize;
        var width = Math.Max(1, Math.Min(6, glowWidth));
        var mask = new float[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                var inner = RoundedRectCoverage(x + 0.5f, y + 0.5f, n, SlotInset, CornerRadius);
                var alpha = mode == TintMode.Glow
                    ? Math.Max(0f, RoundedRectCoverage(x + 0.5f, y + 0.5f, n, SlotInset - width, CornerRadius + width) - inner)
                    : mode == TintMode.Off ? 0f : inner;
                mask[y * n + x] = alpha;
            }
        }
        return mask;
    }
}
