namespace HocTruocChoi.Shared;

// Id mặc định là 12 ký tự hex lấy từ một Guid mới.
public sealed class Question
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Text { get; set; } = "";
    public string Kind { get; set; } = "number";
    public List<string> Choices { get; set; } = [];
    public int Correct { get; set; } = -1;
    public string Unit { get; set; } = "";
    public string Expr { get; set; } = "";
    public int Lesson { get; set; }
    public string Explain { get; set; } = "";
    public string Source { get; set; } = "ai";
    public string Section { get; set; } = "";
    public double Points { get; set; }
    public List<SolveStep> Steps { get; set; } = [];
    public string ReviewOf { get; set; } = "";

    // Trả về lý do câu hỏi không hợp lệ, hoặc null nếu hợp lệ.
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Text) || Text.Length > 600) return "đề trống hoặc quá dài";
        if (Explain.Length > 600) return "giải thích quá dài";
        if (Unit.Length > 20) return "đơn vị quá dài";
        // Requiring a digit rejects empty or digit-free expressions before they are evaluated.
        if (!Expr.Any(char.IsAsciiDigit)) return "thiếu biểu thức";
        if (!HocTruocChoi.Shared.Expr.TryEval(Expr, out var result)) return "biểu thức không tính được";
        if (result.Num.Sign < 0) return "đáp án âm";
        if (Kind == "word")
        {
            // Bài toán có lời văn phải xác minh qua từng bước giải; mỗi bước ra số
            // thập phân gọn và bước cuối phải ra đúng đáp số.
            Choices = [];
            Correct = -1;
            int n = Steps.Count;
            if (n < 1 || n > 5) return "số bước giải không hợp lệ";
            foreach (var s in Steps)
            {
                if (s.Label.Length > 150 || s.Expr.Length > 200) return "bước giải quá dài";
                if (!HocTruocChoi.Shared.Expr.TryEval(s.Expr, out var v)) return "bước giải không tính được";
                // Each step must evaluate to a decimal with at most 4 places. n is reused for this
                // because the step count has already been checked.
                n = v.TerminatingDigits();
                if (n < 0 || n > 4) return "bước giải không ra số thập phân gọn";
            }
            var last = Steps[^1];
            // Every step has already passed TryEval above, so this Eval cannot throw.
            if (HocTruocChoi.Shared.Expr.Eval(last.Expr) != result) return "bước cuối khác đáp số";
            n = result.TerminatingDigits();
            if (n < 0 || n > 4) return "đáp án không phải số thập phân gọn";
            return null;
        }
        else
        {
            Steps = [];
        }

        if (Kind == "choice")
        {
            var n = Choices.Count;
            if (n < 2 || n > 5) return "số lựa chọn không hợp lệ";
            if (Correct < 0 || Correct >= Choices.Count) return "chỉ số đáp án sai";
            if (Choices.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > 60)) return "lựa chọn rỗng/dài";
            // Choices are read the same way as pupil input. Every choice must be a number, the
            // marked choice must match the computed result, and no other choice may match it. This
            // stops "0,5" and "1/2" from both counting as correct.
            var interpretations = Choices.Select(Answer.Interpretations).ToList();
            if (interpretations.Any(v => v.Count == 0)) return "có lựa chọn không phải số";
            // Đáp án đánh dấu phải khớp kết quả tính
            if (!interpretations[Correct].Contains(result))
            {
                return $"đáp án đánh dấu ({Choices[Correct]}) khác kết quả tính ({result})";
            }

            for (var i = 0; i < interpretations.Count; i++)
            {
                if (i != Correct && interpretations[i].Contains(result))
                {
                    return "có hai lựa chọn cùng đúng";
                }
            }
            // Exact text duplicates are also rejected, although the check above already catches
            // duplicates that share the correct value.
            if (Choices.Distinct().Count() != Choices.Count) return "lựa chọn trùng nhau";
        }
        else if (Kind == "number")
        {
            Choices = [];
            Correct = -1;
            // Đáp số phải là số thập phân gọn (tối đa 4 chữ số thập phân); phân số
            // vô hạn tuần hoàn chỉ được nhận khi mẫu không quá 100 và đề có dấu /.
            var digits = result.TerminatingDigits();
            // Repeating fractions are allowed only with a denominator of at most 100 and a '/' in
            // the question text. For example, 1/3 passes with "1/3 + ..." but fails for "1 : 3".
            if (digits > 4 || (digits < 0 && (result.Den > 100 || !Text.Contains('/'))))
            {
                return "đáp án không phải số gọn";
            }
        }
        else
        {
            return "loại câu không hợp lệ";
        }

        return null;
    }

    public Frac Value() => HocTruocChoi.Shared.Expr.Eval(Expr);

    public string CorrectText()
    {
        // Choice questions show the marked choice's text. Other questions evaluate Expr, which
        // throws if the expression is invalid, so call this only after Validate has passed.
        return Kind == "choice" && Correct >= 0 && Correct < Choices.Count
            ? Choices[Correct]
            : (Kind == "number" && Frac.FracStyle(Text) ? Value().ToFracVi() : Value().ToVi()) + (Unit.Length > 0 ? " " + Unit : "");
    }

    // Máy chấm quyết định trên giá trị: quy về phân số để "3/4" với "0.75" đều đúng
    public bool Check(string input)
    {
        if (Kind == "choice")
        {
            // A choice answer is the index of the choice as a number, not the choice text.
            return int.TryParse(input, out int i) && i == Correct;
        }

        return Answer.Matches(input, Value());
    }

    /// <summary>
    /// The view leaves out Expr, Correct, Explain and Steps, so sending it does not reveal the
    /// answer.
    /// </summary>
    public QuestionView ToView(int index, int total)
    {
        return new QuestionView
        {
            Id = Id,
            Index = index,
            Total = total,
            Text = Text,
            Kind = Kind,
            Choices = Kind == "choice" ? [.. Choices] : [],
            Unit = Unit,
            Lesson = Lesson,
            Points = Points,
        };
    }

    // Mỗi bước: "nhãn: biểu thức = kết quả", ví dụ "3/4 x 7/10 = 0,525"
    public List<string> Solution()
    {
        return Steps.Select(s => (s.Label.Length > 0 ? s.Label + ": " : "") + Kid.Pretty(s.Expr) + " = " + HocTruocChoi.Shared.Expr.Eval(s.Expr).ToVi()).ToList();
    }
}
