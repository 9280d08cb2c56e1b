using System.Text.RegularExpressions;

namespace HocTruocChoi;

// Những API mà mã dùng nhưng net48 không có; được link vào mọi project.
internal static class Polyfills
{
    [ThreadStatic] static Random? _rnd;
    static int _seed = Environment.TickCount;

    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
    }

    extension(Random)
    {
        // Mỗi luồng một Random riêng, nên an toàn khi nhiều luồng cùng dùng.
        public static Random Shared => _rnd ??= new Random(Interlocked.Increment(ref _seed));
    }

    extension(Math)
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> src) => src.OrderBy(x => x);
    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;
    public static string[] Split(this string s, char c, StringSplitOptions o) => s.Split([c], o);
    public static bool Contains(this string s, string v, StringComparison cmp) => s.IndexOf(v, cmp) >= 0;
    public static IEnumerable<TOut> Select<TOut>(this MatchCollection m, Func<Match, TOut> f) => m.Cast<Match>().Select(f);
}
