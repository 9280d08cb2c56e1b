using System.Text.Json.Nodes;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Tests;

public sealed class EngineTests
{
    /// <summary>
    /// The first changePassword needs no login because no parent password is set yet.
    /// </summary>
    static Rig WithParent()
    {
        var r = new Rig();
        r.Ok("changePassword", new { newPassword = "1234" });
        return r;
    }

    [Fact]
    public void LockLoopSpendsTimeOnlyWhileSeenAndUnlocked()
    {
        var r = WithParent();
        var s = r.Ok("state")!;
        Assert.Equal((true, 0, 300, "Ôn tập số tự nhiên"), ((bool)s["locked"]!, (int)s["remainingSec"]!, (int)s["warnSec"]!, (string)s["lessonTitle"]!));
        Assert.Equal("Con chưa có giờ chơi. Làm bài để được chơi nhé!", r.Error("play"));
        // One minute is 60 seconds, and two seen seconds leave 58.
        r.Ok("unlockNow", new { token = r.Login(), minutes = 1 });
        r.Now = r.Now.AddSeconds(2); r.Engine.Tick();
        Assert.Equal((false, 58), ((bool)r.Ok("state")!["locked"]!, (int)r.Ok("state")!["remainingSec"]!));
        r.Now = r.Now.AddSeconds(10); r.Engine.Tick();           // cửa sổ khoá không hỏi nữa: không tính giờ
        Assert.True((bool)r.Ok("pause")!["locked"]!);
        r.Now = r.Now.AddSeconds(3); r.Engine.Tick();            // đang tạm dừng: không tính giờ
        Assert.Equal((false, 58), ((bool)r.Ok("play")!["locked"]!, (int)r.Ok("state")!["remainingSec"]!));
        r.Now = r.Now.AddSeconds(4); r.Engine.Tick();
        // Each second is seen through a state call. Sixty of them exceed the 58 left, so time runs
        // out and the lock returns.
        for (var i = 0; i < 60; i++) { r.Now = r.Now.AddSeconds(1); r.Ok("state"); r.Engine.Tick(); }
        Assert.Equal((true, 0), ((bool)r.Ok("state")!["locked"]!, (int)r.Ok("state")!["remainingSec"]!));
    }

    /// <summary>
    /// Maps each question id to its right answer.
    /// </summary>
    static Dictionary<string, TestAnswer> AllRight(List<Question> qs) => qs.ToDictionary(q => q.Id, Rig.Right);

    [Fact]
    public void TestPaperDraftSubmitAndReview()
    {
        var r = new Rig();
        var start = r.Ok("startQuiz")!;
        Assert.True((bool)start["test"]!);
        Assert.Equal(12, start["paper"]!["sections"]!.AsArray().Sum(s => s!["items"]!.AsArray().Count));
        var qs = r.Questions();
        var word = qs.First(q => q.Kind == "word");
        var answers = AllRight(qs);
        // This is a wrong value for the word problem, as the zero score below shows.
        answers[word.Id] = new TestAnswer { Value = "1" };
        r.Ok("saveDraft", new { answers });
        Assert.Equal("1", (string)r.Ok("startQuiz")!["draft"]![word.Id]!["value"]!);
        // Reopening gives the same paper, not a new draw.
        Assert.Equal(qs, r.Questions());

        var res = r.Ok("submit", new { answers })!;
        // The missed word problem costs 2 points, from 10 down to 8, which still passes with 45
        // minutes.
        Assert.Equal((8.0, 10.0, true, 45), ((double)res["points"]!, (double)res["maxPoints"]!, (bool)res["passed"]!, (int)res["unlockMinutes"]!));
        var item = res["items"]!.AsArray().Single(i => (string)i!["id"]! == word.Id)!;
        Assert.Equal((false, 0.0), ((bool)item["full"]!, (double)item["earned"]!));
        Assert.NotEmpty(item["solution"]!.AsArray());
        var s = r.Ok("state")!;
        // 45 minutes is 2700 seconds, and the child stays locked and paused until Play.
        Assert.Equal((true, true, 2700, 8.0), ((bool)s["locked"]!, (bool)s["paused"]!, (int)s["remainingSec"]!, (double)s["last"]!["points"]!));
        // A submitted paper is closed, so a second submit is refused.
        Assert.Equal("Con chưa mở bài làm.", r.Error("submit", new { answers }));

        r.Ok("startQuiz");
        // The next paper holds exactly one review of the missed question.
        Assert.Single(r.Questions(), q => q.ReviewOf == word.Id);
    }

    [Fact]
    public void WrongBankDropsAReviewWhenRightOrAfterThreeAsks()
    {
        string Miss(Rig r)
        {
            r.Ok("startQuiz");
            var qs = r.Questions();
            var answers = AllRight(qs);
            var miss = qs.First(q => q.Kind == "word" && q.ReviewOf.Length == 0);
            // An empty answer counts as wrong.
            answers[miss.Id] = new TestAnswer();
            r.Ok("submit", new { answers });
            return miss.Id;
        }
        // Lần đầu sai; câu ôn làm sai 3 lần thì bỏ khỏi ngân hàng câu sai.
        var r = new Rig();
        var id = Miss(r);
        for (var ask = 0; ask < 3; ask++)
        {
            r.Ok("startQuiz");
            var qs = r.Questions();
            var review = Assert.Single(qs, q => q.ReviewOf == id);
            var answers = AllRight(qs);
            answers[review.Id] = new TestAnswer();
            r.Ok("submit", new { answers });
        }
        r.Ok("startQuiz");
        Assert.DoesNotContain(r.Questions(), q => q.ReviewOf == id);

        // Câu ôn làm đúng thì bỏ ngay.
        var r2 = new Rig();
        id = Miss(r2);
        r2.Ok("startQuiz");
        // All answers are right, including the review, so the review is dropped at once.
        r2.Ok("submit", new { answers = AllRight(r2.Questions()) });
        r2.Ok("startQuiz");
        Assert.DoesNotContain(r2.Questions(), q => q.ReviewOf == id);
    }

    [Fact]
    public void TestPaperBelowPassPointsGrantsNothing()
    {
        var r = new Rig();
        r.Ok("startQuiz");
        var qs = r.Questions();
        var answers = AllRight(qs);
        answers[qs.First(q => q.Kind == "word").Id] = new TestAnswer();
        answers[qs.First(q => q.Section == "calc").Id] = new TestAnswer();
        var res = r.Ok("submit", new { answers })!;
        // Missing the word problem (2 points) and one calc item gives 7.5, so that calc item is
        // worth 0.5 and the pass mark lies above 7.5 and no higher than 8.
        Assert.Equal((7.5, false, 0), ((double)res["points"]!, (bool)res["passed"]!, (int)res["unlockMinutes"]!));
        Assert.True((bool)r.Ok("state")!["locked"]!);
    }

    [Fact]
    public void ParentUnlocksLocksAndLogsOut()
    {
        var r = WithParent();
        var token = r.Login();
        // The 500 minutes are capped at 240, as the assert below shows.
        r.Ok("unlockNow", new { token, minutes = 500, user = "be" });
        // Locking keeps the remaining time and sets hold.
        r.Ok("lockNow", new { token, user = "be" });
        var be = r.Ok("getSettings", new { token })!["users"]!.AsArray().Single(u => (string)u!["user"]! == "be")!;
        Assert.Equal((true, true, 240 * 60, 5), ((bool)be["locked"]!, (bool)be["hold"]!, (int)be["remainingSec"]!, (int)be["profile"]!["grade"]!));
        // Without a user, lockNow acts on the current user.
        r.Ok("lockNow", new { token });
        Assert.True((bool)r.Ok("state")!["hold"]!);
        r.Ok("changePassword", new { token, newPassword = "abcd" });
        r.Ok("parentLogout", new { token });
        var after = r.Call("getSettings", new { token });
        Assert.True((bool)after["needLogin"]!);
        Assert.Equal("Sai mật khẩu.", r.Error("parentLogin", new { password = "1234" }));
        r.Login("abcd");

        // Khởi động lại: giờ chơi, lệnh khoá và mật khẩu vẫn còn.
        var again = new Rig(pf: r.Pf);
        Assert.Equal((true, 240 * 60), ((bool)again.Ok("state", user: "be")!["hold"]!, (int)again.Ok("state", user: "be")!["remainingSec"]!));
        again.Login("abcd");
    }

    [Fact]
    public void ParentLoginLockoutAndTokenExpiry()
    {
        var r = new Rig();
        Assert.Equal("Máy chưa đặt mật khẩu bố mẹ.", r.Error("parentLogin", new { password = "1234" }));
        Assert.Equal("Mật khẩu cần ít nhất 4 ký tự.", r.Error("changePassword", new { newPassword = "12" }));
        r.Ok("changePassword", new { newPassword = "1234" });
        // Once a password exists, changing it needs a parent login.
        Assert.True((bool)r.Call("changePassword", new { newPassword = "5678" })["needLogin"]!);
        Assert.Equal("Nhập mật khẩu bố mẹ.", r.Error("parentLogin", new { password = "" }));
        for (var i = 0; i < 4; i++) Assert.Equal("Sai mật khẩu.", r.Error("parentLogin", new { password = "0000" }));
        // The fifth wrong try starts a five-minute lockout.
        Assert.Equal("Nhập sai nhiều lần. Thử lại sau 5 phút.", r.Error("parentLogin", new { password = "0000" }));
        r.Now = r.Now.AddMinutes(4);
        // During the lockout even the right password is refused.
        Assert.Equal("Nhập sai nhiều lần. Thử lại sau 1 phút.", r.Error("parentLogin", new { password = "1234" }));
        r.Now = r.Now.AddMinutes(1).AddSeconds(1);
        var token = r.Login();

        // Each use keeps the token alive: 58 minutes in total still pass, but 31 idle minutes
        // expire it.
        r.Now = r.Now.AddMinutes(29);
        r.Ok("getSettings", new { token });
        r.Now = r.Now.AddMinutes(29);
        r.Ok("getSettings", new { token });
        r.Now = r.Now.AddMinutes(31);
        var expired = r.Call("getSettings", new { token });
        Assert.Equal((false, true), ((bool)expired["ok"]!, (bool)expired["needLogin"]!));
        Assert.True((bool)r.Call("unlockNow", new { minutes = 5 })["needLogin"]!);
    }

    [Fact]
    public void UninstallChecksThePasswordAgain()
    {
        var r = WithParent();
        var token = r.Login();
        // The password is checked again even with a valid token.
        Assert.Equal("Sai mật khẩu.", r.Error("uninstall", new { token, password = "0000" }));
        Assert.False(r.Pf.Uninstalled);
        r.Ok("uninstall", new { token, password = "1234" });
        Assert.True(r.Pf.Uninstalled);
        Assert.Equal("Máy chưa ghép với tài khoản bố mẹ.", r.Error("checkUpdate", new { token }));
    }

    [Fact]
    public void BadRequestsAnswerNotOk()
    {
        var r = new Rig();
        var bad = r.Raw("{\"id\":7,");
        Assert.False((bool)bad["ok"]!);
        Assert.Equal("Yêu cầu không hợp lệ", (string)r.Raw("[1]")["error"]!);
        Assert.Equal("Lệnh không hợp lệ", r.Error("format"));
        // Activity is accepted only from the UI.
        Assert.Equal("Lệnh không hợp lệ", r.Error("activity", new { apps = new[] { new { name = "game.exe", seconds = 60 } } }));
        // 70,000 bytes is over the request size limit.
        Assert.Equal("Yêu cầu quá lớn", (string)r.Raw(new string(' ', 70_000))["error"]!);
        // The request id is echoed back in the answer.
        Assert.Equal(7, (int)r.Raw("{\"id\":7,\"cmd\":\"next\"}")["id"]!);
        Assert.Equal("Con chưa mở bài làm.", r.Error("answer", new { id = "x", value = "1" }));
    }
}
