using System.Text.RegularExpressions;

namespace HocTruocChoi.Shared;

/// <summary>
/// Đọc phép tính con ghi trong ô giải và đổi ra số máy.
///
/// Phép tính có thể đi kèm đơn vị: <c>5 × 15 000 = 75 000 đồng</c>. Chữ bị cắt bỏ,
/// chỉ giữ số, dấu phép tính, ngoặc và dấu =; mọi vế của dấu = phải cùng giá trị.
/// </summary>
public static class Kid
{
    /// <summary>
    /// x counts as a times sign only between digits, brackets or spaces, so letters in unit words
    /// are left for the junk filter.
    /// </summary>
    private static readonly Regex TimesX = new(@"(?<=[\d\)\s])[xX](?=[\s\d\(])", RegexOptions.Compiled);
    /// <summary>
    /// A single space before exactly three trailing digits is a thousands separator; 15 000 becomes
    /// 15000 but 15 0000 stays split.
    /// </summary>
    private static readonly Regex Thousands = new(@"(?<=\d) (?=\d{3}(?!\d))", RegexOptions.Compiled);
    private static readonly Regex Junk = new(@"[^\d\s+\-*/:().,=]", RegexOptions.Compiled);
    private static readonly Regex EmptyParens = new(@"\(\s*\)", RegexOptions.Compiled);

    public static bool TryCalc(string? calc, out Frac value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(calc) || calc.Length > 80) return false;
        var s = calc.Replace('−', '-').Replace('–', '-').Replace('×', '*')
                    .Replace('÷', ':').Replace('·', '*');
        s = TimesX.Replace(s, "*");
        s = Thousands.Replace(s, "");         // 15 000 → 15000, cách nghìn của VN
        s = Junk.Replace(s, " ");             // cắt chữ đơn vị (đồng, km, người…)
        s = EmptyParens.Replace(s, " ");      // bỏ ngoặc rỗng còn lại
        // Requires at least one operator between two numbers, so a bare result like "75 000 đồng"
        // is not taken as working.
        if (!Regex.IsMatch(s, @"\d[\s)]*[+\-*/:][\s(]*\d")) return false;

        var parts = s.Split('=').Select(x => x.Trim()).ToList();
        // Empty sides are dropped, so a trailing "=" or "= =" does not fail the line.
        if (parts.Any(x => x.Length == 0)) parts = parts.Where(x => x.Length > 0).ToList();
        if (parts.Count == 0) return false;

        Frac? result = null;
        foreach (var p in parts)
        {
            // Leading and trailing operators or stray symbols are trimmed off each side, so "=
            // 75000 ." still evaluates.
            var op = Regex.Replace(Regex.Replace(p, @"^[^\d(]+", ""), @"[^\d)]+$", "");
            if (op.Length == 0) continue;
            if (!Expr.TryEval(op, out var v)) return false;
            // Every side must agree; "5 * 3 = 16" is rejected rather than taking either value.
            if (result is { } r) { if (r != v) return false; }
            else result = v;
        }
        if (result is not { } ok) return false;
        value = ok;
        return true;
    }

    /// <summary>Cách đọc phép tính trên màn hình: 12.5 → 12,5 và dấu × : như tiếng Việt.</summary>
    public static string Pretty(string expr) =>
        Regex.Replace(Regex.Replace(expr, @"(?<=\d)\.(?=\d)", ",")
            .Replace("*", " × ").Replace("/", " : ").Replace("+", " + ").Replace("-", " - "),
            @"\s+", " ")
            .Replace("( ", "(").Replace(" )", ")").Trim();
}
