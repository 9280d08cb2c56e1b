using System.IO.Compression;
using System.Text.Json.Nodes;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Tests;

public sealed class CloudTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Pairs a fresh rig as the given Windows user, who is named "Bé An" for be and "Minh"
    /// otherwise, then sets the parent password to 1234.
    /// </summary>
    Rig Paired(string user)
    {
        var r = new Rig(server.Url);
        Assert.Equal(user == "be" ? "Bé An" : "Minh", (string)r.Ok("pairLogin", new { email = "bo@example.com", password = "matkhau123" }, user)!["name"]!);
        r.Ok("changePassword", new { newPassword = "1234" });
        return r;
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms, about 5 seconds, for data the engine sends in the
    /// background.
    /// </summary>
    static void Eventually(Func<bool> ok)
    {
        for (var i = 0; i < 50 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok());
    }

    [Fact]
    public void PairingChecksTheAccount()
    {
        var r = new Rig(server.Url);
        Assert.Equal("Nhập email và mật khẩu tài khoản.", r.Error("pairLogin", new { email = " ", password = "x" }));
        Assert.Equal("Sai email hoặc mật khẩu tài khoản.", r.Error("pairLogin", new { email = "bo@example.com", password = "sai" }));
        Assert.Equal("Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại.", new Rig().Error("pairLogin", new { email = "bo@example.com", password = "matkhau123" }));
        Paired("minh");
        var s = new Rig(server.Url, Paired("be").Pf).Ok("state", user: "be")!;
        // Licensed is false because the stub server's sync always answers so.
        Assert.Equal((true, false, 1), ((bool)s["paired"]!, (bool)s["licensed"]!, (int)s["grade"]!));
    }

    void Practice(Rig r, int wrong, bool passed)
    {
        var q = r.Ok("startQuiz", user: "be")!;
        Assert.False((bool)q["test"]!);
        var qs = r.Questions("be");
        Assert.Equal(5, qs.Count);
        // Next is refused until the current question is answered.
        Assert.Equal("Con trả lời câu này trước đã.", r.Error("next", user: "be"));
        var done = q;
        for (var i = 0; i < qs.Count; i++)
        {
            var view = i == 0 ? q["question"]! : done["question"]!;
            Assert.Equal((qs[i].Id, i, 5), ((string)view["id"]!, (int)view["index"]!, (int)view["total"]!));
            var given = i < wrong ? "-1" : Rig.Right(qs[i]).Value;
            var a = r.Ok("answer", new { id = qs[i].Id, value = given }, "be")!;
            Assert.Equal((i >= wrong, qs[i].CorrectText()), ((bool)a["correct"]!, (string)a["correctText"]!));
            Assert.Equal("Câu này đã chấm rồi, con bấm Tiếp nhé.", r.Error("answer", new { id = qs[i].Id, value = given }, "be"));
            // Starting again mid-quiz resumes the same question, already marked answered.
            var resumed = r.Ok("startQuiz", user: "be")!;
            Assert.Equal((qs[i].Id, true), ((string)resumed["question"]!["id"]!, (bool)resumed["answered"]!));
            done = r.Ok("next", user: "be")!;
        }
        Assert.Equal((true, 5 - wrong, 5, passed, passed ? 30 : 0),
            ((bool)done["done"]!, (int)done["score"]!, (int)done["total"]!, (bool)done["passed"]!, (int)done["unlockMinutes"]!));
    }

    [Fact]
    public void PracticeQuizPassesAtThePassScore()
    {
        var r = Paired("be");
        // Three right of five fails and four passes, so the pass score is 4 of 5.
        Practice(r, 2, false);
        Assert.True((bool)r.Ok("state", user: "be")!["locked"]!);
        Practice(r, 1, true);
        // 30 minutes is 1800 seconds, held paused until Play.
        Assert.Equal((true, 1800), ((bool)r.Ok("state", user: "be")!["paused"]!, (int)r.Ok("state", user: "be")!["remainingSec"]!));
        r.Now = r.Now.AddSeconds(3); r.Engine.Tick();            // đọc kết quả chưa bấm Chơi: chưa trừ giờ
        Assert.Equal((false, 1800), ((bool)r.Ok("play", user: "be")!["locked"]!, (int)r.Ok("state", user: "be")!["remainingSec"]!));
        Eventually(() => server.Received.Contains("\"childId\":\"be-an\"") && server.Received.Contains("\"passed\":true"));
    }

    [Fact]
    public void RefreshCarriesOutRemoteCommandsAndSendsActivity()
    {
        var r = Paired("minh");
        // c1 gives minh 20 minutes, which is 1200 seconds, and c2 puts be on hold.
        server.Edit(d => d["accounts"]![0]!["commands"] = JsonNode.Parse("""[{"id":"c1","type":"unlock","winUser":"minh","minutes":20},{"id":"c2","type":"lock","winUser":"be"}]"""));
        r.Ok("activity", new { apps = new[] { new { name = "game.exe", seconds = 60 } } }, fromUi: true);
        var s = r.Ok("refresh")!;
        Assert.Equal((false, 1200), ((bool)s["locked"]!, (int)s["remainingSec"]!));
        Assert.True((bool)r.Ok("state", user: "be")!["hold"]!);
        // Sync emptied the queue on the server. Whitespace is stripped because the data file is
        // written indented.
        Assert.Contains("\"commands\":[]", File.ReadAllText(server.DataFile).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
        Assert.Contains("game.exe", server.Received);
        Eventually(() => server.Received.Contains("\"type\":\"unlock\""));

        var test = r.Ok("startQuiz")!;
        Assert.True((bool)test["test"]!);
        // This user gets a 12-question test paper, unlike be's five-question practice.
        Assert.Equal(12, r.Questions().Count);
    }

    [Fact]
    public void UpdateIsDownloadedCheckedAndStarted()
    {
        var r = Paired("minh");
        var token = r.Login();
        Assert.Equal("Máy đã có bản mới nhất.", r.Error("applyUpdate", new { token }));
        using (var zip = ZipFile.Open(Path.Combine(server.Dir, "update.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("HocTruocChoi.exe").Open())) w.Write("exe");
        server.Edit(d => d["update"]!["version"] = "9.9.9");
        var check = r.Ok("checkUpdate", new { token })!;
        Assert.Equal(("1.0.0", "9.9.9", true), ((string)check["current"]!, (string)check["latest"]!, (bool)check["available"]!));
        Assert.True((bool)r.Ok("applyUpdate", new { token })!["started"]!);
        Assert.Equal("exe", File.ReadAllText(r.Pf.UpdateExe!));
        // The fixture is shared by the class, so the version is set back for later tests.
        server.Edit(d => d["update"]!["version"] = "1.0.0");
    }
}
