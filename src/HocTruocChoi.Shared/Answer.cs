using System.Globalization;
using System.Numerics;

namespace HocTruocChoi.Shared;

// Học sinh gõ đáp án theo nhiều kiểu, nên chuẩn hoá thành tập các giá trị có thể hiểu được.
public static class Answer
{
    /// <summary>
    /// Returns every distinct value the text could mean, with the sign applied. The list is empty
    /// for blank text, text over 40 characters, or text that cannot be read as a number.
    /// </summary>
    public static List<Frac> Interpretations(string input)
    {
        var res = new List<Frac>();
        if (string.IsNullOrWhiteSpace(input) || input.Length > 40)
        {
            return res;
        }

        // Chuẩn hoá dấu trừ Unicode và khoảng trắng không ngắt; cho phép
        // khoảng trắng giữa dấu trừ và số ("- 171")
        var t = input.Trim().Replace('−', '-').Replace('\u00A0', ' ').Replace('\u202F', ' ');
        var neg = t.StartsWith('-');
        if (neg)
        {
            t = t[1..].Trim();
        }
        void Add(Frac f)
        {
            var v = neg ? -f : f;
            // Prevents duplicates when the Vietnamese and English readings agree, as in "12" or
            // "1,5".
            if (!res.Contains(v))
            {
                res.Add(v);
            }
        }

        try
        {
            if (t.Contains('/'))
            {
                // "a/b" alone is a fraction. "n a/b" is a mixed number read as n + a/b, so "2 1/2"
                // is 5/2. Any other spacing gives no value.
                var toks = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (toks.Length == 1)
                {
                    Add(ParseFraction(toks[0]));
                }
                else if (toks.Length == 2 && IsInt(toks[0]))
                {
                    Add(Frac.Of(long.Parse(toks[0])) + ParseFraction(toks[1]));
                }
                return res;
            }

            var noSpaces = t.Replace(" ", "");
            if (noSpaces.Length == 0)
            {
                return res;
            }

            // Ký tự lạ như "32 jdjj" thì không hợp lệ
            foreach (var c in noSpaces)
            {
                if (!char.IsAsciiDigit(c) && c != ',' && c != '.')
                {
                    return res;
                }
            }
            // Kiểu VN: chấm nhóm ngàn 25.000.000, phẩy thập phân
            if (noSpaces.Count(c => c == ',') <= 1 && TryDec(noSpaces.Replace(".", "").Replace(',', '.'), out var vi) && IsGroupedOk(noSpaces, '.'))
            {
                Add(vi);
            }
            // English reading: one dot as the decimal mark and no comma. So "7.5" is 7.5, and
            // "1.234" gives both 1.234 and, from the Vietnamese reading, 1234.
            if (noSpaces.Count(c => c == '.') <= 1 && !noSpaces.Contains(',') && TryDec(noSpaces, out var en))
            {
                Add(en);
            }
        }
        catch (Exception ex) when (ex is MathError || ex is FormatException || ex is OverflowException)
        {
            // Nhập vào không phải số thì không hợp lệ
        }

        return res;
    }

    // Một học sinh trẻ nhập 2 cách mà vẫn đúng là chuyện bình thường
    public static bool Matches(string input, Frac expected)
    {
        return Interpretations(input).Contains(expected);
    }

    static bool IsInt(string p)
    {
        // Giới hạn độ dài để không tràn long
        return p.Length > 0 && p.Length < 10 && p.All(char.IsAsciiDigit);
    }

    static Frac ParseFraction(string p)
    {
        var parts = p.Split('/');
        if (parts.Length != 2 || !IsInt(parts[0]) || !IsInt(parts[1]))
        {
            throw new FormatException();
        }

        return new(long.Parse(parts[0]), long.Parse(parts[1]));
    }

    static bool IsGroupedOk(string s, char sep)
    {
        if (!s.Contains(sep))
        {
            return true;
        }

        // The first group must have 1–3 digits and every later group exactly 3. So "7.0000" fails
        // and only the English reading of it remains.
        var parts = s.Split(',')[0].Split(sep); // "7.0000" không phải nhóm ngàn VN, chỉ còn cách hiểu chấm thập phân
        int head = parts[0].Length;
        if (head > 3 || head == 0)
        {
            return false;
        }

        return parts.Skip(1).All(g => g.Length == 3);
    }

    static bool TryDec(string s, out Frac f)
    {
        f = default;
        if (s.Length == 0 || s[0] == '.' || s[^1] == '.')
        {
            return false;
        }
        var parts = s.Split('.');
        if (parts.Length > 2 || parts.Any(x => x.Length == 0 || !x.All(char.IsAsciiDigit)))
        {
            return false;
        }
        // The length cap keeps the BigInteger small and the power of ten bounded.
        if (s.Length > 25)
        {
            return false;
        }
        var dec = parts.Length == 2 ? parts[1] : "";
        f = new Frac(BigInteger.Parse(parts[0] + dec, CultureInfo.InvariantCulture), BigInteger.Pow(10, dec.Length));
        return true;
    }
}
