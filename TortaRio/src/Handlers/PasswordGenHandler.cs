/*
 * Generates passwords and passphrases from the launcher query, using RandomNumberGenerator for
 * every random choice. GetItemsAsync parses the query into a passphrase word count, or a length
 * and character-set mode. It then returns a header, five generated candidates and usage hints.
 * Each candidate carries a ("copy", value) tuple as Data. ExecuteAsync recognizes that tuple and
 * puts the value on the clipboard, while the header and hints carry null Data and do nothing.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>
/// 비밀번호 생성기
/// pwd            → 강력 비밀번호 5개 생성
/// pwd 20         → 20자 강력
/// pwd alpha      → 알파뉴메릭만
/// pwd pin        → 숫자만
/// pwd passphrase → 단어 조합 패스프레이즈
/// </summary>
public class PasswordGenHandler : IActionHandler
{
    private const string LowerChars   = "abcdefghijklmnopqrstuvwxyz";
    private const string UpperChars   = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string DigitChars   = "0123456789";
    /// <summary>
    /// Serves two roles: it is one of the strong mode's categories, and GetStrengthLabel uses it to
    /// decide whether a password contains a special character.
    /// </summary>
    private const string SpecialChars = "!@#$%^&*()-_=+[]{}|;:,.<>?";

    // 기억하기 쉬운 단어 목록
    private static readonly string[] WordList =
    [
        "apple","bridge","cloud","dawn","eagle","flame","grape","harbor",
        "ivory","jungle","kite","lemon","maple","night","ocean","pearl",
        "quartz","river","storm","tiger","ultra","violet","water","xenon",
        "yellow","zenith","amber","blaze","cedar","delta","ember","frost",
        "glass","honey","iron","jade","knot","lunar","mango","nova","orbit",
        "prism","quest","range","solar","track","umbra","valor"
    ];

    public string Prefix => "pwd";

    public PluginMetadata Metadata => new(
        Id:   "PasswordGen",
        Name: "PasswordGen",
        Description: "비밀번호 생성기 — 길이 · 복잡도 · 패스프레이즈",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim().ToLowerInvariant();
        var items = new List<LauncherItem>();

        // A prefix match, so any query starting with "phrase" or "passphrase" takes this branch.
        if (q.StartsWith("passphrase") || q.StartsWith("phrase"))
        {
            // 패스프레이즈 모드: pwd passphrase [word_count]
            int wordCount = 4;
            // Splitting on single spaces keeps empty entries. "passphrase  6" with two spaces
            // leaves parts[1] empty and keeps the default of 4 words.
            var parts = q.Split(' ');
            // The count is clamped to 2..8, so "passphrase 12" yields 8 words.
            if (parts.Length >= 2 && int.TryParse(parts[1], out var wc))
                wordCount = Math.Clamp(wc, 2, 8);

            items.Add(new LauncherItem(
                "패스프레이즈 생성",
                $"{wordCount}단어 조합 · 기억하기 쉬운 형식",
                null, null, null, "\uE8D4"));

            // Each call draws fresh random values, so the five phrases differ and change on every
            // keystroke.
            for (int i = 0; i < 5; i++)
            {
                var phrase = GeneratePassphrase(wordCount);
                var entropy = EstimateEntropy(phrase);
                items.Add(new LauncherItem(
                    phrase,
                    $"엔트로피: ~{entropy}bit",
                    null,
                    ("copy", phrase),
                    null,
                    "\uE8D4"));
            }
        }
        else
        {
            // 파싱: "pwd <길이> <모드>" or "pwd <모드>"
            int length = 16;
            string mode = "strong";

            // With no usable tokens the defaults apply: 16 characters in strong mode.
            var parts = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1 && int.TryParse(parts[0], out var len))
            {
                // A leading number sets the length, clamped to 4..128. A second token is taken as
                // the mode without checking it.
                length = Math.Clamp(len, 4, 128);
                if (parts.Length >= 2) mode = parts[1];
            }
            else if (parts.Length >= 1 && parts[0] is "strong" or "alpha" or "pin" or "simple")
            {
                // A mode word given alone keeps the default length of 16.
                mode = parts[0];
            }

            // Unrecognized modes fall back to the full four-category charset and the "strong"
            // label.
            var charset = BuildCharset(mode);
            var label = mode switch
            {
                "alpha"  => "알파뉴메릭 (대소문자+숫자)",
                "pin"    => "숫자 PIN",
                "simple" => "간단 (소문자+숫자)",
                _        => "강력 (대소문자+숫자+특수)",
            };

            items.Add(new LauncherItem(
                $"비밀번호 생성  {length}자",
                label,
                null, null, null, "\uE8D4"));

            for (int i = 0; i < 5; i++)
            {
                var pw = GeneratePassword(charset, length, mode);
                var strength = GetStrengthLabel(pw);
                items.Add(new LauncherItem(
                    pw,
                    strength,
                    null,
                    ("copy", pw),
                    null,
                    "\uE8D4"));
            }

            // 사용법
            items.Add(new LauncherItem("pwd <길이> alpha", "알파뉴메릭 (특수문자 제외)", null, null, null, "\uE946"));
            items.Add(new LauncherItem("pwd <길이> pin",   "숫자만 (PIN 코드)",          null, null, null, "\uE946"));
            items.Add(new LauncherItem("pwd passphrase",   "단어 조합 패스프레이즈",     null, null, null, "\uE946"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // A value tuple like ("copy", pw) implements ITuple, which lets Data be matched by length
        // and element types.
        if (item.Data is ITuple { Length: 2 } tuple
            && tuple[0] is "copy"
            && tuple[1] is string pw)
        {
            try
            {
                // The clipboard is set synchronously on the UI thread. Any exception becomes a
                // failure notification.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(pw));
                NotificationService.Notify("비밀번호", "클립보드에 복사했습니다.");
            }
            catch
            {
                NotificationService.Notify("비밀번호", "클립보드 복사에 실패했습니다. 다시 시도하세요.");
            }
        }
        return Task.CompletedTask;
    }

    // ─── 비밀번호 생성 로직 ───────────────────────────────────────────────────

    private static string BuildCharset(string mode) => mode switch
    {
        "pin"     => DigitChars,
        "alpha"   => LowerChars + UpperChars + DigitChars,
        "simple"  => LowerChars + DigitChars,
        _         => LowerChars + UpperChars + DigitChars + SpecialChars,
    };

    private static string GeneratePassword(string charset, int length, string mode)
    {
        // Only the literal mode "strong" gets one guaranteed character from each category. Other
        // modes draw every character uniformly from their charset.
        if (mode == "strong" && length >= 4)
        {
            // 각 카테고리에서 최소 1개 보장
            var required = new[]
            {
                RandomChar(LowerChars), RandomChar(UpperChars),
                RandomChar(DigitChars), RandomChar(SpecialChars)
            };
            // The remaining length minus 4 is filled from the full charset. For length 16, that is
            // 4 guaranteed plus 12 random characters.
            var remainder = (Enumerable.Range(0, length - required.Length)
                .Select(_ => RandomChar(charset))).ToList();

            var combined = required.Concat(remainder).ToArray();
            // Shuffling keeps the guaranteed characters from always sitting in the first four
            // positions.
            Shuffle(combined);
            return new string(combined);
        }
        return new string(Enumerable.Range(0, length).Select(_ => RandomChar(charset)).ToArray());
    }

    private static string GeneratePassphrase(int wordCount)
    {
        var words = Enumerable.Range(0, wordCount)
            .Select(_ => WordList[RandomInt(WordList.Length)])
            .ToArray();
        // The number suffix is always four digits, from 1000 to 9999.
        var num = RandomInt(9000) + 1000;
        var sep = new[] { "-", "_", ".", "!" }[RandomInt(4)];
        // The chosen separator joins the words and the number, e.g. "cedar-nova-iron-4821".
        return string.Join(sep, words) + sep + num;
    }

    private static char RandomChar(string charset) => charset[RandomInt(charset.Length)];

    /// <summary>
    /// Returns a value in [0, max) from the cryptographic generator, without the bias that a modulo
    /// would introduce.
    /// </summary>
    private static int RandomInt(int max)
        => RandomNumberGenerator.GetInt32(max);

    private static void Shuffle<T>(T[] arr)
    {
        for (int i = arr.Length - 1; i > 0; i--)
        {
            // A Fisher–Yates step: j is drawn from 0..i inclusive, so every permutation is equally
            // likely.
            int j = RandomInt(i + 1);
            (arr[i], arr[j]) = (arr[j], arr[i]);
        }
    }

    private static string GetStrengthLabel(string pw)
    {
        var hasLower   = pw.Any(char.IsLower);
        var hasUpper   = pw.Any(char.IsUpper);
        var hasDigit   = pw.Any(char.IsDigit);
        var hasSpecial = pw.Any(c => SpecialChars.Contains(c));
        int score = (hasLower?1:0)+(hasUpper?1:0)+(hasDigit?1:0)+(hasSpecial?1:0);

        // Length and category count must both reach a tier. A 16-character strong password with
        // all four categories is "강함", and an 8-digit PIN scores 1 and is "약함".
        var strength = pw.Length >= 24 && score >= 4 ? "매우 강함 🔐"
            : pw.Length >= 16 && score >= 3          ? "강함 🔒"
            : pw.Length >= 12 && score >= 2           ? "보통 🔑"
            : "약함 ⚠";

        return $"{strength}  ·  {pw.Length}자";
    }

    private static int EstimateEntropy(string pw)
    {
        // 대략적 엔트로피 추정 (단어 선택 + 숫자 + 구분자)
        var parts = pw.Split('-', '_', '.', '!');
        // The last segment is the number, so the word count is the segment count minus one.
        int words = Math.Max(parts.Length - 1, 0);
        // This adds bits for the word choices, the 9000 possible numbers and the 4 separators.
        // With 48 words and 4 words, that is 4×5.585 + 13.136 + 2 ≈ 37.5, reported as 37.
        return (int)(words * Math.Log2(WordList.Length) + Math.Log2(9000) + Math.Log2(4));
    }
}
