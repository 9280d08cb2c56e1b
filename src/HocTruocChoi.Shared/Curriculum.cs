/*
 * Book holds one grade's topics and lessons and turns lesson numbers into lookups and practice
 * plans. Curriculum maps grades to books. Only grade 5 is registered, so every grade request
 * resolves to grade 5's book.
 */
namespace HocTruocChoi.Shared;

public sealed record LessonTopic(int No, string Title, int Semester);
public sealed record Lesson(int No, int Topic, string Title);

public sealed class Book(int grade, LessonTopic[] topics, Lesson[] lessons)
{
    public int Grade { get; } = grade;
    public LessonTopic[] Topics { get; } = topics;
    public Lesson[] Lessons { get; } = lessons;

    public Lesson? Get(int no)
    {
        return no >= 1 && no <= Lessons.Length ? Lessons[no - 1] : null;
    }

    public int Clamp(int lesson)
    {
        return Math.Clamp(lesson, 1, Lessons.Length);
    }

    public List<int> PlanLessons(int current, int count, Random rnd)
    {
        current = Clamp(current);
        var plan = new List<int>();
        var fixedSlots = (int)Math.Ceiling(count * 0.6);
        for (var i = 0; i < count; i++)
        {
            // The first ceil(0.6·count) slots use current, and every third slot uses current−1;
            // the remaining slots draw from 1..current−1. Example: current 10, count 5 gives 10,
            // 10, 9, then two random picks. If current is 2 or less, no slot is random.
            plan.Add(i < fixedSlots || current <= 2 ? (i % 3 == 2 && current > 1 ? current - 1 : current) : rnd.Next(1, current));
        }

        return plan;
    }
}

public static class Curriculum
{
    private static readonly Dictionary<int, Book> Books = new()
    {
        [5] = new Book(5, Toan5.Topics, Toan5.Lessons),
    };

    // Dữ liệu quyển sách thật chỉ có cho lớp 5. Lớp khác sẽ mượn lớp gần nhất.
    public static int[] Grades => [.. Books.Keys.Order()];

    public static bool Has(int grade) => Books.ContainsKey(grade);

    public static int ClampGrade(int grade)
    {
        // A grade that is not registered falls back to the registered grade at the smallest
        // distance, so 3 becomes 5.
        return Has(grade) ? grade : Books.Keys.OrderBy(g => Math.Abs(g - grade)).First();
    }

    public static Book Get(int grade) => Books[ClampGrade(grade)];
}
