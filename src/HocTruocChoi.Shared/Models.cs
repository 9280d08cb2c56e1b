/*
 * Data shapes shared across the program for pairing a device, syncing settings and commands,
 * requesting quiz questions, showing them, and reporting quiz results, device events and app and
 * web activity. Every type is a plain settable-property class whose strings and lists default to
 * empty rather than null. ChildProfile is the one type with behavior: Normalize forces its
 * settings into fixed ranges in a set order, and Copy duplicates it.
 */
namespace HocTruocChoi.Shared;

public sealed class SolveStep { public string Label { get; set; } = ""; public string Expr { get; set; } = ""; }
public sealed class QuizRequest
{
    public int Grade { get; set; } = 5;
    public int Lesson { get; set; } = 1;
    public int Count { get; set; } = 10;
    public bool Test { get; set; }
    public List<SimilarHint> Similar { get; set; } = [];
    public string WinUser { get; set; } = "";
}
public sealed class PairResponse { public string DeviceId { get; set; } = ""; public string Token { get; set; } = ""; }
/// <summary>
/// Settings for one child; SyncResponse carries one as Default and one per AccountProfile.
/// </summary>
public sealed class ChildProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Grade { get; set; } = 5;
    public int CurrentLesson { get; set; } = 1;
    public int QuestionCount { get; set; } = 10;
    public int PassScore { get; set; } = 8;
    public int UnlockMinutes { get; set; } = 45;
    public int WarnMinutes { get; set; } = 5;
    /// <summary>
    /// Clamps each setting in place and returns the same instance so calls can be chained; the step
    /// order matters because later bounds are built from values fixed by earlier steps.
    /// </summary>
    public ChildProfile Normalize()
    {
        Grade = Math.Clamp(Grade, 1, 9);
        QuestionCount = Math.Clamp(QuestionCount, 3, 20);
        // Runs after QuestionCount is clamped, so the pass mark can never exceed the question
        // count: QuestionCount 25 and PassScore 22 become 20 and 20.
        PassScore = Math.Clamp(PassScore, 1, QuestionCount);
        UnlockMinutes = Math.Clamp(UnlockMinutes, 5, 240);
        // UnlockMinutes is clamped first, so the upper bound here is at least 4 and never below
        // the lower bound of 0, which would make Math.Clamp throw. With UnlockMinutes 5 and
        // WarnMinutes 10, the result is 4; with UnlockMinutes 120, the cap is 30.
        WarnMinutes = Math.Clamp(WarnMinutes, 0, Math.Min(30, UnlockMinutes - 1));
        // Uses the Grade already clamped to 1..9, so the lesson is bounded by that grade's
        // curriculum.
        CurrentLesson = Curriculum.Get(Grade).Clamp(CurrentLesson);
        if (Name.Length > 30) Name = Name[..30];
        return this;
    }
    /// <summary>
    /// MemberwiseClone gives a shallow copy, but every member is a string or an int, so changing or
    /// normalizing the copy leaves the original untouched.
    /// </summary>
    public ChildProfile Copy() => (ChildProfile)MemberwiseClone();
}
public sealed class AccountProfile { public string WinUser { get; set; } = ""; public ChildProfile Child { get; set; } = new(); }
public sealed class SyncResponse
{
    public bool Licensed { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public List<AccountProfile> Accounts { get; set; } = [];
    public ChildProfile Default { get; set; } = new();
    public List<DeviceCommand> Commands { get; set; } = [];
    /// <summary>
    /// Nullable, so a response can leave the license end date out entirely.
    /// </summary>
    public DateTime? LicenseUntil { get; set; }
}
public sealed class ResultItem
{
    public bool Correct { get; set; }
    public string Text { get; set; } = "";
    public string Given { get; set; } = "";
    public string CorrectText { get; set; } = "";
    public int Lesson { get; set; }
    public string Section { get; set; } = "";
    public double Earned { get; set; }
    public double Max { get; set; }
}
public sealed class ActivityReport { public List<UserActivity> Users { get; set; } = []; }
public sealed class UserActivity
{
    public string WinUser { get; set; } = "";
    public List<AppUse> Apps { get; set; } = [];
    public List<WebVisit> Visits { get; set; } = [];
}
public sealed class DeviceEvent
{
    public string Type { get; set; } = "";
    public string WinUser { get; set; } = "";
    public int Grade { get; set; }
    public int Lesson { get; set; }
}

/// <summary>
/// Carries both a count result (Score of Total) and a fractional one (Points of MaxPoints),
/// alongside the per-question items.
/// </summary>
public sealed class ResultReport
{
    public string ChildId { get; set; } = "";
    public string WinUser { get; set; } = "";
    public int Grade { get; set; }
    public int Score { get; set; }
    public int Total { get; set; }
    public List<ResultItem> Items { get; set; } = [];
    public double Points { get; set; }
    public double MaxPoints { get; set; }
    public bool Passed { get; set; }
    public int Lesson { get; set; }
    public int UnlockMinutes { get; set; }
}
public sealed class SimilarHint
{
    public string Key { get; set; } = "";
    public int Lesson { get; set; }
    public string Section { get; set; } = "";
    public string Text { get; set; } = "";
}
public sealed class DeviceCommand
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string WinUser { get; set; } = "";
    public int Minutes { get; set; }
}
public sealed class AppUse { public string Name { get; set; } = ""; public string Day { get; set; } = ""; public int Seconds { get; set; } }
public sealed class WebVisit
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime At { get; set; }
    public string Browser { get; set; } = "";
}
public sealed class QuestionView
{
    public string Id { get; set; } = "";
    public int Index { get; set; }
    public int Total { get; set; }
    public string Text { get; set; } = "";
    public string Kind { get; set; } = "";
    public List<string> Choices { get; set; } = [];
    public string Unit { get; set; } = "";
    public int Lesson { get; set; }
    public double Points { get; set; }
}
