using HocTruocChoi.Shared;

namespace HocTruocChoi.Tests;

public sealed class SharedTests
{
    /// <summary>
    /// The working is 3 + 4,5 = 7,5, then 7,5 : 3 = 2,5. The last step's expression must equal
    /// Expr, or validation fails.
    /// </summary>
    static Question Word() => new()
    {
        Kind = "word", Text = "Hai túi có 3 kg và 4,5 kg. Chia đều vào 3 hộp, mỗi hộp bao nhiêu?", Unit = "kg", Expr = "(3+4.5)/3", Points = 2,
        Steps = [new() { Label = "Cả hai túi", Expr = "3+4.5" }, new() { Label = "Mỗi hộp", Expr = "(3+4.5)/3" }],
    };

    [Fact]
    public void MakingQuestions()
    {
        // Seeded generators keep the questions the same on every run.
        var qs = OfflineQuiz.Make(5, 20, 10, new Random(3));
        Assert.Equal(10, qs.Count);
        Assert.All(qs, q => { Assert.Null(q.Validate()); Assert.Equal("offline", q.Source); });

        var paper = OfflineQuiz.MakeTest(5, 30, new Random(4));
        // Sections must come in blueprint order, each with the blueprint's count and points.
        Assert.Equal(TestPaper.Blueprint.Select(b => (b.Key, b.Count, b.Points)),
            paper.GroupBy(q => q.Section).Select(g => (g.Key, g.Count(), g.First().Points)));
        Assert.All(paper, q => Assert.Null(q.Validate()));
        // All 12 questions of a paper have different texts.
        Assert.Equal(12, paper.Select(q => q.Text).Distinct().Count());

        var missed = paper.Last();
        var review = OfflineQuiz.Similar(5, [new SimilarHint { Key = "k", Lesson = 25, Section = "word", Text = missed.Text }], new Random(5));
        Assert.Equal("k", Assert.Single(review).ReviewOf);
        // A review question must not be the same problem as the one missed.
        Assert.False(TestPaper.SameProblem(review[0].Text, missed.Text));
        var withReview = OfflineQuiz.MakeTest(5, 30, new Random(6), [new SimilarHint { Key = "k", Lesson = 25, Section = "word", Text = missed.Text }]);
        Assert.Single(withReview, q => q.ReviewOf == "k" && q.Section == "word");

        Assert.All(OfflineQuiz.ForSection(5, 40, "mc", 4, new Random(7)), q => Assert.Equal(("mc", "choice"), (q.Section, q.Kind)));
    }

    [Fact]
    public void ReadingAnswers()
    {
        Assert.Equal([Frac.Of(3) / Frac.Of(2)], Answer.Interpretations("1,5"));
        // With one dot group of three digits, both readings are kept: thousands separator first,
        // then decimal point.
        Assert.Equal([Frac.Of(1234), new Frac(1234, 1000)], Answer.Interpretations("1.234"));
        Assert.Equal([Frac.Of(25_000_000)], Answer.Interpretations("25.000.000"));
        // Four digits after the dot cannot be a thousands group, so only the decimal reading
        // remains.
        Assert.Equal([Frac.Of(7)], Answer.Interpretations("7.0000"));
        Assert.True(Answer.Matches("2 1/2", new Frac(5, 2)));
        Assert.True(Answer.Matches("- 3/4", new Frac(-3, 4)));
        Assert.True(Answer.Matches("−171", Frac.Of(-171)));
        Assert.Empty(Answer.Interpretations("32 jdjj"));
        Assert.Empty(Answer.Interpretations("1 2 3/4"));
        Assert.Empty(Answer.Interpretations("3/0"));
        // Input of 41 characters is rejected.
        Assert.Empty(Answer.Interpretations(new string('1', 41)));
        Assert.Empty(Answer.Interpretations("1,2,3"));
    }

    [Fact]
    public void EvaluatingExpressions()
    {
        Assert.Equal(Frac.Of(14), Expr.Eval("2+3*4"));
        Assert.Equal(Frac.Of(20), Expr.Eval("(2+3)x4"));
        // ":" divides and "12,5" is a decimal: 12,5 / 5 − 1 = 3/2.
        Assert.Equal(new Frac(3, 2), Expr.Eval("12,5 : 5 - 1"));
        Assert.Equal(Frac.Of(2), Expr.Eval("max(1, 2)"));
        // A comma inside a call is read as a decimal mark, so this is max of the single value 1,5.
        // Arguments are separated by ";".
        Assert.Equal(new Frac(3, 2), Expr.Eval("max(1,5)"));
        Assert.Equal(Frac.Of(-1), Expr.Eval("min(3; -1; 2)"));
        // 78.4469445 rounded to 2 digits is 78.45, or 7845/100.
        Assert.Equal(new Frac(7845, 100), Expr.Eval("round(78.4469445; 2)"));
        foreach (var bad in new[] { "1/0", "2+", "(1+2", "sqrt(4)", "1 2", new string('(', 50) + "1" + new string(')', 50), "", "round(1.5)" })
            Assert.False(Expr.TryEval(bad, out _), bad);

        // A line only counts when the result written after "=" matches the calculation. Units and
        // a trailing "=" are ignored, and the value is that result.
        Assert.True(Kid.TryCalc("5 × 15 000 = 75 000 đồng", out var v));
        Assert.Equal(Frac.Of(75000), v);
        Assert.True(Kid.TryCalc("(3 + 4,5) : 3 = 2,5 kg =", out v));
        Assert.Equal(new Frac(5, 2), v);
        Assert.False(Kid.TryCalc("75 000 đồng", out _));
        Assert.False(Kid.TryCalc("5 x 3 = 16", out _));

        // Thousands are grouped with spaces only from 25 000 000 here, not at 1000.
        // Non-terminating values stay as fractions.
        Assert.Equal("25 000 000", Frac.Of(25_000_000).ToVi());
        Assert.Equal("1000", Frac.Of(1000).ToVi());
        Assert.Equal("-0,025", new Frac(-1, 40).ToVi());
        Assert.Equal("1/3", new Frac(1, 3).ToVi());
        // −2,5 rounds away from zero, to −3.
        Assert.Equal(new Frac(-3, 1), new Frac(-25, 10).Round(0));
        // Returns −1 when the decimal never ends; 1/40 = 0,025 has 3 digits.
        Assert.Equal(-1, new Frac(1, 3).TerminatingDigits());
        Assert.Equal(3, new Frac(1, 40).TerminatingDigits());
        Assert.Throws<MathError>(() => Frac.Of(1).Round(7));
    }

    [Fact]
    public void CheckingAndShowingQuestions()
    {
        var choice = new Question { Kind = "choice", Text = "Tính: 1/2 + 1/4", Expr = "1/2+1/4", Choices = ["3/4", "1/2", "2/6"], Correct = 0, Explain = "x" };
        Assert.Null(choice.Validate());
        // A choice is checked against its index, not its text.
        Assert.True(choice.Check("0"));
        Assert.False(choice.Check("3/4"));
        Assert.Equal("3/4", choice.CorrectText());
        var view = choice.ToView(2, 10);
        Assert.Equal((2, 10, 3), (view.Index, view.Total, view.Choices.Count));

        // Choices equal in value, like 0,5 and 1/2, are rejected. So is a Correct that points at a
        // wrong value.
        Assert.NotNull(new Question { Kind = "choice", Text = "t", Expr = "1/2", Choices = ["0,5", "1/2"], Correct = 0 }.Validate());
        Assert.NotNull(new Question { Kind = "choice", Text = "t", Expr = "1/2", Choices = ["0,5", "1"], Correct = 1 }.Validate());
        // A division with no terminating answer is rejected, but a sum of fractions with the same
        // kind of answer is accepted. Negative answers and unknown kinds are rejected.
        Assert.NotNull(new Question { Kind = "number", Text = "1 : 3", Expr = "1/3" }.Validate());
        Assert.Null(new Question { Kind = "number", Text = "1/3 + 1/3", Expr = "1/3+1/3" }.Validate());
        Assert.NotNull(new Question { Kind = "number", Text = "t", Expr = "1-2" }.Validate());
        Assert.NotNull(new Question { Kind = "essay", Text = "t", Expr = "1" }.Validate());

        var number = new Question { Kind = "number", Text = "Tính: 3/4 + 1/8", Expr = "3/4+1/8" };
        Assert.Equal("7/8", number.CorrectText());
        Assert.True(number.Check("0,875"));

        var w = Word();
        Assert.Null(w.Validate());
        Assert.Equal("2,5 kg", w.CorrectText());
        Assert.Equal(["Cả hai túi: 3 + 4,5 = 7,5", "Mỗi hộp: (3 + 4,5) : 3 = 2,5"], w.Solution());
        w.Steps[^1].Expr = "3+4.5";
        Assert.Equal("bước cuối khác đáp số", w.Validate());
    }

    [Fact]
    public void GradingATest()
    {
        var mc = new Question { Kind = "choice", Choices = ["1", "2"], Correct = 1, Points = 0.5 };
        // Given shows the choice letter and text. A null answer scores zero.
        Assert.Equal(new TestPaper.Mark(0.5, true, "B. 2", ""), TestPaper.Grade(mc, new TestAnswer { Value = "1" }));
        Assert.Equal(new TestPaper.Mark(0, false, "", ""), TestPaper.Grade(mc, null!));
        var num = new Question { Kind = "number", Text = "t", Expr = "0.75", Points = 1 };
        Assert.True(TestPaper.Grade(num, new TestAnswer { Value = " 3/4 " }).Full);

        var w = Word();
        TestAnswer A(string value, params string[] calcs) => new() { Value = value, Lines = calcs.Select(c => new WordLine { Text = "Ta có", Calc = c }).ToList() };
        var full = TestPaper.Grade(w, A("2,5", "3 + 4,5 = 7,5 kg", "7,5 : 3 = 2,5 kg"));
        Assert.Equal((2.0, true, ""), (full.Earned, full.Full, full.Note));
        Assert.Contains("Đáp số: 2,5", full.Given);
        // An answer with no working earns half of the 2 points. A wrong answer with only the first
        // step right earns 0.75.
        var half = TestPaper.Grade(w, A("2,5"));
        Assert.Equal((1.0, false), (half.Earned, half.Full));
        var part = TestPaper.Grade(w, A("3", "3 + 4,5 = 7,5"));
        Assert.Equal((0.75, "Con làm đúng một phần."), (part.Earned, part.Note));
        Assert.Equal("Con tính đúng nhưng ghi đáp số chưa đúng.", TestPaper.Grade(w, A("3", "7,5 : 3")).Note);
        Assert.Equal((0.0, "Có phép tính chưa đúng."), (TestPaper.Grade(w, A("", "hỏi ?")).Earned, TestPaper.Grade(w, A("", "hỏi ?")).Note));

        // Clean cuts the value to 40 characters and keeps at most 6 lines, turning a null Calc
        // into "".
        var clean = TestPaper.Clean(new TestAnswer { Value = new string('9', 50), Lines = Enumerable.Range(0, 9).Select(_ => new WordLine { Calc = null! }).ToList() });
        Assert.Equal((40, 6, ""), (clean.Value.Length, clean.Lines.Count, clean.Lines[0].Calc));
        Assert.Equal(8, TestPaper.PassPoints(new ChildProfile { PassScore = 8, QuestionCount = 10 }));
        Assert.Equal(6.75, TestPaper.PassPoints(new ChildProfile { PassScore = 2, QuestionCount = 3 }));
        // Case, punctuation, decimal mark and the order of operands do not matter.
        Assert.True(TestPaper.SameProblem("Tính: 2,5 + 3", "tính 3 + 2.5"));
        Assert.False(TestPaper.SameProblem("Tính tổng", "Tính hiệu"));

        // Identical texts are kept once, and the generator fills the paper up to 12.
        var paper = TestPaper.Assemble([w, Word()], [], (sec, n) => OfflineQuiz.ForSection(5, 20, sec, n, new Random(1)));
        Assert.Equal(12, paper.Count);
        Assert.Single(paper, q => q.Text == w.Text);
        var view = System.Text.Json.JsonSerializer.Serialize(TestPaper.View(paper));
        Assert.Contains("\"title\":\"Bài 1. Tính\"", System.Text.RegularExpressions.Regex.Unescape(view));
        // The view leaves out expressions.
        Assert.DoesNotContain("\"expr\"", view);
    }

    [Fact]
    public void SettingsAndCurriculum()
    {
        // Grade 0 becomes 1. Count and pass score are capped at 20, warning minutes drop below
        // unlock minutes (10 → 4), the lesson is capped at 75 and the name at 30 characters.
        var p = new ChildProfile { Grade = 0, QuestionCount = 25, PassScore = 25, UnlockMinutes = 5, WarnMinutes = 10, CurrentLesson = 99, Name = new string('a', 40) }.Normalize();
        Assert.Equal((1, 20, 20, 5, 4, 75, 30), (p.Grade, p.QuestionCount, p.PassScore, p.UnlockMinutes, p.WarnMinutes, p.CurrentLesson, p.Name.Length));
        Assert.Equal(5, Curriculum.ClampGrade(1));
        Assert.Same(Curriculum.Get(5), Curriculum.Get(9));
        var book = Curriculum.Get(5);
        // The current lesson comes twice, then the one before. Later picks stay within lessons
        // 1–9.
        Assert.Equal([10, 10, 9], book.PlanLessons(10, 5, new Random(1)).Take(3));
        Assert.All(book.PlanLessons(10, 5, new Random(1)).Skip(3), l => Assert.InRange(l, 1, 9));
        Assert.Equal([2, 2, 1, 2], book.PlanLessons(2, 4, new Random(1)));
        Assert.Equal("Hỗn số", Toan5.Get(7)!.Title);
        // Lesson 76 is past the last one.
        Assert.Null(Toan5.Get(76));
    }
}
