using System.Text;

namespace HocTruocChoi;

/// <summary>Một dòng JSON UTF-8 kết thúc bằng \n mỗi chiều, trên pipe giữa cửa sổ và dịch vụ.</summary>
static class PipeIo
{
    public static async Task WriteLine(Stream s, string line, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await s.WriteAsync(bytes, 0, bytes.Length, ct);
        await s.FlushAsync(ct);
    }

    /// <summary>Đọc từng byte tới \n để không lấy mất phần của dòng sau; null khi đầu kia đóng.</summary>
    public static async Task<string?> ReadLine(Stream s, CancellationToken ct)
    {
        var buf = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, 0, 1, ct) == 0)
                return buf.Length == 0 ? null : Encoding.UTF8.GetString(buf.ToArray());
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(buf.ToArray()).TrimEnd('\r');
            buf.WriteByte(one[0]);
        }
    }
}
