using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Core;

public sealed class UpdateInfo { public string Version { get; set; } = ""; public string Url { get; set; } = ""; public string Sha256 { get; set; } = ""; }

// Gọi máy chủ đám mây (ServerUrl trong App.config). Lỗi mạng ném HttpRequestException / TaskCanceledException.
sealed class Cloud(string baseUrl)
{
    readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };
    public string Token { get; set; } = "";

    async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body)
    {
        var req = new HttpRequestMessage(method, path);
        if (Token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, Json.Opt), Encoding.UTF8, "application/json");
        return await _http.SendAsync(req);
    }

    async Task<T> Read<T>(HttpResponseMessage r)
    {
        r.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await r.Content.ReadAsStringAsync(), Json.Opt) ?? throw new JsonException("Máy chủ trả về rỗng");
    }

    public async Task<PairResponse> Pair(string email, string password, string machine)
    {
        using var r = await Send(HttpMethod.Post, "api/pair", new { email, password, machine });
        if (r.StatusCode == HttpStatusCode.Unauthorized) throw new UserError("Sai email hoặc mật khẩu tài khoản.");
        return await Read<PairResponse>(r);
    }

    public async Task<T> Post<T>(string path, object body) { using var r = await Send(HttpMethod.Post, path, body); return await Read<T>(r); }

    public async Task Post(string path, object body) { using var r = await Send(HttpMethod.Post, path, body); r.EnsureSuccessStatusCode(); }

    /// <summary>null khi máy chủ chưa có bản cập nhật (404).</summary>
    public async Task<UpdateInfo?> Update()
    {
        using var r = await Send(HttpMethod.Get, "api/update", null);
        return r.StatusCode == HttpStatusCode.NotFound ? null : await Read<UpdateInfo>(r);
    }

    public Task<byte[]> Download(string url) => _http.GetByteArrayAsync(url);
}
