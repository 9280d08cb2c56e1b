/*
 * Evaluates arithmetic text exactly, using Frac, a BigInteger rational kept in lowest terms with a
 * positive denominator, so decimals never lose precision. A recursive-descent parser handles one
 * precedence level per method: sums, products, unary signs, then parentheses, functions and
 * numbers. Failures surface as MathError, which TryEval turns into false. Frac also formats
 * results in Vietnamese notation, with space-grouped thousands and a decimal comma.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace HocTruocChoi.Shared;

// Phân số dùng BigInteger.
public readonly struct Frac : IEquatable<Frac>, IComparable<Frac>
{
    public readonly BigInteger Num, Den;

    /// <summary>
    /// Gives each value a single form: the sign moves to the numerator, then both parts are divided
    /// by the gcd. Example: (6, −4) becomes (−6, 4), and gcd 2 gives −3/2. (0, 7) has gcd 7 and
    /// becomes 0/1.
    /// </summary>
    public Frac(BigInteger num, BigInteger den)
    {
        if (den.IsZero) throw new MathError("Chia cho 0");
        if (den.Sign < 0) { num = -num; den = -den; }
        var g = BigInteger.GreatestCommonDivisor(BigInteger.Abs(num), den);
        if (!g.IsZero && !g.IsOne) { num /= g; den /= g; }
        Num = num;
        Den = den;
    }

    public static Frac Of(long n) => new(n, 1);

    public bool IsInteger => Den.IsOne;

    public static Frac operator +(Frac a, Frac b) => new(a.Num * b.Den + b.Num * a.Den, a.Den * b.Den);
    public static Frac operator -(Frac a, Frac b) => new(a.Num * b.Den - b.Num * a.Den, a.Den * b.Den);
    public static Frac operator *(Frac a, Frac b) => new(a.Num * b.Num, a.Den * b.Den);
    /// <summary>
    /// A negative divisor produces a negative denominator, which the constructor flips: 1/2 ÷
    /// (−3/4) gives 4/−6, which becomes −2/3.
    /// </summary>
    public static Frac operator /(Frac a, Frac b) => b.Num.IsZero ? throw new MathError("Chia cho 0") : new(a.Num * b.Den, a.Den * b.Num);
    public static Frac operator -(Frac a) => new(-a.Num, a.Den);

    /// <summary>
    /// Comparing fields equals comparing values only because the constructor keeps every value
    /// reduced with a positive denominator.
    /// </summary>
    public bool Equals(Frac o) => Num == o.Num && Den == o.Den;
    public override bool Equals(object? obj) => obj is Frac f && Equals(f);
    public override int GetHashCode() => HashCode.Combine(Num, Den);
    public static bool operator ==(Frac a, Frac b) => a.Equals(b);
    public static bool operator !=(Frac a, Frac b) => !a.Equals(b);
    public int CompareTo(Frac o) => (Num * o.Den).CompareTo(o.Num * Den);

    // Làm tròn đến 0..6 chữ số thập phân, nửa lên, đúng với toán: round(78.4569445, 4) = 78.4569
    public Frac Round(int digits)
    {
        if (digits < 0 || digits > 6)
        {
            throw new MathError("round: số chữ số không hợp lệ");
        }

        var k = BigInteger.Pow(10, digits);
        // Cộng nửa đơn vị theo dấu, cả số âm, rồi chia nguyên (cắt về 0)
        var v = Num * k * 2 + (Num.Sign >= 0 ? Den : -Den);
        // v/(2·Den) equals value·k ± ½ truncated toward zero, so halves round away from zero.
        // Example: round(78.4569445, 4) gives 784569.445 + 0.5 = 784569.945, which truncates to
        // 784569, so the result is 78.4569. For −2.5 with 0 digits: v = −12, and −12/4 = −3.
        return new(v / (Den * 2), k);
    }

    // Số chữ số thập phân gọn, hoặc -1 nếu vô hạn tuần hoàn
    public int TerminatingDigits()
    {
        // A reduced fraction terminates only when its denominator is 2^a·5^b, and it then needs
        // max(a, b) decimals. Example: 40 = 2³·5, so 3/40 needs 3 decimals (0,075). For 1/3 a
        // factor 3 remains, so the result is −1.
        var d = Den;
        var a = 0;
        var b = 0;
        while (d % 2 == 0)
        {
            d /= 2;
            a++;
        }
        while (d % 5 == 0)
        {
            d /= 5;
            b++;
        }
        return d.IsOne ? Math.Max(a, b) : -1;
    }

    // "25 000 000" / "250,5" - luôn dấu phẩy thập phân, phần nguyên trên 4 chữ số thì nhóm 3 bằng dấu cách
    public string ToVi()
    {
        var digits = TerminatingDigits();
        if (digits < 0)
        {
            return Num + "/" + Den;
        }

        var neg = Num.Sign < 0;
        // The division is exact because the value terminates. Padding to digits+1 keeps at least
        // one integer digit: 1/20 has 2 digits and scales to "5", which pads to "005" and gives
        // "0,05".
        var scaled = (BigInteger.Abs(Num) * BigInteger.Pow(10, digits) / Den).ToString(CultureInfo.InvariantCulture).PadLeft(digits + 1, '0');
        var intPart = scaled[..^digits];
        var decPart = scaled[^digits..];
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < intPart.Length; i++)
        {
            // A space goes before each group of three digits, counted from the right, but only
            // when the integer part has more than four digits: 25000000 becomes "25 000 000",
            // while 1234 stays "1234".
            if (i > 0 && (intPart.Length - i) % 3 == 0 && intPart.Length > 4)
            {
                sb.Append(' ');
            }
            sb.Append(intPart[i]);
        }
        var s = sb + (digits > 0 ? "," + decPart : "");
        return neg ? "-" + s : s;
    }

    public string ToFracVi()
    {
        return Den.IsOne ? ToVi() : $"{Num}/{Den}";
    }

    // Nếu đề bài gõ kiểu phân số (a/b+c/d hoặc có chữ "phân số") thì đáp án trên
    // bảng phải giữ dạng phân số, không quy sang thập phân.
    public static bool FracStyle(string text)
    {
        // Matches the phrase case-insensitively, or two fractions joined by + - − – × x * or :,
        // for example "1/2 + 3/4". A lone "3/4" does not match.
        return text.Contains("phân số", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text, @"\d+\s*/\s*\d+\s*[+\-−–×x*:]\s*\d+\s*/\s*\d+");
    }

    public override string ToString() => ToVi();
}

public sealed class MathError(string msg) : Exception(msg);

// Biểu thức do AI sinh dùng cú pháp đơn giản:
//   ( ) + - * x : / max min round
// Tính đúng thứ tự, dấu chấm hoặc dấu phẩy là dấu thập phân, tham số hàm ngăn bằng ; hoặc ,.
// Số thập phân đổi sang phân số trước, nên không mất độ chính xác.
public static class Expr
{
    /// <summary>
    /// Only whitespace may follow the top-level sum. For "2 3", the parser reads 2, stops before
    /// the 3 and throws with position 2.
    /// </summary>
    public static Frac Eval(string expr)
    {
        if (string.IsNullOrWhiteSpace(expr) || expr.Length > 300) throw new MathError("Biểu thức rỗng hoặc quá dài");
        var p = new Parser(expr);
        var r = p.ParseSum();
        p.SkipWs();
        return p.End ? r : throw new MathError("Ký tự thừa ở vị trí " + p.Pos);
    }

    public static bool TryEval(string expr, out Frac value)
    {
        try { value = Eval(expr); return true; }
        catch (MathError) { value = default; return false; }
    }

    /// <summary>
    /// A one-shot cursor: every level advances the shared Pos, so each Parser instance evaluates
    /// exactly one expression.
    /// </summary>
    sealed class Parser
    {
        private string text;
        public int Pos;

        public Parser(string s)
        {
            this.text = s;
        }

        public bool End => Pos >= text.Length;

        private char Cur => Pos < text.Length ? text[Pos] : '\0';

        public void SkipWs()
        {
            while (!End && char.IsWhiteSpace(Cur))
            {
                Pos++;
            }
        }

        public Frac ParseSum()
        {
            var v = ParseProduct();
            while (true)
            {
                SkipWs();
                if (Cur == '+') { Pos++; v += ParseProduct(); }
                else if (Cur == '-' || Cur == '−') { Pos++; v -= ParseProduct(); }
                else break;
            }
            return v;
        }

        private int _depth;

        private Frac ParseProduct()
        {
            var v = ParseUnary();
            while (true)
            {
                SkipWs();
                // The letter x means multiplication, so "2x3" = 6. Division is exact and
                // left-associative: "8:2:2" = 2.
                if (Cur is '*' or 'x' or '×')
                {
                    Pos++;
                    v *= ParseUnary();
                }
                else if (Cur is '/' or ':' or '÷')
                {
                    Pos++;
                    v /= ParseUnary();
                }
                else
                {
                    break;
                }
            }
            return v;
        }

        /// <summary>
        /// Unary signs bind tighter than * and / and stack through recursion: "--3" = 3 and "-2*3"
        /// = −6.
        /// </summary>
        private Frac ParseUnary()
        {
            SkipWs();
            if (Cur == '-' || Cur == '−')
            {
                Pos++;
                return -ParseUnary();
            }
            return Cur == '+' ? (Pos++, ParseUnary()).Item2 : ParseAtom();
        }

        private Frac ParseAtom()
        {
            SkipWs();
            // Giới hạn độ sâu: biểu thức do máy sinh không bao giờ lồng sâu, đầu vào thù
            // nghịch "((((...1)))" phải bị từ chối chứ không được đòi stack (tự sụp server)
            if (++_depth > 40)
            {
                throw new MathError("Biểu thức lồng quá sâu");
            }
            // The finally decrement runs both on return and on throw, so _depth counts only the
            // atoms still open, that is, parentheses and function calls nested inside each other.
            try
            {
                if (Cur == '(')
                {
                    Pos++;
                    var v = ParseSum();
                    SkipWs();
                    if (Cur != ')') throw new MathError("Thiếu dấu )");
                    Pos++;
                    return v;
                }
                if (char.IsLetter(Cur))
                {
                    var s = Pos;
                    while (!End && char.IsLetter(Cur)) Pos++;
                    var name = text[s..Pos].ToLowerInvariant();
                    SkipWs();
                    if (Cur != '(') throw new MathError($"Không hiểu '{name}'");
                    Pos++;
                    var args = new List<Frac> { ParseSum() };
                    SkipWs();
                    // A comma followed directly by a digit is taken by ParseNumber as a decimal
                    // comma, so "max(1,5)" is a single argument 1,5. Both "max(1; 5)" and "max(1,
                    // 5)" give two arguments.
                    while (Cur == ';' || Cur == ',')
                    {
                        Pos++;
                        args.Add(ParseSum());
                        SkipWs();
                        if (args.Count > 20) throw new MathError("Quá nhiều tham số");
                    }
                    if (Cur != ')') throw new MathError("Thiếu dấu )");
                    Pos++;
                    // round needs exactly two arguments, the second an integer. That count is
                    // clamped to −1..7 before the int cast, so huge counts cannot overflow and
                    // out-of-range counts throw inside Round. A round call that fails these checks
                    // falls to the unsupported-function error.
                    return name switch
                    {
                        "max" => args.Max(),
                        "min" => args.Min(),
                        "round" when args.Count == 2 && args[1].IsInteger => args[0].Round((int)BigInteger.Min(BigInteger.Max(args[1].Num, -1), 7)),
                        _ => throw new MathError("Hàm không hỗ trợ: " + name),
                    };
                }
                return ParseNumber();
            }
            finally
            {
                _depth--;
            }
        }

        private Frac ParseNumber()
        {
            SkipWs();
            var s = Pos;
            while (!End && char.IsAsciiDigit(Cur))
            {
                Pos++;
            }
            if (Pos == s) throw new MathError($"Cần một số ở vị trí {Pos}");
            var whole = text[s..Pos];
            var frac = "";
            // The separator is consumed only when a digit follows it, so "3." leaves the dot
            // unread and Eval reports it as an extra character.
            if ((Cur == '.' || Cur == ',') && Pos + 1 < text.Length && char.IsAsciiDigit(text[Pos + 1]))
            {
                Pos++;
                var s2 = Pos;
                while (!End && char.IsAsciiDigit(Cur))
                {
                    Pos++;
                }
                frac = text[s2..Pos];
            }
            if (whole.Length + frac.Length > 30) throw new MathError("Số quá dài");
            // "12,5" becomes 125/10, which reduces to 25/2.
            return new(BigInteger.Parse(whole + frac, CultureInfo.InvariantCulture), BigInteger.Pow(10, frac.Length));
        }
    }
}
