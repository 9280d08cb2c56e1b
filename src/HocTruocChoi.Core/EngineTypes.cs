/*
 * Plain data holders for the engine's quiz and lock state. QuizRun tracks one pass through a
 * question list: the index, the score, the per-question lock and saved draft answers. UserRuntime
 * groups one user's mutable state, including the active run, a pending prefetch task with its key,
 * and the last result.
 */
using System;
using System.Collections.Generic;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Core;

public sealed class WrongItem
{
    public string Key { get; set; } = "";
    public Question Q { get; set; } = new();
    public int Asked { get; set; }
}

public sealed class PlayBalance
{
    public long BalanceMs { get; set; }
    public bool Hold { get; set; }
    public bool Paused { get; set; }
}

public sealed class AuthState
{
    public int FailCount { get; set; }
    public DateTime BlockedUntilUtc { get; set; }
}

public sealed class LastResult
{
    public int Score { get; set; }
    public int Total { get; set; }
    public bool Passed { get; set; }
    public double Points { get; set; }
    public double MaxPoints { get; set; }
}

public sealed class QuizRun
{
    public List<Question> Questions { get; set; } = new();
    public List<ResultItem> Items { get; set; } = new();
    public Dictionary<string, TestAnswer> Draft { get; set; } = new();
    public int Index { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Set after grading so the current question cannot be answered again until Next moves on.
    /// </summary>
    public bool AnsweredCurrent { get; set; }          // khóa câu hiện tại sau khi chấm (chưa bấm Tiếp)
    /// <summary>
    /// With an empty Questions list, Done is true at once, since 0 &gt;= 0.
    /// </summary>
    public bool Done => Index >= Questions.Count;
    public bool Test { get; set; }                     // bài kiểm tra ôn tập
}

// Trạng thái riêng của mỗi user
sealed class UserRuntime
{
    public long BalanceMs;
    public bool Hold, Paused;
    public QuizRun? Run;
    public System.Threading.Tasks.Task<List<Question>>? Prefetch;
    public string PrefetchKey = "";
    public LastResult? Last;
}
