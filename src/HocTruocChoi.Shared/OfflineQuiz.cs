/*
 * Builds Vietnamese grade-5 maths questions offline from random numbers, either as a practice set
 * or as sections of a test. Both paths walk a lesson plan from Curriculum, turn each lesson into a
 * topic, and call a generator for that topic. Each candidate is retried until it validates and its
 * text is new to the list. Every answer is stored as an expression string for Expr to evaluate,
 * and many inputs are drawn as multiples so results divide evenly. Multiple-choice distractors
 * come from alternative expressions, padded with small offsets up to four options, and tests can
 * start with review questions built from SimilarHint entries.
 */
namespace HocTruocChoi.Shared;

public static class OfflineQuiz
{
    /// <summary>
    /// Produces up to count practice questions, one per lesson in the plan. Each lesson gets at
    /// most 20 attempts, and a lesson whose attempts all fail validation or repeat an existing text
    /// adds nothing. So the result can be shorter than count. When rnd is null the shared Random
    /// instance is used.
    /// </summary>
    public static List<Question> Make(int grade, int currentLesson, int count, Random? rnd = null)
    {
        rnd ??= Random.Shared;
        var plan = Curriculum.Get(grade).PlanLessons(currentLesson, count, rnd);
        var list = new List<Question>();
        foreach (var l in plan)
        {
            for (int tries = 0; tries < 20; tries++)
            {
                var q = ForLesson(l, rnd);
                // Lesson and Source are stamped on every attempt, including rejected ones.
                // Deduplication compares only Text, so two questions with identical wording count
                // as duplicates even if their lessons differ.
                q.Lesson = l; q.Source = "offline";
                if (q.Validate() is null && list.All(x => x.Text != q.Text)) { list.Add(q); break; }
            }
        }
        return list;
    }

    /// <summary>
    /// Formats a decimal for display by passing its invariant text through Expr.Eval and ToVi, so
    /// shown numbers go through the same rendering as evaluated answers.
    /// </summary>
    static string D(decimal v) => Expr.Eval(E(v)).ToVi();
    /// <summary>
    /// The invariant culture always writes a period as the decimal separator, whatever the
    /// machine's culture, and this is the form the expression strings are built in.
    /// </summary>
    static string E(decimal v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Draws an integer in [min·10^digits, max·10^digits) and scales it down, giving at most
    /// `digits` decimals with max itself excluded. Example: Dec(r, 1, 50, 2) draws from 100 to 4999
    /// and returns 1.00 to 49.99.
    /// </summary>
    static decimal Dec(Random r, int min, int max, int digits) => Math.Round((decimal)r.Next(min*Pow(digits), max*Pow(digits)) / Pow(digits), digits);
    /// <summary>
    /// Exact only for 0 to 2 digits; any other value, including negative ones, is treated as 1000.
    /// </summary>
    static int Pow(int d) => d == 0 ? 1 : d == 1 ? 10 : d == 2 ? 100 : 1000;
    static readonly string[] Names = { "Minh","Lan","An","Mai","Nam","Hà","Bình","Linh","Tú","Hoa" };
    static string Name(Random r) => Names[r.Next(Names.Length)];

    /// <summary>
    /// Builds a free-answer question. The answer lives only in expr and is never stored as a
    /// computed number.
    /// </summary>
    static Question Num(string text, string expr, string explain, string unit = "")
        => new() { Kind = "number", Text = text, Expr = expr, Explain = explain, Unit = unit };

    /// <summary>
    /// Makes a four-option question whose first option is the true value of expr. A wrong
    /// expression is kept only if it evaluates, is non-negative and differs from every option
    /// already present. The list is then topped up with offsets from the truth.
    /// </summary>
    static Question Choice(string text, string expr, string explain, Random r, params string[] wrongExprs)
    {
        var truth = Expr.Eval(expr);
        var opts = new List<Frac> { truth };
        foreach (var w in wrongExprs) if (Expr.TryEval(w, out var v) && !opts.Contains(v) && v.Num.Sign >= 0) opts.Add(v);
        // Padding alternates tenths and whole steps, skipping values already present: k=1 gives
        // truth+0.1, k=2 truth+2, k=3 truth+0.3 and k=4 truth+4. The loop ends once four distinct
        // options exist.
        int k = 1; while (opts.Count < 4) { var v = truth + Frac.Of(k) * (k % 2 == 0 ? Frac.Of(1) : new Frac(1, 10)); if (!opts.Contains(v)) opts.Add(v); k++; }
        // Take(4) keeps the truth, because it is first, plus the next three survivors, then
        // shuffles them by random sort keys. Correct is recovered afterwards with IndexOf.
        opts = opts.Take(4).OrderBy(_ => r.Next()).ToList();
        // Options are rendered as fractions when Frac.FracStyle accepts the question text,
        // otherwise with ToVi.
        return new Question
        {
            Kind="choice", Text=text, Expr=expr, Explain=explain,
            Choices=opts.Select(o => Frac.FracStyle(text) ? o.ToFracVi() : o.ToVi()).ToList(),
            Correct=opts.IndexOf(truth)
        };
    }

    /// <summary>
    /// Maps a lesson to its topic from Toan5, using 1 when the lesson has no entry, then dispatches
    /// to that topic's generator.
    /// </summary>
    static Question ForLesson(int lesson, Random r)
    {
        var topic = Toan5.Get(lesson)?.Topic ?? 1;
        // On the listed lessons the topic becomes a random one from 1 up to the lesson's own
        // topic, so topic 5 becomes any of 1–5. For topic 1 the bound Math.Max(2, 2) keeps it at
        // 1.
        bool variety = lesson is 9 or 14 or 18 or 24 or 29 or 35 or 44 or 48 or 55 or 62 or 67 or 75;
        if (variety) topic = r.Next(1, Math.Max(2, topic + 1));
        // Topic 6 becomes one of 2–5 and topic 12 one of 1–11. These run after the variety step,
        // so a variety draw of 6 is remapped too.
        if (topic == 6) topic = r.Next(2, 6);
        if (topic == 12) topic = r.Next(1, 12);
        // Lessons 1–2 and 68–69 always give whole-number arithmetic, but the draws above have
        // already advanced the generator.
        if (lesson is >= 1 and <= 2 || lesson is >= 68 and <= 69) return Natural(r);
        // Topics without a case here, such as 4, fall through to DecimalOps.
        return topic switch
        {
            1 => r.Next(2)==0 ? Fractions(r) : Natural(r),
            2  => DecimalsBasic(r),
            3  => Area(r),
            5  => PlaneShapes(r),
            7  => Percent(r),
            8 or 9 => Volume(r),
            10 => Motion(r),
            11 => Stats(r),
            _  => DecimalOps(r),
        };
    }

    // ----- mỗi dạng bài là một hàm riêng, dễ mở rộng thêm -----

    static Question Natural(Random r)
    {
        // a is 120–989, b is 11–98 and c is 100–998. Form 1 shows a·b divided by b, so the
        // quotient is exactly a.
        int a = r.Next(120, 990), b = r.Next(11, 99), c = r.Next(100, 999);
        return r.Next(3) switch
        {
            0 => Num($"Tính: {a} × {b} + {c}", $"{a}*{b}+{c}", "Nhân trước, cộng sau."),
            1 => Num($"Tính: {a*b} : {b}", $"{a*b}/{b}", $"Lấy {a*b} chia cho {b}."),
            _ => Num($"Một kho có {a*10} quyển vở. Người ta chuyển đến thêm {b} thùng, mỗi thùng {c} quyển. Hỏi kho có tất cả bao nhiêu quyển vở?",
                     $"{a*10}+{b}*{c}", "Tính số vở chuyển đến (số thùng × số quyển mỗi thùng) rồi cộng với số vở có sẵn.", "quyển"),
        };
    }

    static Question Fractions(Random r)
    {
        // Denominators are 2–8 and each numerator is below its denominator, so both fractions are
        // proper. The mixed number uses x+1 as its whole part.
        int a = r.Next(2, 9), b = r.Next(2, 9);
        int x = r.Next(1, a), y = r.Next(1, b);
        // Distractors encode slips such as adding numerators over summed denominators or over the
        // product of the denominators. Choice drops any distractor that equals the answer.
        return r.Next(3) switch
        {
            0 => Choice($"Tính: {x}/{a} + {y}/{b}", $"{x}/{a}+{y}/{b}",
                "Quy đồng mẫu số rồi cộng hai tử số.", r, $"({x}+{y})/({a}+{b})", $"({x}+{y})/{a*b}", $"{x}/{a}+{y}/{b}+1"),
            1 => Choice($"Tính: {x}/{a} × {y}/{b}", $"{x}/{a}*{y}/{b}",
                "Nhân tử với tử, mẫu với mẫu.", r, $"({x}*{b})/({a}*{y})", $"{x}/{a}+{y}/{b}", $"{x*y}/{a+b}"),
            _ => Choice($"Viết hỗn số {x+1} {y}/{b} thành phân số.", $"{x+1}+{y}/{b}",
                $"Lấy phần nguyên nhân mẫu số rồi cộng tử số: {x+1} × {b} + {y}.", r, $"({x+1}*{y}+{b})/{b}", $"{x+1+y}/{b}", $"({x+1}+{y})/{b}"),
        };
    }

    static Question DecimalsBasic(Random r)
    {
        // a and b have two decimals (1.00–49.99) and c one. Form 0 offers the three numbers
        // themselves as options; the one equal to the max duplicates the truth and is dropped,
        // then padding fills the gap.
        decimal a = Dec(r, 1, 50, 2), b = Dec(r, 1, 50, 2), c = Dec(r, 1, 50, 1);
        // Form 2 splits a into metres and centimetres through a·100. For example, a = 12.34 shows
        // "12 m 34 cm" with the answer 1234/100.
        return r.Next(3) switch
        {
            0 => Choice($"Số lớn nhất trong các số {D(a)}; {D(b)}; {D(c)} là số nào?",
                $"max({E(a)}; {E(b)}; {E(c)})", "So sánh phần nguyên trước, nếu bằng nhau thì so sánh phần thập phân.", r, E(a), E(b), E(c)),
            1 => Num($"Làm tròn số {D(a)} đến hàng phần mười.", $"round({E(a)}; 1)",
                "Xét chữ số hàng phần trăm: nếu từ 5 trở lên thì làm tròn lên."),
            _ => Num($"Viết số đo sau dưới dạng số thập phân có đơn vị là mét: {(int)(a*100)/100} m {(int)(a*100)%100} cm",
                $"{(int)(a*100)}/100", "1 cm = 0,01 m.", "m"),
        };
    }

    static Question Area(Random r)
    {
        // ha has one decimal (1.0–29.9) and km2 is 2–19. The field in form 2 is km2·10 by km2·5
        // metres, so km2 = 4 gives 40 × 20 = 800 m², which is 0.08 ha.
        decimal ha = Dec(r, 1, 30, 1);
        int km2 = r.Next(2, 20);
        return r.Next(3) switch
        {
            0 => Num($"{D(ha)} ha = ? m²", $"{E(ha)}*10000", "1 ha = 10 000 m².", "m²"),
            1 => Num($"{km2} km² = ? ha", $"{km2}*100", "1 km² = 100 ha.", "ha"),
            _ => Num($"Một thửa ruộng hình chữ nhật dài {km2*10} m, rộng {km2*5} m. Diện tích thửa ruộng là bao nhiêu héc-ta?",
                     $"{km2*10}*{km2*5}/10000", "Tính diện tích ra m² rồi chia cho 10 000.", "ha"),
        };
    }

    static Question DecimalOps(Random r)
    {
        // a has two decimals up to 99.99, b has one decimal up to 49.9, and p is 10, 100 or 1000.
        decimal a = Dec(r, 1, 100, 2), b = Dec(r, 1, 50, 1);
        int p = new[] { 10, 100, 1000 }[r.Next(3)];
        // Subtraction shows a+b minus b, so the difference is exactly a and never negative. The
        // number of places the comma moves is p's digit count minus one, so 1000 gives 3. Form 2
        // ignores these values because MulDec draws its own.
        return r.Next(5) switch
        {
            0 => Num($"Tính: {D(a)} + {D(b)}", $"{E(a)}+{E(b)}", "Đặt tính thẳng dấu phẩy rồi cộng như số tự nhiên."),
            1 => Num($"Tính: {D(a+b)} − {D(b)}", $"{E(a+b)}-{E(b)}", "Đặt tính thẳng dấu phẩy rồi trừ như số tự nhiên."),
            2 => MulDec(r),
            3 => Num($"Tính: {D(a)} × {p}", $"{E(a)}*{p}", $"Nhân với {p}: chuyển dấu phẩy sang phải {p.ToString().Length-1} chữ số."),
            _ => Num($"Tính: {D(a)} : {p}", $"{E(a)}/{p}", $"Chia cho {p}: chuyển dấu phẩy sang trái {p.ToString().Length-1} chữ số."),
        };
    }

    static Question MulDec(Random r)
    {
        // The price has one decimal (1.0–49.9 thousand đồng) and the count is 2–8 boxes. The same
        // drawn name appears twice in the text.
        decimal g = Dec(r, 1, 50, 1); int sl = r.Next(2, 9); string ten = Name(r);
        return Num($"{ten} mua {sl} hộp sữa, mỗi hộp giá {D(g)} nghìn đồng. Hỏi {ten} phải trả bao nhiêu nghìn đồng?",
            $"{E(g)}*{sl}", "Lấy giá một hộp nhân với số hộp.", "nghìn đồng");
    }

    static Question PlaneShapes(Random r)
    {
        // All sizes are whole, yet the triangle area day·cao/2 can end in .5, for example 5 × 3 /
        // 2 = 7.5. The circle forms multiply by 3.14, as the text states.
        int day = r.Next(4, 30), cao = r.Next(3, 20), d2 = r.Next(2, 20), banKinh = r.Next(1, 10);
        return r.Next(4) switch
        {
            0 => Num($"Tính diện tích hình tam giác có độ dài đáy {day} cm và chiều cao {cao} cm.",
                     $"{day}*{cao}/2", "Diện tích tam giác = đáy × chiều cao : 2.", "cm²"),
            1 => Num($"Tính diện tích hình thang có hai đáy lần lượt là {day} m và {d2} m, chiều cao {cao} m.",
                     $"({day}+{d2})*{cao}/2", "Diện tích hình thang = (đáy lớn + đáy bé) × chiều cao : 2.", "m²"),
            2 => Num($"Tính chu vi hình tròn có bán kính {banKinh} dm (lấy π = 3,14).",
                     $"{banKinh}*2*3.14", "Chu vi = bán kính × 2 × 3,14.", "dm"),
            _ => Num($"Tính diện tích hình tròn có bán kính {banKinh} cm (lấy π = 3,14).",
                     $"{banKinh}*{banKinh}*3.14", "Diện tích = bán kính × bán kính × 3,14.", "cm²"),
        };
    }

    static Question Percent(Random r)
    {
        int goc = r.Next(2, 20) * 10;          // luôn chia hết cho 10 → kết quả không lẻ
        // tyle is a multiple of 5 up to 45, so is goc times 1 to 9 tenths, tong is a multiple of
        // 6, and b exceeds a by 1–3, so b−a is positive.
        int tyle = r.Next(1, 10) * 5;
        int so = goc * r.Next(1, 10) / 10;
        int tong = r.Next(3, 20) * 6;
        int a = r.Next(1, 4), b = a + r.Next(1, 4);
        string ten = Name(r);
        // Form 2 splits the total tong(a+b) in ratio a:b, so the smaller number is tong·a. For
        // example, tong=18, a=1, b=3 gives total 72 and 72/4·1 = 18. Form 3 likewise gives the
        // younger child tong·a marbles. Form 1 divides goc and so by 5 with integer division.
        return r.Next(4) switch
        {
            0 => Num($"Tìm {tyle}% của {goc}.", $"{goc}*{tyle}/100", $"Lấy {goc} nhân {tyle} rồi chia 100."),
            1 => Num($"Lớp 5A có {goc/5} học sinh, trong đó có {so/5} học sinh nữ. Số học sinh nữ chiếm bao nhiêu phần trăm số học sinh cả lớp?",
                     $"{so/5}/{goc/5}*100", "Lấy số học sinh nữ chia cho số học sinh cả lớp rồi nhân với 100.", "%"),
            2 => Num($"Tổng của hai số là {tong*(a+b)}. Tỉ số của hai số là {a}/{b}. Tìm số bé.",
                     $"{tong*(a+b)}/({a}+{b})*{a}", "Tìm tổng số phần bằng nhau, lấy tổng chia số phần rồi nhân với số phần của số bé."),
            _ => Num($"{ten} có số bi nhiều hơn em {tong*(b-a)} viên. Tỉ số số bi của em và của {ten} là {a}/{b}. Hỏi em có bao nhiêu viên bi?",
                     $"{tong*(b-a)}/({b}-{a})*{a}", "Tìm hiệu số phần bằng nhau, lấy hiệu chia hiệu số phần rồi nhân với số phần của em.", "viên"),
        };
    }

    static Question Volume(Random r)
    {
        // d is 2–14, rg is 2–11 and c is 2–9. The conversion form uses rg·10, so its cm³ part is
        // 20–110.
        int d = r.Next(2, 15), rg = r.Next(2, 12), c = r.Next(2, 10);
        return r.Next(4) switch
        {
            0 => Num($"Tính thể tích hình hộp chữ nhật có chiều dài {d} cm, chiều rộng {rg} cm, chiều cao {c} cm.",
                     $"{d}*{rg}*{c}", "Thể tích = dài × rộng × cao.", "cm³"),
            1 => Num($"Tính thể tích hình lập phương có cạnh {d} dm.", $"{d}*{d}*{d}", "Thể tích = cạnh × cạnh × cạnh.", "dm³"),
            2 => Num($"Tính diện tích xung quanh của hình hộp chữ nhật có chiều dài {d} m, chiều rộng {rg} m, chiều cao {c} m.",
                     $"({d}+{rg})*2*{c}", "Diện tích xung quanh = chu vi đáy × chiều cao.", "m²"),
            _ => Num($"{d} dm³ {rg*10} cm³ = ? cm³", $"{d}*1000+{rg*10}", "1 dm³ = 1 000 cm³.", "cm³"),
        };
    }

    static Question Motion(Random r)
    {
        // v is a multiple of 5 from 15 to 55, so v/5 (3–11) is a whole cycling speed. phut is 15,
        // 30 or 45, so phut/60 is a quarter, half or three quarters. Forms 0 and 2 show the
        // distance v·t, so the answer comes out as exactly v or t.
        int v = r.Next(3, 12) * 5, t = r.Next(1, 5), phut = r.Next(1, 4) * 15;
        string ten = Name(r);
        return r.Next(4) switch
        {
            0 => Num($"Một ô tô đi được {v*t} km trong {t} giờ. Tính vận tốc của ô tô.", $"{v*t}/{t}", "Vận tốc = quãng đường : thời gian.", "km/giờ"),
            1 => Num($"{ten} đi xe đạp với vận tốc {v/5} km/giờ trong {t} giờ {phut} phút. Tính quãng đường {ten} đi được.",
                     $"{v/5}*({t}+{phut}/60)", $"Đổi {t} giờ {phut} phút ra giờ rồi nhân với vận tốc.", "km"),
            2 => Num($"Một xe máy đi quãng đường {v*t} km với vận tốc {v} km/giờ. Hỏi xe máy đi hết bao nhiêu giờ?",
                     $"{v*t}/{v}", "Thời gian = quãng đường : vận tốc.", "giờ"),
            _ => Num($"{t} giờ {phut} phút = ? phút", $"{t}*60+{phut}", "1 giờ = 60 phút.", "phút"),
        };
    }

    static Question Stats(Random r)
    {
        // tong is 20–90 in tens and sap is 1 to tong−1, so tong−sap is never zero and no ratio
        // distractor divides by zero.
        int tong = r.Next(2, 10) * 10, sap = r.Next(1, tong);
        if (r.Next(2) == 0)
            return Choice($"Tung một đồng xu {tong} lần, có {sap} lần xuất hiện mặt sấp. Tỉ số của số lần xuất hiện mặt sấp và tổng số lần tung là bao nhiêu?",
                $"{sap}/{tong}", "Lấy số lần mặt sấp chia cho tổng số lần tung.", r, $"{tong-sap}/{tong}", $"{sap}/{tong-sap}", $"{tong}/{sap}");
        // The printed percentage is the integer quotient sap·100/tong, and the answer expression
        // reuses that printed value, so the answer matches the text.
        return Num($"Trong biểu đồ hình quạt tròn, phần \"thích bóng đá\" chiếm {sap*100/tong}% của {tong} bạn được hỏi. Có bao nhiêu bạn thích bóng đá?",
            $"{tong}*{sap*100/tong}/100", "Lấy tổng số bạn nhân với số phần trăm rồi chia cho 100.", "bạn");
    }

    // ---------- Đề kiểm tra 4 phần ----------
    public static List<Question> MakeTest(int grade, int currentLesson, Random? rnd = null,
                                          IEnumerable<SimilarHint>? similar = null)
    {
        rnd ??= Random.Shared;
        // Review questions from Similar go to TestPaper.Assemble along with an empty question list
        // and a callback. The callback produces n questions for a named section through
        // ForSection, sharing the same rnd.
        return TestPaper.Assemble(Similar(grade, similar ?? Array.Empty<SimilarHint>(), rnd), Array.Empty<Question>(),
            (sec, n) => ForSection(grade, currentLesson, sec, n, rnd));
    }

    /// <summary>Câu luyện tập đánh giá vì sao sai: hỏi đúng chủ đề bài đó, bài khác những gì học sinh đã sai hôm nay.</summary>
    public static List<Question> Similar(int grade, IEnumerable<SimilarHint> hints, Random? rnd = null)
    {
        var list = new List<Question>();
        foreach (var h in hints)
        {
            // Requests six candidates, all from the hint's own lesson and section. It keeps the
            // first one that TestPaper.SameProblem judges different from the hint's text. A null
            // rnd is replaced with Random.Shared inside ForSection.
            var qs = ForSection(grade, h.Lesson, h.Section, 6, rnd, sameLesson: true);
            var q = qs.FirstOrDefault(q => !TestPaper.SameProblem(q.Text, h.Text));
            // When all six candidates match the hint, that hint yields nothing, so the result can
            // hold fewer items than there were hints.
            if (q is null) continue;
            // ReviewOf ties the new question back to the hint's Key.
            q.ReviewOf = h.Key;
            list.Add(q);
        }
        return list;
    }

    public static List<Question> ForSection(int grade, int currentLesson, string section, int count, Random? rnd = null, bool sameLesson = false)
    {
        rnd ??= Random.Shared;
        var book = Curriculum.Get(grade);
        // With sameLesson every slot uses the curriculum's clamped current lesson. Otherwise
        // PlanLessons chooses one lesson per slot.
        var plan = sameLesson ? Enumerable.Repeat(book.Clamp(currentLesson), count).ToList()
                              : book.PlanLessons(currentLesson, count, rnd);
        var list = new List<Question>();
        foreach (var l in plan)
        {
            // Each slot gets up to 30 attempts. A slot whose attempts all fail adds nothing, so
            // the result can be shorter than count.
            for (int tries = 0; tries < 30; tries++)
            {
                // The topic is redrawn on each attempt because TopicFor randomises topics 6 and
                // 12. "mc" and "fill" ignore it and go through ForLesson, while "calc" and every
                // other section name use it, the others being treated as word problems.
                int topic = TopicFor(l, rnd);
                Question? q = section switch
                {
                    "mc"   => AsChoice(ForLesson(l, rnd), rnd),
                    "calc" => Calc(topic, rnd),
                    "fill" => AsNumber(ForLesson(l, rnd)),
                    _      => Word(topic, rnd),
                };
                // AsNumber returns null for over-long texts, and that attempt is simply retried.
                if (q is null) continue;
                q.Lesson = l; q.Source = "offline"; q.Section = section;
                // Questions that fail validation or repeat an existing text are skipped on every
                // attempt, with no exception for late attempts.
                if (q.Validate() is not null || !list.All(x => x.Text != q.Text)) continue;
                if (tries <= 20 && TestPaper.SameKind(list, q) >= (section == "word" ? 1 : 2)) continue; // ép đa dạng, nhưng không thiếu câu
                list.Add(q); break;
            }
        }
        return list;
    }

    /// <summary>Lấy một dạng trong chủ đề bài học, gọn lại các dạng quá hiếm để học sinh kịp làm.</summary>
    static int TopicFor(int lesson, Random r)
    {
        // Unlike ForLesson, there is no variety step here and no special case for lessons 1–2 or
        // 68–69.
        int t = Toan5.Get(lesson)?.Topic ?? 1;
        if (t == 6)  t = r.Next(2, 6);
        if (t == 12) t = r.Next(1, 12);
        return t;
    }

    static Question AsChoice(Question q, Random r)
    {
        // Choice questions pass through unchanged. Others get distractors of their answer ×10,
        // ÷10, +1 and ×2.
        if (q.Kind == "choice") return q;
        var expr = q.Expr;
        // The unit is appended only when it is non-empty and not already in the text. If expr
        // evaluates to 0, the ×10, ÷10 and ×2 distractors equal the answer and are dropped, so the
        // options become 0, 1, 0.1 and 2.
        var c = Choice(q.Text + (q.Unit.Length > 0 && !q.Text.Contains(q.Unit) ? $" (đơn vị: {q.Unit})" : ""),
                       expr, q.Explain, r, $"({expr})*10", $"({expr})/10", $"({expr})+1", $"({expr})*2");
        c.Unit = ""; // đơn vị đã dùng trong câu hỏi, không lặp ở các lựa chọn

        return c;
    }
    static Question? AsNumber(Question q)
    {
        // Number questions pass through unless their text exceeds 140 characters.
        if (q.Kind == "number")
            return q.Text.Length > 140 ? null : q; // câu giải bằng chữ render trên màn hình nhỏ sẽ vỡ chữ
        // Choice questions are rebuilt as number questions whose stem ends in "là:". Only text,
        // expression and explanation carry over.
        return new Question { Kind = "number", Text = q.Text.Replace(" là số nào?", " là:").Replace(" là bao nhiêu?", " là:"), Expr = q.Expr, Explain = q.Explain };
    }

    // ----- Phần 2: tính nhanh -----
    static Question Calc(int topic, Random r)
    {
        // Topic 1 gives whole-number and fraction drills. Every other topic gets decimal drills.
        if (topic == 1)
        {
            int a = r.Next(1200, 9800), b = r.Next(120, 990), c = r.Next(12, 98), q = r.Next(3,9);
            // m and n stay below their denominators, so both fractions are proper. Form 3 shows
            // b·q : q, so the quotient is b.
            int d2 = r.Next(2, 9), d3 = r.Next(2, 9), m = r.Next(1, d2), n = r.Next(1, d3);
            return r.Next(6) switch
            {
                0 => Num($"{a} + {b*3}", $"{a}+{b*3}", "Đặt tính thẳng hàng rồi cộng từ phải sang trái."),
                1 => Num($"{a} − {b}", $"{a}-{b}", "Đặt tính thẳng hàng rồi trừ từ phải sang trái."),
                2 => Num($"{b} × {c}", $"{b}*{c}", "Nhân lần lượt từng chữ số rồi cộng các tích riêng."),
                3 => Num($"{b*q} : {q}", $"{b*q}/{q}", "Chia lần lượt từ trái sang phải."),
                4 => Num($"{m}/{d2} + {n}/{d3}", $"{m}/{d2}+{n}/{d3}", "Quy đồng mẫu số rồi cộng hai tử số. Con viết kết quả dạng phân số, ví dụ 5/6."),
                _ => Num($"{m}/{d2} × {n}/{d3}", $"{m}/{d2}*{n}/{d3}", "Lấy tử nhân tử, mẫu nhân mẫu. Con viết kết quả dạng phân số, ví dụ 3/8."),
            };
        }
        // x has two decimals (10.00–899.99), y has one (1.0–89.9) and z has two (1.00–59.99).
        // Subtraction and division are built backwards from x+y and z·k, so the answers are
        // exactly x and z.
        decimal x = Dec(r, 10, 900, 2), y = Dec(r, 1, 90, 1);
        int k = r.Next(2, 9);
        decimal z = Dec(r, 1, 60, 2);
        return r.Next(4) switch
        {
            0 => Num($"{D(x)} + {D(y)}", $"{E(x)}+{E(y)}", "Đặt tính sao cho các dấu phẩy thẳng cột rồi cộng."),
            1 => Num($"{D(x+y)} − {D(y)}", $"{E(x+y)}-{E(y)}", "Đặt tính sao cho các dấu phẩy thẳng cột rồi trừ."),
            2 => Num($"{D(y)} × {D(z)}", $"{E(y)}*{E(z)}", "Nhân như số tự nhiên, rồi đếm tổng số chữ số ở phần thập phân của hai thừa số để đặt dấu phẩy."),
            _ => Num($"{D(z*k)} : {k}", $"{E(z*k)}/{k}", "Chia như số tự nhiên, khi chia đến phần thập phân thì đánh dấu phẩy ở thương."),
        };
    }

    // ----- Phần 3: giải bài toán (ít nhất 2 bước). KHÔNG nêu sẵn phép tính. -----
    static Question W(string text, string unit, string explain,
        params (string label, string expr)[] steps) => new()
        {
            Kind = "word", Text = text, Unit = unit, Explain = explain,
            Expr = steps[steps.Length - 1].expr,
            Steps = steps.Select(s => new SolveStep { Label = s.label, Expr = s.expr }).ToList()
        };

    /// <summary>
    /// Every case returns inside its own block, so no case falls into the next. Topics without
    /// their own case, including 11, get the default percentage problems.
    /// </summary>
    static Question Word(int topic, Random r)
    {
        string ten = Name(r);
        switch (topic)
        {
            case 1:
            {
                // daiVai is a multiple of 12, so both daiVai/3 and daiVai/4 are whole numbers.
                int daiVai = r.Next(2, 10) * 12;
                switch (r.Next(6))
                {
                    // N is a multiple of 56 = 7·8, so both 2/7 and 3/8 of it are whole, and 19/56
                    // remains. Example: N = 168 gives 48 + 63, leaving 57.
                    case 0: { int N = r.Next(3, 12) * 56; return W($"Một bể chứa được {N} l nước. Giờ đầu vòi chảy vào được 2/7 bể, giờ thứ hai chảy vào được 3/8 bể. Hỏi cần chảy thêm bao nhiêu lít nước nữa thì đầy bể?", "l",
                        "Tìm số lít chảy vào mỗi giờ, cộng lại rồi lấy cả bể trừ đi.",
                        ("Giờ đầu chảy vào", $"{N}*2/7"), ("Giờ thứ hai chảy vào", $"{N}*3/8"),
                        ("Số lít cần chảy thêm", $"{N}-{N}*2/7-{N}*3/8")); }
                    // N is a multiple of 24, which covers both eighths and thirds, and 3/8 + 1/3 =
                    // 17/24. Example: N = 96 gives 36 + 32, leaving 28.
                    case 1: { int N = r.Next(4, 15) * 24; return W($"Một đội trồng cây phải trồng {N} cây. Ngày đầu đội trồng được 3/8 số cây, ngày thứ hai trồng được 1/3 số cây. Hỏi ngày thứ ba đội phải trồng bao nhiêu cây thì xong?", "cây",
                        "Tìm số cây trồng mỗi ngày rồi lấy tổng số cây trừ đi.",
                        ("Ngày đầu trồng được", $"{N}*3/8"), ("Ngày thứ hai trồng được", $"{N}*1/3"),
                        ("Ngày thứ ba phải trồng", $"{N}-{N}*3/8-{N}*1/3")); }
                    // S is a multiple of 20, so 2/5 of S is whole and the remaining 3/5 is a
                    // multiple of 12, whose quarter is whole. Example: S = 60 gives 24 on books,
                    // 36 left, 9 on pens and 27 at the end.
                    case 2: { int S = r.Next(3, 12) * 20; return W($"{ten} có {S} nghìn đồng. {ten} dùng 2/5 số tiền để mua sách, rồi dùng 1/4 số tiền còn lại để mua bút. Hỏi {ten} còn lại bao nhiêu nghìn đồng?", "nghìn đồng",
                        "Tìm tiền mua sách, số tiền còn lại, tiền mua bút, rồi số tiền còn sau cùng.",
                        ("Tiền mua sách", $"{S}*2/5"), ("Số tiền còn lại sau khi mua sách", $"{S}-{S}*2/5"),
                        ("Tiền mua bút", $"({S}-{S}*2/5)/4"), ("Số tiền còn lại", $"{S}-{S}*2/5-({S}-{S}*2/5)/4")); }
                    // L is a multiple of 15, so it divides by both 5 and 3, and 2/5 exceeds 1/3,
                    // so the difference L/15 is positive. Example: L = 45 gives 18 − 15 = 3.
                    case 3: { int L = r.Next(2, 10) * 15; return W($"Quãng đường từ nhà bác Ba lên huyện dài {L} km. Ngày đầu bác đi được 2/5 quãng đường, ngày thứ hai đi được 1/3 quãng đường. Hỏi ngày đầu bác đi nhiều hơn ngày thứ hai bao nhiêu ki-lô-mét?", "km",
                        "Tìm quãng đường đi mỗi ngày rồi tìm hiệu.",
                        ("Ngày đầu đi được", $"{L}*2/5"), ("Ngày thứ hai đi được", $"{L}*1/3"),
                        ("Ngày đầu đi nhiều hơn", $"{L}*2/5-{L}*1/3")); }
                    // Stock is at least 3·12 = 36, so the exclusive bound thung·chai−5 stays above
                    // 10 and at least 6 bottles remain.
                    case 4: { int thung = r.Next(3, 9), chai = r.Next(12, 30); int conLai = r.Next(10, thung*chai-5);
                        return W($"Cửa hàng có {thung} thùng nước, mỗi thùng {chai} chai. Buổi sáng cửa hàng bán được {conLai} chai. Hỏi cửa hàng còn lại bao nhiêu chai nước?", "chai",
                        "Tìm số chai có lúc đầu rồi trừ đi số chai đã bán.",
                        ("Số chai lúc đầu", $"{thung}*{chai}"), ("Số chai còn lại", $"{thung}*{chai}-{conLai}")); }
                    // Example: daiVai = 48 gives cuts of 16 and 12, leaving 20 m.
                    default: { return W($"Một tấm vải dài {daiVai} m. Lần đầu người ta cắt đi 1/3 tấm vải, lần sau cắt đi 1/4 tấm vải. Hỏi tấm vải còn lại bao nhiêu mét?", "m",
                        "Tìm số mét vải cắt mỗi lần rồi lấy cả tấm trừ đi.",
                        ("Lần đầu cắt đi", $"{daiVai}/3"), ("Lần sau cắt đi", $"{daiVai}/4"),
                        ("Tấm vải còn lại", $"{daiVai}-{daiVai}/3-{daiVai}/4")); }
                }
            }
            case 2 or 4:
            {
                if (r.Next(2) == 0)
                {
                    // dauN is 20.0–59.9 and tang is 2.0–14.9, both with one decimal, and the total
                    // is split over 2, 4, 5, 8 or 10 bags.
                    decimal dauN = Dec(r, 20, 60, 1), tang = Dec(r, 2, 15, 1); int tui = new[] { 2, 4, 5, 8, 10 }[r.Next(5)];
                    return W($"Một cửa hàng ngày đầu bán được {D(dauN)} kg đường, ngày thứ hai bán nhiều hơn ngày đầu {D(tang)} kg. Số đường bán được trong hai ngày được chia đều vào {tui} túi. Hỏi mỗi túi có bao nhiêu ki-lô-gam đường?", "kg",
                        "Tìm số đường bán ngày thứ hai, cộng hai ngày, rồi chia cho số túi.",
                        ("Ngày thứ hai bán được", $"{E(dauN)}+{E(tang)}"), ("Cả hai ngày bán được", $"{E(dauN)}+({E(dauN)}+{E(tang)})"),
                        ("Mỗi túi có", $"({E(dauN)}+({E(dauN)}+{E(tang)}))/{tui}")); 
                }
                decimal kgGao = Dec(r, 2, 6, 1), giaGao = r.Next(15, 25), kgDuong = r.Next(1, 4), giaDuong = Dec(r, 18, 30, 1);
                // tra is the bill rounded up to a multiple of 50, plus another 50, so the change
                // is always positive. Example: rice 3.5 × 20 = 70 and sugar 2 × 25.5 = 51 make
                // 121. 121/50 = 2.42, whose ceiling 3 gives 150, plus 50 is 200, so the change is
                // 79.
                int tra = (int)Math.Ceiling((kgGao * giaGao + kgDuong * giaDuong) / 50) * 50 + 50;
                return W($"{ten} mua {D(kgGao)} kg gạo, mỗi ki-lô-gam giá {giaGao} nghìn đồng và {kgDuong} kg đường, mỗi ki-lô-gam giá {D(giaDuong)} nghìn đồng. {ten} đưa cô bán hàng {tra} nghìn đồng. Hỏi cô bán hàng phải trả lại {ten} bao nhiêu nghìn đồng?", "nghìn đồng",
                    "Tính tiền gạo, tiền đường, cộng lại rồi lấy số tiền đưa trừ đi.",
                    ("Tiền mua gạo", $"{E(kgGao)}*{giaGao}"), ("Tiền mua đường", $"{kgDuong}*{E(giaDuong)}"),
                    ("Số tiền được trả lại", $"{tra}-({E(kgGao)}*{giaGao}+{kgDuong}*{E(giaDuong)})")); 
            }
            case 3:
            {
                if (r.Next(2) == 0)
                {
                    // Sides are multiples of 10, so the plot is at least 80 × 40 = 3200 m². That
                    // exceeds the largest road area of 800 m², so the planted area stays positive.
                    int da = r.Next(8, 30)*10, ro = r.Next(4, 15)*10, duong = r.Next(2, 9)*100;
                    return W($"Một khu đất hình chữ nhật dài {da} m, rộng {ro} m. Người ta làm đường đi hết {duong} m², phần còn lại trồng cây. Hỏi diện tích trồng cây là bao nhiêu héc-ta?", "ha",
                        "Tính diện tích khu đất (m²), trừ phần làm đường, rồi đổi ra héc-ta (1 ha = 10 000 m²).",
                        ("Diện tích khu đất (m²)", $"{da}*{ro}"), ("Diện tích trồng cây (m²)", $"{da}*{ro}-{duong}"),
                        ("Diện tích trồng cây (ha)", $"({da}*{ro}-{duong})/10000"));
                }
                // day is a multiple of 25, so the width boi/5 of it is whole. Example: day = 100
                // and boi = 3 give width 60 and area 6000 m², so 60 lots of 100 m² at 50 kg yield
                // 3000 kg.
                int day = r.Next(4, 16)*25, boi = r.Next(2, 5), thocMoi100 = r.Next(5, 8)*10;
                return W($"Một thửa ruộng hình chữ nhật có chiều dài {day} m, chiều rộng bằng {boi}/5 chiều dài. Cứ 100 m² thu hoạch được {thocMoi100} kg thóc. Hỏi thửa ruộng đó thu hoạch được bao nhiêu ki-lô-gam thóc?", "kg",
                    "Tìm chiều rộng, tính diện tích, rồi xem diện tích gấp 100 m² bao nhiêu lần.",
                    ("Chiều rộng thửa ruộng", $"{day}*{boi}/5"), ("Diện tích thửa ruộng", $"{day}*({day}*{boi}/5)"),
                        ("Số thóc thu được", $"{day}*({day}*{boi}/5)/100*{thocMoi100}"));
            }
            case 5:
            {
                if (r.Next(2) == 0)
                {
                    // d2 is even (12–58), so the triangle area d2·cao/2 is whole.
                    int d2 = r.Next(6, 30)*2, cao = r.Next(5, 25), ngoMoiM2 = r.Next(2, 6);
                    return W($"Một mảnh đất hình tam giác có độ dài đáy {d2} m, chiều cao {cao} m. Trên mảnh đất người ta trồng ngô, cứ mỗi mét vuông thu được {ngoMoiM2} kg ngô. Hỏi cả mảnh đất thu được bao nhiêu ki-lô-gam ngô?", "kg",
                        "Tính diện tích tam giác (đáy × chiều cao : 2) rồi nhân với số ki-lô-gam mỗi mét vuông.",
                        ("Diện tích mảnh đất", $"{d2}*{cao}/2"), ("Số ngô thu được", $"{d2}*{cao}/2*{ngoMoiM2}"));
                }
                // dayNho is even and runs from 10 to day−2, so it stays below the long base; for
                // example, day = 20 gives dayNho from 10 to 18. phanTram is 20, 40 or 60.
                int day = r.Next(10, 30)*2, dayNho = r.Next(5, day/2)*2, caoT = r.Next(6, 20), phanTram = r.Next(1, 4)*20;
                return W($"Một mảnh vườn hình thang có đáy lớn {day} m, đáy bé {dayNho} m, chiều cao {caoT} m. Người ta dùng {phanTram}% diện tích để trồng rau. Hỏi diện tích trồng rau là bao nhiêu mét vuông?", "m²",
                    "Tính diện tích hình thang rồi tìm số phần trăm của diện tích đó.",
                    ("Diện tích mảnh vườn", $"({day}+{dayNho})*{caoT}/2"), ("Diện tích trồng rau", $"({day}+{dayNho})*{caoT}/2*{phanTram}/100"));
            }
            case 7:
            {
                // tong is a multiple of 3(a+b), so one part tong/(a+b) is whole, and b > a makes
                // the first tank the smaller one. Example: a=2, b=3, tong=60 gives a part of 12
                // and tanks of 24 and 36.
                int a = r.Next(1, 5), b = a + r.Next(1, 4), tong = r.Next(4, 15)*3*(a+b);
                if (r.Next(2) == 0)
                    return W($"Hai thùng có tất cả {tong} lít dầu. Số dầu ở thùng thứ nhất bằng {a}/{b} số dầu ở thùng thứ hai. Hỏi mỗi thùng có bao nhiêu lít dầu? (Đáp số ghi số lít dầu ở thùng thứ hai.)", "l",
                        "Vẽ sơ đồ: tìm tổng số phần bằng nhau, giá trị một phần, rồi số dầu mỗi thùng.",
                        ("Tổng số phần bằng nhau", $"{a}+{b}"), ("Thùng thứ nhất có", $"{tong}/({a}+{b})*{a}"),
                        ("Thùng thứ hai có", $"{tong}-{tong}/({a}+{b})*{a}"));
                // hs is 30–80 in tens and phan is 15–35 in fives.
                int hs = r.Next(3, 9)*10, phan = r.Next(3, 8)*5;
                return W($"Lớp 5A có {hs} học sinh, trong đó số học sinh nữ chiếm {phan}% số học sinh cả lớp. Hỏi lớp 5A có bao nhiêu học sinh nam?", "học sinh",
                        "Tìm số học sinh nữ rồi lấy cả lớp trừ đi.",
                        ("Số học sinh nữ", $"{hs}*{phan}/100"), ("Số học sinh nam", $"{hs}-{hs}*{phan}/100"));
            }
            case 8 or 9:
            {
                if (r.Next(2) == 0)
                {
                    // canh is even, 6–24, and an open box has five faces, so canh = 10 needs 100 ×
                    // 5 = 500 cm².
                    int canh = r.Next(3, 13)*2;
                    return W($"Người ta làm một cái hộp không có nắp dạng hình lập phương bằng bìa, cạnh {canh} cm. Hỏi cần bao nhiêu xăng-ti-mét vuông bìa? (Không tính mép dán)", "cm²",
                        "Hộp không nắp có 5 mặt. Tính diện tích một mặt rồi nhân 5.",
                        ("Diện tích một mặt", $"{canh}*{canh}"), ("Diện tích bìa cần dùng", $"{canh}*{canh}*5"));
                }
                // num is 1–3, so the tank holds a quarter to three quarters of its volume.
                int d = r.Next(5, 15), rr = r.Next(4, 10), c = r.Next(3, 9), num = r.Next(1, 4);
                return W($"Một bể nước dạng hình hộp chữ nhật có chiều dài {d} dm, chiều rộng {rr} dm, chiều cao {c} dm. Hiện bể đang chứa {num}/4 thể tích nước. Hỏi trong bể có bao nhiêu lít nước? (1 dm³ = 1 lít)", "l",
                    "Tính thể tích bể rồi tìm phân số của thể tích đó.",
                    ("Thể tích bể", $"{d}*{rr}*{c}"), ("Số lít nước trong bể", $"{d}*{rr}*{c}*{num}/4"));
            }
            case 10:
            {
                if (r.Next(2) == 0)
                {
                    // Speeds are 40–70 and 30–55 km/h in steps of 5 over 1–3 hours, and the
                    // distance is their sum times the hours.
                    int v1 = r.Next(8, 15)*5, v2 = r.Next(6, 12)*5, gio = r.Next(1, 4);
                    return W($"Hai ô tô xuất phát cùng một lúc từ hai thành phố A và B, đi ngược chiều nhau. Ô tô đi từ A có vận tốc {v1} km/giờ, ô tô đi từ B có vận tốc {v2} km/giờ. Sau {gio} giờ hai xe gặp nhau. Hỏi quãng đường AB dài bao nhiêu ki-lô-mét?", "km",
                        "Mỗi giờ hai xe đi gần nhau thêm một quãng bằng tổng hai vận tốc.",
                        ("Mỗi giờ hai xe đi được", $"{v1}+{v2}"), ("Quãng đường AB dài", $"({v1}+{v2})*{gio}"));
                }
                // The trip lasts soGio hours plus 30 minutes, and the 30-minute rest cancels that,
                // so the speed is exactly v.
                int h1 = r.Next(6, 9), soGio = r.Next(2, 5), v = r.Next(8, 13)*5;
                // Example: h1 = 7, soGio = 3, v = 50. The car leaves 7:15 and arrives 10:45, and
                // 3.5 h minus the 0.5 h rest leaves 3 h, so 150 km / 3 = 50 km/h.
                return W($"Một ô tô đi từ A lúc {h1} giờ 15 phút và đến B lúc {h1+soGio} giờ 45 phút. Dọc đường ô tô nghỉ 30 phút. Quãng đường AB dài {v*soGio} km. Tính vận tốc của ô tô.", "km/giờ",
                    "Tìm thời gian ô tô thực sự đi (trừ thời gian nghỉ) rồi lấy quãng đường chia thời gian.",
                    ("Thời gian từ lúc đi đến lúc đến (giờ)", $"{soGio}+30/60"), ("Thời gian ô tô thực sự đi (giờ)", $"{soGio}+30/60-30/60"),
                    ("Vận tốc của ô tô", $"{v*soGio}/{soGio}"));
            }
            default:
            {
                if (r.Next(2) == 0)
                {
                    // tong = 20m and phanTram = 5n, so the red count tong·phanTram/100 = m·n is whole.
                    int tong = r.Next(3, 9)*20, phanTram = r.Next(2, 8)*5;
                    // Example: tong = 100 and phanTram = 20 give 20 red and 80 blue marbles, a
                    // difference of 60.
                    return W($"Trong hộp có {tong} viên bi, trong đó {phanTram}% là bi đỏ, còn lại là bi xanh. Hỏi số bi xanh nhiều hơn số bi đỏ bao nhiêu viên?", "viên",
                        "Tìm số bi đỏ, số bi xanh rồi tìm hiệu.",
                        ("Số bi đỏ", $"{tong}*{phanTram}/100"), ("Số bi xanh", $"{tong}-{tong}*{phanTram}/100"),
                        ("Bi xanh nhiều hơn bi đỏ", $"{tong}-{tong}*{phanTram}/100-{tong}*{phanTram}/100"));
                }
                // Both values are multiples of 10, and phanTram2 ≥ 60 keeps the football count above
                // badminton, so the difference is positive.
                int tong2 = r.Next(4, 10)*10, phanTram2 = r.Next(6, 9)*10;
                // Example: tong2 = 50 and phanTram2 = 60 give 30 for football and 20 for
                // badminton, a difference of 10.
                return W($"Có {tong2} bạn được hỏi về môn thể thao yêu thích. Số bạn thích bóng đá chiếm {phanTram2}%, số còn lại thích cầu lông. Hỏi số bạn thích bóng đá nhiều hơn số bạn thích cầu lông bao nhiêu bạn?", "bạn",
                    "Tìm số bạn thích bóng đá, số bạn thích cầu lông rồi tìm hiệu.",
                    ("Số bạn thích bóng đá", $"{tong2}*{phanTram2}/100"), ("Số bạn thích cầu lông", $"{tong2}-{tong2}*{phanTram2}/100"),
                    ("Số bạn thích bóng đá nhiều hơn", $"{tong2}*{phanTram2}/100-({tong2}-{tong2}*{phanTram2}/100)"));
            }
        }
    }
}
