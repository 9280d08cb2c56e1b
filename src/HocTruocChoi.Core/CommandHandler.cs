/*
 * Turns one JSON request string into one JSON reply string. Handle checks the request's size and
 * shape, reads id, cmd and args, and passes them to Dispatch. Dispatch maps each command name onto
 * a LockEngine call, using the small Str, Int and Answers readers for arguments. Whatever Dispatch
 * returns becomes the data of a success reply built by Reply. A thrown exception becomes a failure
 * reply carrying the same id, where only UserError messages and a few expected exception kinds
 * reach the caller as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Core;

// Xử lý các lệnh, trả mã theo ReplyCode (không lộ lỗi nội bộ)
public sealed class CommandHandler
{
    private readonly LockEngine engine;
    private readonly IPlatform platform;
    /// <summary>
    /// Compared with the string's character count before parsing, so an oversize request is
    /// rejected without building a JSON tree.
    /// </summary>
    public const int MaxRequestBytes = 64 * 1024;

    public CommandHandler(LockEngine engine, IPlatform platform) { this.engine = engine; this.platform = platform; }

    /// <summary>fromUi: lời gọi nội bộ từ popup của đúng Windows user (có identity Windows);
    /// từ IPC phải false (chống giả mạo user).</summary>
    public async Task<string> Handle(string requestJson, string user, bool fromUi = false)
    {
        // Declared outside the try so every catch block can still echo the id; it stays null when
        // the failure comes before the id is read, e.g. on malformed JSON.
        JsonNode? id = null;
        try
        {
            if (requestJson.Length > MaxRequestBytes) throw new UserError("Yêu cầu quá lớn");
            if (JsonNode.Parse(requestJson) is not JsonObject req) throw new UserError("Yêu cầu không hợp lệ");
            // DeepClone gives the reply its own copy of the id node, whatever JSON type the caller
            // sent.
            id = req["id"]?.DeepClone();
            // A missing or null cmd becomes the empty string, which matches no case in Dispatch
            // and so ends as an invalid-command UserError.
            var cmd = (string?)req["cmd"] ?? "";
            // Missing or non-object args become an empty object, so every argument reader falls
            // back to null or its default.
            var a = req["args"] as JsonObject ?? new JsonObject();
            var data = await Dispatch(cmd, a, user, fromUi);
            return Reply(id, true, data, null, false);
        }
        catch (UserError e)
        {
            return Reply(id, false, null, e.Message, e.NeedLogin);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            platform.Log("Lỗi lệnh: " + e);
            // Network and cancellation errors get one fixed connection message; the other listed
            // kinds pass their own message through.
            return Reply(id, false, null, e is System.Net.Http.HttpRequestException or TaskCanceledException
                ? "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại." : e.Message, false);
        }
        catch (Exception e)
        {
            // Any other exception is logged in full but answered with a generic message, so
            // internal detail stays in the log.
            platform.Log("Lỗi không lường trước: " + e);
            return Reply(id, false, null, "Có lỗi xảy ra, thử lại nhé.", false);
        }
    }

    /// <summary>
    /// Yields null when the key is missing or holds a non-string value, e.g. a number 5 gives null
    /// rather than "5".
    /// </summary>
    private static string? Str(JsonObject a, string k) => (a[k] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
    /// <summary>
    /// Tries an int, then a double truncated by the cast (2.9 gives 2), then a numeric string ("45"
    /// gives 45); anything else gives def.
    /// </summary>
    private static int Int(JsonObject a, string k, int def = 0)
    {
        if (a[k] is not JsonValue v) return def;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return int.TryParse(Str(a, k), out var n) ? n : def;
    }
    /// <summary>
    /// Null when answers is absent or not a JSON object; otherwise deserialized with the shared
    /// Json.Opt options.
    /// </summary>
    private static Dictionary<string, TestAnswer>? Answers(JsonObject a)
        => a["answers"] is JsonObject o ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, TestAnswer>>(o, Json.Opt) : null;

    private async Task<object?> Dispatch(string cmd, JsonObject a, string user, bool fromUi)
    {
        // The token is read once for all parent commands and is null when not sent.
        var tk = Str(a, "token");
        switch (cmd)
        {
            case "ping":        return new { pong = true };
            case "state":       return engine.State(user);
            case "refresh":     await engine.Sync(); return engine.State(user);
            case "startQuiz":   return await engine.StartQuiz(user);
            case "play":        return engine.Play(user);
            case "pause":       return engine.Pause(user);
            case "answer":      return engine.Answer(user, Str(a, "id") ?? "", Str(a, "value"));
            case "next":        return engine.Next(user);
            case "saveDraft":   engine.SaveDraft(user, Answers(a)); return null;
            case "submit":      return engine.Submit(user, Answers(a));
            case "pairLogin":   return new { name = await engine.PairLogin(user, Str(a, "email"), Str(a, "password")) };
            case "parentLogin": return new { name = engine.ParentLogin(Str(a, "password")) };
            case "parentLogout":engine.ParentLogout(tk); return null;
            case "getSettings": return engine.GetSettings(tk);
            case "changePassword": engine.ChangePassword(tk, Str(a, "newPassword")); return null;
            // Minutes defaults to 30 when absent or unparsable; the args user names an optional
            // target, separate from the caller.
            case "unlockNow":   engine.ParentUnlock(tk, user, Int(a, "minutes", 30), Str(a, "user")); return null;
            case "lockNow":     engine.ParentLock(tk, user, Str(a, "user")); return null;
            case "checkUpdate": return await engine.CheckUpdate(tk);
            case "applyUpdate": return await engine.ApplyUpdate(tk);
            case "uninstall":   engine.Uninstall(tk, Str(a, "password")); return null;
            case "activity":
                // Chỉ nhận từ popup của đúng user (Windows identity); IPC bị chặn.
                if (!fromUi) break;
                // At most 20 entries are taken, non-object entries are skipped, and a missing name
                // or seconds becomes "" or 0.
                engine.ReportApps(user, (a["apps"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Take(20).Select(o => (Str(o, "name") ?? "", Int(o, "seconds"))));
                return null;
        }
        // Reached for unknown names and for activity calls not from the UI, so both get the same
        // invalid-command reply.
        throw new UserError("Lệnh không hợp lệ");
    }

    /// <summary>
    /// Every reply has the same five fields; data is null on failure and error is null on success.
    /// </summary>
    private static string Reply(JsonNode? id, bool ok, object? data, string? error, bool needLogin)
        => System.Text.Json.JsonSerializer.Serialize(new { id, ok, data, error, needLogin }, Json.Opt);
}
