using System.Text.RegularExpressions;

namespace HocTruocChoi.Shared;

public sealed record SectionSpec(
    string Key,       // mc | calc | fill | word
    string Kind,      // choice | number | word — loại câu trong mục
    int Count,
    double Points,    // điểm mỗi câu
    string Title,
    string Note);

/// <summary>
/// Cấu trúc bài kiểm tra: đủ mọi dạng câu, xếp thành từng mục.
/// Thang 10 điểm, 12 câu: 4 câu trắc nghiệm 0,5đ; 4 câu Tính 0,5đ; 2 câu Bài 2 1đ;
/// 2 câu giải toán 2đ (được điểm một phần nếu có phép tính đúng).
/// Mốc đạt do phụ huynh đặt theo số câu, đổi ra thang 10.
/// </summary>
public static class TestPaper
{
    /// <summary>Lớp 1 không kiểm tra.</summary>
    public static bool UsesTest(int grade) => grade >= 2;

    public static readonly SectionSpec[] Blueprint =
    [
        new("mc",   "choice", 4, 0.5, "Phần I. Trắc nghiệm", "Chọn chữ đặt trước câu trả lời đúng."),
        new("calc", "number", 4, 0.5, "Bài 1. Tính", "Con tính ra giấy nháp rồi ghi kết quả."),
        new("fill", "number", 2, 1, "Bài 2.", "Ghi kết quả vào ô trống."),
        new("word", "word", 2, 2, "Giải bài toán", "Ghi lời giải, phép tính và đáp số."),
    ];

    public const double MaxPoints = 10;
    public static SectionSpec Spec(string key) => Blueprint.First(b => b.Key == key);

    /// <summary>Điểm đạt, đổi từ số câu phụ huynh đặt ra thang 10.</summary>
    public static double PassPoints(ChildProfile p) =>
        Math.Round(p.PassScore * MaxPoints / Math.Max(1, p.QuestionCount) * 4) / 4;

    /// <summary>
    /// Ghép bài theo từng mục: mỗi mục nhận tối đa một câu ôn, rồi tới câu mới;
    /// còn thiếu thì lấy từ nguồn dự phòng, và nới điều kiện đồng dạng nếu vẫn chưa đủ.
    /// Câu trong mỗi mục được xáo thứ tự.
    /// </summary>
    public static List<Question> Assemble(
        IEnumerable<Question> review, IEnumerable<Question> fresh,
        Func<string, int, List<Question>> backup)
    {
        var reviews = review.ToList();
        var news = fresh.ToList();
        var all = new List<Question>();
        foreach (var spec in Blueprint)
        {
            var part = new List<Question>();
            void Take(IEnumerable<Question> src, int cap, bool strict = true)
            {
                foreach (var q in src)
                {
                    if (part.Count >= spec.Count) break;
                    // Cap counts only accepted questions, so a review list with many unsuitable
                    // entries still yields at most one.
                    if (cap <= 0) return;
                    if (SectionOf(q) != spec.Key) continue;
                    if (q.Validate() != null) continue;
                    // Duplicate check covers every section already built plus this one, so a text
                    // never appears twice in the paper.
                    if (all.Concat(part).Any(x => x.Text == q.Text)) continue;
                    // Offline questions of one kind are capped per section: one for word problems,
                    // two elsewhere. Kind is judged by the first 14 characters of the text.
                    if (strict && q.Source == "offline" &&
                        SameKind(part, q) >= (spec.Key == "word" ? 1 : 2)) continue;
                    part.Add(q);
                    cap--;
                }
            }
            // Mỗi mục lấy một câu ôn, rồi câu mới; nguồn dự phòng chỉ bù phần còn thiếu.
            Take(reviews, 1);
            Take(news, spec.Count);
            if (part.Count < spec.Count)
            {
                // The extra two allow for backup questions that fail validation, repeat an earlier
                // text or are rejected as too similar.
                var add = backup(spec.Key, spec.Count - part.Count + 2);
                Take(add, spec.Count);
                // Second pass over the same backup list drops the same-kind limit, so a short
                // section is filled with look-alike offline questions rather than left incomplete.
                if (part.Count < spec.Count) Take(add, spec.Count, false);
            }
            // Section and points are written onto the question objects themselves, which the
            // caller's lists also hold.
            foreach (var q in part) { q.Section = spec.Key; q.Points = spec.Points; }
            all.AddRange(part.OrderBy(_ => Random.Shared.Next()));
        }
        return all;
    }

    /// <summary>
    /// Hai đề coi là trùng nếu giống nhau khi bỏ dấu câu, khoảng trắng và chữ hoa,
    /// hoặc có cùng một bộ số.
    /// </summary>
    public static bool SameProblem(string a, string b)
    {
        static string Norm(string t) =>
            new string(t.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        static string NumList(string t) =>
            string.Join("|", Nums.Matches(t).Select(m => m.Value.Replace('.', ','))
                                 .Order());
        if (Norm(a) == Norm(b)) return true;
        // Cũng một bộ số thì cùng bài
        var n = NumList(a);
        // A text with no numbers never matches on numbers alone, otherwise every wordless pair
        // would count as the same.
        return n.Length > 0 && n == NumList(b);
    }
    // Số nguyên hoặc số thập phân (dấu chấm hay dấu phẩy).
    private static readonly Regex Nums =
        new(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    public static bool SameProblem(Question a, Question b) =>
        SameProblem(a.Text, b.Text) ||
        // Hoặc hai biểu thức cho cùng một giá trị.
        (Expr.TryEval(a.Expr, out var x) && Expr.TryEval(b.Expr, out var y) && x == y);

    // Cùng dạng: 14 ký tự đầu của đề giống nhau.
    private static string Head(string t) => t.Length <= 14 ? t : t[..14];
    internal static int SameKind(IEnumerable<Question> list, Question q) =>
        list.Count(x => Head(x.Text) == Head(q.Text));

    /// <summary>Mục của câu; câu không ghi mục thì suy ra từ Kind.</summary>
    public static string SectionOf(Question q) =>
        q.Section is "mc" or "calc" or "fill" or "word" ? q.Section :
        q.Kind == "choice" ? "mc" : q.Kind == "word" ? "word" : "fill";

    /// <summary>Bài chia theo mục, có tên và chỉ số câu, để hiển thị.</summary>
    public static object View(List<Question> qs)
    {
        int n = 0; var sections = new List<object>();
        foreach (var spec in Blueprint)
        {
            var part = qs.Where(q => q.Section == spec.Key).ToList();
            if (part.Count == 0) continue;
            // Mỗi bài giải toán là một mục riêng "Bài n".
            if (spec.Key == "word")
                foreach (var q in part)
                    sections.Add(new { key = spec.Key, title = $"Bài {++n}", note = spec.Note,
                        points = q.Points, items = new[] { Item(q, -1, false) } });
            else
                sections.Add(new
                {
                    key = spec.Key,
                    // Mục trắc nghiệm giữ tên trong spec; các mục khác đánh số "Bài n".
                    title = spec.Key == "mc" ? spec.Title :
                        $"Bài {++n}. {spec.Title[(spec.Title.IndexOf('.') + 1)..].Trim()}".TrimEnd('.', ' '),
                    note = spec.Note,
                    points = part.Sum(i => i.Points),
                    items = part.Select((q, i) => Item(q, i, spec.Key != "mc")).ToArray(),
                });
        }
        return new { max = MaxPoints, sections };
    }

    private static object Item(Question q, int i, bool letter) => new
    {
        id = q.Id, kind = q.Kind, text = q.Text, unit = q.Unit, points = q.Points,
        lesson = q.Lesson,
        choices = q.Kind == "choice" ? q.Choices : new List<string>(),
        letter = i < 0 ? "" : letter ? $"{(char)('a' + i)})" : $"Câu {i + 1}.",
    };

    /// <summary>Kết quả chấm một câu.</summary>
    public sealed record Mark(double Earned, bool Full, string Given, string Note);

    public static Mark Grade(Question q, TestAnswer a)
    {
        // A missing answer grades as blank instead of throwing.
        a ??= new TestAnswer();
        if (q.Kind == "choice")
        {
            var ok = int.TryParse(a.Value, out var c) && c == q.Correct;
            // Letter only for an in-range index; the string supports at most five choices.
            var given = int.TryParse(a.Value, out var g) && g >= 0 && g < q.Choices.Count
                ? $"{"ABCDE"[g]}. {q.Choices[g]}" : "";
            return new Mark(ok ? q.Points : 0, ok, given, "");
        }
        if (q.Kind == "number")
        {
            var ok = q.Check(a.Value);
            return new Mark(ok ? q.Points : 0, ok, (a.Value ?? "").Trim(), "");
        }
        return GradeWord(q, a);
    }

    // Đủ điểm khi đáp số đúng và có phép tính ra đáp số; đáp số đúng mà thiếu phép
    // tính được nửa điểm; sai đáp số thì được phần theo các bước tính đúng (tối đa 3/4).
    private static Mark GradeWord(Question q, TestAnswer a)
    {
        var truth = q.Value();
        var expected = q.Steps.Select(s => Expr.Eval(s.Expr)).ToList();
        var found = new List<Frac>();
        int bad = 0;
        foreach (var row in a.Lines)
        {
            if (string.IsNullOrWhiteSpace(row.Calc)) continue;
            if (Kid.TryCalc(row.Calc, out var calc)) found.Add(calc);
            else bad++;
        }
        bool correct = Answer.Matches(a.Value, truth);
        // Full credit needs a written calculation whose value equals the answer, not just the
        // right number in the answer box.
        bool sawCalc = found.Contains(truth);
        double earned = q.Points;
        string note;
        if (correct && sawCalc) note = "";
        else if (correct)
        {
            earned = q.Points / 2;
            note = "Con có đáp số đúng nhưng chưa ghi phép tính đúng.";
        }
        else
        {
            // Intermediate steps count by value; the last step is replaced by whether the true
            // answer appears anywhere in the working. With 3 steps, 2 matched and 2-point
            // questions, r = 2 gives 2 × 0.75 × 2/3 = 1.
            var r = expected.Take(expected.Count - 1).Count(found.Contains)
                  + (found.Contains(truth) ? 1 : 0);
            // A question with no steps makes expected.Count zero here.
            earned = q.Points * 0.75 * r / expected.Count;
            note = r > 0 ? "Con làm đúng một phần." : "";
            // Overrides the partial-credit note because a correct final calculation with a wrong
            // written answer is the more useful hint.
            if (found.Contains(truth)) note = "Con tính đúng nhưng ghi đáp số chưa đúng.";
        }
        // Unreadable calculations are mentioned only when no other note was set.
        if (bad > 0 && note.Length == 0) note = "Có phép tính chưa đúng.";
        // Rounded to the nearest quarter point; 1.1 becomes 1 and 0.375 becomes 0.5.
        earned = Math.Round(earned * 4) / 4;

        var text = string.Join("\n", from l in a.Lines
                                     where !string.IsNullOrWhiteSpace(l.Text) || !string.IsNullOrWhiteSpace(l.Calc)
                                     select (l.Text?.Trim() + " " + l.Calc?.Trim()).Trim());
        text = (text.Length > 0 ? text + "\n" : "") + "Đáp số: " + (a.Value ?? "").Trim();
        return new Mark(earned, earned >= q.Points, text, note);
    }

    /// <summary>Cắt bớt câu trả lời quá dài: đáp số 40 ký tự, tối đa 6 dòng lời giải.</summary>
    public static TestAnswer Clean(TestAnswer a)
    {
        a ??= new TestAnswer();
        return new TestAnswer
        {
            Value = Clip(a.Value, 40),
            Lines = (a.Lines ?? new()).Where(l => l != null).Take(6)
                .Select(l => new WordLine { Text = Clip(l.Text, 150), Calc = Clip(l.Calc, 80) }).ToList()
        };
    }
    /// <summary>
    /// Null becomes empty so callers never see null fields.
    /// </summary>
    internal static string Clip(string? s, int n) => s == null || s.Length <= n ? s ?? "" : s[..n];
}

/// <summary>Câu trả lời của con: đáp số và các dòng lời giải.</summary>
public sealed class TestAnswer
{
    public string Value { get; set; } = "";
    public List<WordLine> Lines { get; set; } = new();
}

/// <summary>Một dòng lời giải gồm lời và phép tính.</summary>
public sealed class WordLine
{
    public string Text { get; set; } = "";
    public string Calc { get; set; } = "";
}
