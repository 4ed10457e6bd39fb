/*
 * Turns the text typed after the hex prefix into launcher rows: hex encoding of text, decoding of
 * hex strings, 0x-value base conversion, hex dumps, bitwise arithmetic and byte-size units.
 * GetItemsAsync reads the clipboard, then tries the query modes in a fixed order. The first mode
 * that matches builds its rows from one of the Build helpers. Most rows carry a ("copy", text)
 * tuple in Data, which ExecuteAsync puts on the clipboard when a row is chosen.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// Hex 핸들러 — 16진수·바이트 변환 유틸리티.
/// 텍스트 ↔ hex, 바이트 덤프, 비트 연산 계산기.
///
/// 사용법:
///   hex Hello          → hex 인코딩 결과
///   hex 48656C6C6F     → 텍스트 디코딩
///   hex dump Hello     → 헥스 덤프 (offset + hex + ascii)
///   hex 0xFF           → 10진수/2진수/8진수 변환
///   hex add 0xAB 0xCD  → 비트 연산 (add/xor/and/or/not)
///   hex bytes 1024     → 크기 포맷 변환
/// </summary>
public class HexHandler : IActionHandler
{
    public string? Prefix => "hex";

    public PluginMetadata Metadata => new(
        Id:   "Hex",
        Name: "Hex",
        Description: "16진수·바이트 변환기 — 텍스트↔hex·덤프·비트연산·크기 단위",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The checks below run in a fixed order: dump, bytes, the bit operators, a 0x value, an
        // even-length hex string, then plain text. So "cafe" is four hex digits and decodes to
        // bytes CA FE rather than being encoded as a word.
        var q = query.Trim();
        var results = new List<LauncherItem>();

        // 클립보드
        string? clipboard = null;
        // The clipboard is read before any mode is chosen so that an empty query and a dump
        // without text can fall back to it; any failure just leaves it null.
        try
        {
            // STA 스레드 필수 — WPF 디스패처를 통해 읽기
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (System.Windows.Clipboard.ContainsText())
                    clipboard = System.Windows.Clipboard.GetText().Trim();
            });
        }
        catch { /* 클립보드 접근 실패 */ }

        if (string.IsNullOrWhiteSpace(q))
        {
            results.Add(new LauncherItem("16진수·바이트 변환기",
                "hex <텍스트>  /  hex <hexstr>  /  hex dump <text>  /  hex 0xFF  /  hex bytes <n>",
                null, null, null, "\uE8EF"));
            if (!string.IsNullOrWhiteSpace(clipboard))
                results.AddRange(BuildFromText(clipboard, brief: true));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub   = parts[0].ToLowerInvariant();

        // 덤프 모드
        if (sub == "dump")
        {
            // With no text after "dump", the clipboard text is dumped instead, and a null
            // clipboard becomes "" so the error row is shown.
            string? text = parts.Length > 1 ? string.Join(" ", parts[1..]) : clipboard ?? "";
            if (string.IsNullOrEmpty(text))
                results.Add(ErrorItem("텍스트를 입력하거나 클립보드에 복사하세요"));
            else
                results.AddRange(BuildDump(text));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 바이트 크기 변환
        if (sub == "bytes" && parts.Length >= 2 && long.TryParse(parts[1], out long bytesVal))
        {
            results.AddRange(BuildByteSize(bytesVal));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 비트 연산
        if (sub is "add" or "xor" or "and" or "or" or "not")
        {
            results.AddRange(BuildBitOp(sub, parts));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 단일 hex 값 해석 (0x... 또는 hex 문자열)
        if (TryParseHexValue(parts[0], out ulong hexVal))
        {
            results.AddRange(BuildFromHexValue(hexVal, parts[0]));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // hex 문자열 디코딩 시도 (공백/하이픈/콜론 허용)
        var clean = q.Replace(" ", "").Replace("-", "").Replace(":", "");
        // The even-length check is needed because the decoder reads two characters per byte; "ABC"
        // fails it and is encoded as text instead.
        if (clean.Length >= 2 && clean.Length % 2 == 0 && IsAllHex(clean))
        {
            results.AddRange(BuildFromHexString(clean));
            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        // 텍스트 인코딩
        var plain = string.Join(" ", parts);
        results.AddRange(BuildFromText(plain, brief: false));
        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows whose Data is a ("copy", string) tuple act on Enter; header and error rows
        // have null Data and do nothing. If the clipboard write throws, the notification is
        // skipped as well.
        if (item.Data is ("copy", string val))
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(val));
                TortaRio.Services.NotificationService.Notify("Hex", "클립보드에 복사했습니다.");
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ── 텍스트 → hex ──────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildFromText(string text, bool brief)
    {
        // BitConverter gives "48-69" for "Hi"; removing the dashes yields "4869", which is then
        // regrouped as "48 69".
        var bytes = Encoding.UTF8.GetBytes(text);
        var hex   = BitConverter.ToString(bytes).Replace("-", "");
        var spaced = string.Join(" ", Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));

        yield return new LauncherItem(spaced,
            $"텍스트 → Hex  ({bytes.Length} bytes)  · Enter 복사",
            null, ("copy", spaced), null, "\uE8EF");

        // With brief set, as for clipboard text under an empty query, only the spaced row above is
        // produced.
        if (!brief)
        {
            yield return CopyItem("공백 없음", hex);
            yield return CopyItem("소문자", hex.ToLowerInvariant());
            yield return CopyItem("0x 접두사", string.Join(" ", Enumerable.Range(0, hex.Length / 2).Select(i => "0x" + hex.Substring(i * 2, 2))));
            yield return CopyItem("바이트 수", $"{bytes.Length} bytes");
            // Base64도 제공
            var b64 = Convert.ToBase64String(bytes);
            yield return CopyItem("Base64", b64);
        }
    }

    // ── hex 문자열 → 텍스트 ──────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildFromHexString(string hex)
    {
        hex = hex.ToUpperInvariant();
        byte[]? bytes = null;
        string? err = null;
        // C# does not allow yield inside a try that has a catch, so a parse failure is stored in
        // err and reported after the block.
        try
        {
            bytes = Enumerable.Range(0, hex.Length / 2)
                              .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))
                              .ToArray();
        }
        catch { err = "올바른 hex 문자열이 아닙니다"; }

        if (err is not null) { yield return ErrorItem(err); yield break; }

        byte[] safeBytes = bytes!;
        // Encoding.UTF8 and Encoding.ASCII replace invalid bytes instead of throwing. The ASCII
        // row therefore differs from UTF-8, and is shown, only when some byte is 0x80 or above,
        // where ASCII gives '?'.
        string? utf8 = TrySafeUtf8(safeBytes);
        string? ascii = TrySafeAscii(safeBytes);

        yield return new LauncherItem($"Hex → 텍스트",
            $"{safeBytes.Length} bytes  · UTF-8 디코딩",
            null, null, null, "\uE8EF");

        if (utf8 is not null) yield return CopyItem("UTF-8 텍스트", utf8);
        if (ascii is not null && ascii != utf8) yield return CopyItem("ASCII 텍스트", ascii);
        yield return CopyItem("바이트 수", $"{safeBytes.Length}");

        // 숫자로도 표시 (최대 8바이트)
        if (safeBytes.Length <= 8)
        {
            var padded = new byte[8];
            // The bytes are right-aligned in an 8-byte buffer and read big-endian. For example,
            // "0100" becomes 00 00 00 00 00 00 01 00, which is 256.
            Buffer.BlockCopy(safeBytes, 0, padded, 8 - safeBytes.Length, safeBytes.Length);
            var val = BitConverter.IsLittleEndian
                ? BitConverter.ToUInt64(Enumerable.Reverse(padded).ToArray())
                : BitConverter.ToUInt64(padded);
            yield return CopyItem("정수 (big-endian)", val.ToString());
        }
    }

    // ── hex 값 변환 ──────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildFromHexValue(ulong val, string original)
    {
        yield return new LauncherItem($"{original}  =  {val}",
            "16진수 → 십진수  · Enter 복사",
            null, ("copy", val.ToString()), null, "\uE8EF");
        yield return CopyItem("십진수",    val.ToString());
        yield return CopyItem("16진수",    $"0x{val:X}");
        // Values above long.MaxValue become negative when cast, and Convert.ToString then prints
        // their 64-bit two's-complement digits, which are the same bits as the ulong.
        yield return CopyItem("8진수",     "0o" + Convert.ToString((long)val, 8));
        yield return CopyItem("이진수",    "0b" + Convert.ToString((long)val, 2));
        // Values up to 127 include control characters, which are shown as they are.
        if (val <= 127)
            yield return CopyItem("ASCII 문자", ((char)val).ToString());
        yield return CopyItem("NOT (64bit)", $"0x{~val:X16}");
    }

    // ── 헥스 덤프 ───────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildDump(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var lines = new List<string>();

        // Each row covers 16 bytes and starts with its offset as 8 hex digits, so the second row
        // begins "00000010".
        for (int i = 0; i < bytes.Length; i += 16)
        {
            var chunk = bytes.Skip(i).Take(16).ToArray();
            // The hex part is 16 pairs plus 15 spaces, which is 47 characters. Padding a short
            // last row to that width keeps its ASCII column aligned with the full rows.
            var hexPart = string.Join(" ", chunk.Select(b => $"{b:X2}")).PadRight(47);
            // Only bytes 32–126 are shown as characters; every byte of a multi-byte UTF-8
            // character appears as '.'.
            var ascPart = new string(chunk.Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
            var line = $"{i:X8}  {hexPart}  |{ascPart}|";
            lines.Add(line);
        }

        var dump = string.Join("\n", lines);
        yield return new LauncherItem("헥스 덤프",
            $"{bytes.Length} bytes  · {lines.Count} 행",
            null, ("copy", dump), null, "\uE8EF");

        // 첫 8줄만 미리보기
        foreach (var l in lines.Take(8))
            yield return new LauncherItem(l, "", null, ("copy", l), null, "\uE8EF");

        if (lines.Count > 8)
            yield return new LauncherItem($"... ({lines.Count - 8}행 더 있음)", "전체 복사하려면 상단 항목 Enter",
                null, null, null, "\uE8EF");
    }

    // ── 비트 연산 ───────────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildBitOp(string op, string[] parts)
    {
        if (op == "not")
        {
            if (parts.Length < 2 || !TryParseHexValue(parts[1], out ulong v))
            { yield return ErrorItem("예: hex not 0xFF"); yield break; }
            // The operand is truncated before inversion. For example, 0x1FF gives 0x00 as 8 bits
            // and 0xFE00 as 16 bits.
            var r8  = (byte)~(byte)v;
            var r16 = (ushort)~(ushort)v;
            yield return new LauncherItem($"NOT 0x{v:X} = 0x{r8:X2} (8bit) / 0x{r16:X4} (16bit)",
                "비트 반전",
                null, ("copy", $"0x{r8:X2}"), null, "\uE8EF");
            yield return CopyItem("NOT 8bit",  $"0x{r8:X2}  ({r8})");
            yield return CopyItem("NOT 16bit", $"0x{r16:X4}  ({r16})");
            yield return CopyItem("NOT 64bit", $"0x{~v:X16}");
            yield break;
        }

        // Both operands must carry the 0x prefix, because TryParseHexValue rejects bare digits.
        if (parts.Length < 3
            || !TryParseHexValue(parts[1], out ulong a)
            || !TryParseHexValue(parts[2], out ulong b))
        { yield return ErrorItem($"예: hex {op} 0xAB 0xCD"); yield break; }

        // ulong arithmetic here is unchecked, so add wraps modulo 2^64 rather than throwing.
        ulong result = op switch { "add" => a + b, "xor" => a ^ b, "and" => a & b, "or" => a | b, _ => 0 };
        var sym = op switch { "add" => "+", "xor" => "^", "and" => "&", "or" => "|", _ => "?" };

        yield return new LauncherItem($"0x{a:X} {sym} 0x{b:X} = 0x{result:X}",
            $"{a} {sym} {b} = {result}  · Enter 복사",
            null, ("copy", $"0x{result:X}"), null, "\uE8EF");
        yield return CopyItem("16진수", $"0x{result:X}");
        yield return CopyItem("십진수", result.ToString());
        yield return CopyItem("이진수", "0b" + Convert.ToString((long)result, 2));
    }

    // ── 바이트 크기 변환 ─────────────────────────────────────────

    private static IEnumerable<LauncherItem> BuildByteSize(long bytes)
    {
        yield return new LauncherItem($"{bytes:N0} bytes",
            "크기 단위 변환  · Enter 복사",
            null, ("copy", bytes.ToString()), null, "\uE8EF");
        yield return CopyItem("Bytes",    $"{bytes:N0}");
        // Decimal units divide by powers of 1000 and binary units by powers of 1024. For example,
        // 1024 bytes shows KB 1.024 and KiB 1.000. N0 and the fixed formats follow the current
        // culture.
        yield return CopyItem("KB (1000)",  $"{bytes / 1000.0:F3}");
        yield return CopyItem("KiB (1024)", $"{bytes / 1024.0:F3}");
        yield return CopyItem("MB (1000)",  $"{bytes / 1_000_000.0:F3}");
        yield return CopyItem("MiB (1024)", $"{bytes / (1024.0 * 1024):F3}");
        yield return CopyItem("GB (1000)",  $"{bytes / 1_000_000_000.0:F4}");
        yield return CopyItem("GiB (1024)", $"{bytes / (1024.0 * 1024 * 1024):F4}");
        // The TB row appears only from 10^12 bytes upward; negative sizes parse and print negative
        // figures.
        if (bytes >= 1_000_000_000_000L)
            yield return CopyItem("TB (1000)", $"{bytes / 1_000_000_000_000.0:F4}");
    }

    // ── 헬퍼 ────────────────────────────────────────────────────

    private static bool TryParseHexValue(string s, out ulong val)
    {
        val = 0;
        s = s.Trim();
        // Only 0x-prefixed text parses. Bare digits return false, so "48656C6C6F" reaches the
        // hex-string decoder instead. "0x" alone, or more than 16 digits, fails TryParse.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(s[2..], NumberStyles.HexNumber, null, out val);
        if (s.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(s[2..], NumberStyles.HexNumber, null, out val);
        return false;
    }

    /// <summary>
    /// Only ASCII hex digits pass; the query has already had its spaces, hyphens and colons
    /// removed.
    /// </summary>
    private static bool IsAllHex(string s) =>
        s.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'));

    private static string? TrySafeUtf8(byte[] b)
    { try { return Encoding.UTF8.GetString(b); } catch { return null; } }

    private static string? TrySafeAscii(byte[] b)
    { try { return Encoding.ASCII.GetString(b); } catch { return null; } }

    /// <summary>
    /// The label becomes the title, and the value is both the subtitle and the copied text.
    /// </summary>
    private static LauncherItem CopyItem(string label, string value) =>
        new(label, value, null, ("copy", value), null, "\uE8EF");

    /// <summary>
    /// The error row has no Data, so ExecuteAsync ignores it.
    /// </summary>
    private static LauncherItem ErrorItem(string msg) =>
        new(msg, "올바른 입력 형식을 확인하세요", null, null, null, "\uE783");
}
