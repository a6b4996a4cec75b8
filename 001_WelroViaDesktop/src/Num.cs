using System.Globalization;

namespace WelroVia.Desktop;

/// <summary>
/// Number fields: invariant text, blank for none or zero; parsing accepts
/// a comma as the decimal mark.
/// </summary>
internal static class Num
{
    public static string Text(double? v)
    {
        // Zero shows blank, so 0 round-trips through Parse as null.
        if (!v.HasValue || v.Value == 0) return string.Empty;
        // For example, 1.23456 shows as 1.235.
        return v.Value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static double? Parse(string? s)
    {
        // "1,5" parses as 1.5, but "1,234.5" becomes "1.234.5" and yields null.
        if (!double.TryParse((s ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                             CultureInfo.InvariantCulture, out var d))
            return null;
        return d;
    }
}
