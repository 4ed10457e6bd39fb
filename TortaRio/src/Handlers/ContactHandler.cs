/*
 * Keeps a small contact list in a JSON file under ApplicationData and turns "contact" queries into
 * launcher items for listing, searching, adding and deleting. GetItemsAsync only reads the file
 * and builds preview items whose Data is an (action, payload) tuple. Nothing is written until
 * ExecuteAsync receives an "add" or "del" tuple, which re-reads the file, edits the list and saves
 * the whole list back. An add item carries the new contact serialized as JSON, so the preview and
 * the saved record come from one parse. Contacts are keyed by exact Name: adding replaces a
 * contact with the same name, and deleting removes all contacts with that name.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// 연락처 관리 핸들러 — 한 줄로 빠르게 연락처 조회/추가/삭제.
/// %APPDATA%\TortaRio\contacts.json 에 전역 저장.
///
/// 사용법:
///   contact                      → 저장된 연락처 목록
///   contact 홍길동               → 이름으로 검색
///   contact add 홍길동 개발팀 010-1234-5678 hong@company.example → 추가
///   contact del 홍길동           → 삭제
///   contact [복사나 Enter]       → 이메일/전화 복사
/// </summary>
public class ContactHandler : IActionHandler
{
    /// <summary>
    /// Computed once per process and shared by every load and save.
    /// </summary>
    private static readonly string DataPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "contacts.json");

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new System.Text.Json.JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string? Prefix => "contact";

    public PluginMetadata Metadata => new(
        Id:   "연락처",
        Name: "연락처",
        Description: "로컬 연락처 관리 — 추가 · 검색 · 삭제 · 복사",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Case is kept here because every comparison below already uses OrdinalIgnoreCase.
        var q = query.Trim();
        // The file is re-read on every query, and read errors show up as an empty list.
        var contacts = LoadContacts();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            items.Add(new LauncherItem(
                $"연락처 {contacts.Count}개",
                "contact add 이름 부서 010-xxxx-xxxx email@company.example",
                null, null, null, Symbol: "\uE8D4"));

            if (contacts.Count == 0)
            {
                items.Add(new LauncherItem(
                    "저장된 연락처가 없습니다",
                    "contact add 이름 부서 전화 이메일 로 추가하세요",
                    null, null, null, Symbol: "\uE946"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Contacts are listed in file order, which is insertion order because add appends.
            foreach (var c in contacts)
                items.Add(MakeContactItem(c));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Splits into at most two parts, the subcommand and the rest, e.g. "add Lee Sales
        // 010-1234-5678" gives "add" and "Lee Sales 010-1234-5678".
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // q is non-blank here, so parts[0] always exists; lowercasing lets "ADD" or "Del" match.
        var sub = parts[0].ToLowerInvariant();

        if (sub == "add")
        {
            var addPart = parts.Length > 1 ? parts[1].Trim() : "";
            if (string.IsNullOrWhiteSpace(addPart))
            {
                items.Add(new LauncherItem("이름을 입력하세요",
                    "예: contact add 홍길동 개발팀 010-1234-5678 hong@company.example",
                    null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            var (addName, addDept, addPhone, addEmail, addMemo) = ParseAddArgs(addPart);
            if (string.IsNullOrWhiteSpace(addName))
            {
                items.Add(new LauncherItem("이름을 입력하세요",
                    "예: contact add 홍길동 개발팀 010-1234-5678 hong@company.example",
                    null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // 인코딩: 이름·부서·전화·이메일·메모를 JSON 으로
            var encoded = JsonSerializer.Serialize(new Contact
            {
                Name = addName, Dept = addDept, Phone = addPhone, Email = addEmail, Memo = addMemo,
            }, JsonOpts);
            items.Add(new LauncherItem(
                $"연락처 추가: {addName}",
                $"{addDept}  {addPhone}  {addEmail}  · Enter로 추가",
                null, ("add", encoded), null, Symbol: "\uE710"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        if (sub == "del" || sub == "delete" || sub == "remove")
        {
            var delName = parts.Length > 1 ? parts[1].Trim() : "";
            if (string.IsNullOrWhiteSpace(delName))
            {
                items.Add(new LauncherItem("삭제할 이름을 입력하세요",
                    "예: contact del 홍길동",
                    null, null, null, Symbol: "\uE783"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }

            // Candidates are found by partial, case-insensitive match, but each item carries the
            // full stored name, and ExecuteAsync removes by exact equality, so "del le" can list
            // "Lee" and Enter removes every contact named exactly "Lee".
            var matches = contacts.Where(c =>
                c.Name.Contains(delName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                items.Add(new LauncherItem($"'{delName}' 연락처를 찾을 수 없습니다",
                    "", null, null, null, Symbol: "\uE783"));
            }
            else
            {
                foreach (var c in matches)
                    items.Add(new LauncherItem(
                        $"{c.Name} 삭제",
                        $"{c.Dept}  {c.Phone}  {c.Email}  · Enter로 삭제",
                        null, ("del", c.Name), null, Symbol: "\uE8D4"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 검색
        var byStartsWith = contacts.Where(c =>
            c.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
            c.Dept.StartsWith(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Contains compares by reference, which works because both lists hold objects from the
        // same loaded list; phone and email are not searched.
        var byContains = contacts.Where(c =>
            !byStartsWith.Contains(c) &&
            (c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             c.Dept.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             c.Memo.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();

        var results = byStartsWith.Concat(byContains).ToList();
        if (results.Count > 0)
        {
            items.Add(new LauncherItem($"'{q}' 검색 결과  {results.Count}개", "",
                null, null, null, Symbol: "\uE8D4"));
            foreach (var c in results)
                items.Add(MakeContactItem(c));
        }
        else
        {
            items.Add(new LauncherItem(
                $"'{q}' 검색 결과 없음",
                "contact add 로 새 연락처를 추가하세요",
                null, null, null, Symbol: "\uE783"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Header and hint rows carry null Data and are ignored here.
        if (item.Data is not ITuple t || t.Length != 2) return Task.CompletedTask;
        var action = t[0] as string;

        switch (action)
        {
            case "copy_email":
                var email = t[1] as string;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    // CopyToClipboard has already shown its own failure notice, so the catch only
                    // skips the success message.
                    try { CopyToClipboard(email); }
                    catch { break; }
                    Services.NotificationService.Notify("연락처", $"{email} 복사");
                }
                break;

            case "copy_phone":
                var phone = t[1] as string;
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    try { CopyToClipboard(phone); }
                    catch { break; }
                    Services.NotificationService.Notify("연락처", $"{phone} 복사");
                }
                break;

            case "copy":
                var text = t[1] as string;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try { CopyToClipboard(text); }
                    catch { break; }
                    Services.NotificationService.Notify("연락처", $"{text} 복사");
                }
                break;

            case "add":
                var encoded = t[1] as string;
                if (string.IsNullOrWhiteSpace(encoded)) break;
                var newContact = JsonSerializer.Deserialize<Contact>(encoded, JsonOpts);
                if (newContact is null) break;
                List<Contact> list;
                // ReadContacts throws instead of returning an empty list, so a corrupt or
                // unreadable file aborts the add rather than being overwritten by a one-contact
                // list.
                try { list = ReadContacts(); }
                catch
                {
                    Services.NotificationService.Notify("연락처", "연락처 파일을 읽을 수 없습니다");
                    break;
                }
                // 같은 이름 덮어쓰기
                list.RemoveAll(c => c.Name == newContact.Name);
                list.Add(newContact);
                // SaveContacts has already reported the failure before rethrowing; breaking here
                // only skips the success notice.
                try { SaveContacts(list); }
                catch { break; }
                Services.NotificationService.Notify("연락처", $"{newContact.Name} 추가됨");
                break;

            case "del":
                var delName = t[1] as string;
                if (delName is null) break;
                // LoadContacts yields an empty list on read errors, so nothing matches and the
                // file is left untouched.
                var before = LoadContacts();
                if (before.RemoveAll(c => c.Name == delName) > 0)
                {
                    try { SaveContacts(before); }
                    catch { break; }
                    Services.NotificationService.Notify("연락처", $"{delName} 삭제됨");
                }
                break;
        }
        return Task.CompletedTask;
    }

    // ─── 저장/로드 ─────────────────────────────────────────────────────────

    private static List<Contact> LoadContacts()
    {
        try
        {
            // Any failure, including malformed JSON, yields an empty list; this loader serves
            // display and deletion.
            if (!File.Exists(DataPath)) return new List<Contact>();
            var json = File.ReadAllText(DataPath, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<List<Contact>>(json, JsonOpts) ?? new List<Contact>();
        }
        catch { return new List<Contact>(); }
    }

    private static List<Contact> ReadContacts()
    {
        // Same as LoadContacts but lets exceptions escape, so the caller can tell a missing file,
        // which gives an empty list, from a broken one.
        if (!File.Exists(DataPath)) return new List<Contact>();
        var json = File.ReadAllText(DataPath, System.Text.Encoding.UTF8);
        return JsonSerializer.Deserialize<List<Contact>>(json, JsonOpts) ?? new List<Contact>();
    }

    // ─── 모델 ──────────────────────────────────────────────────────────────

    private sealed class Contact
    {
        /// <summary>
        /// Keys are lowercase in the file, and a missing key keeps the "" default, so the search
        /// code can call string methods on the fields.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("name")]  public string Name  { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("dept")]  public string Dept  { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("phone")] public string Phone { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("email")] public string Email { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("memo")]  public string Memo  { get; set; } = "";
    }

    private static void SaveContacts(List<Contact> contacts)
    {
        try
        {
            // Creates the TortaRio folder on first save; the whole list is rewritten each time.
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
            File.WriteAllText(DataPath, JsonSerializer.Serialize(contacts, JsonOpts), System.Text.Encoding.UTF8);
        }
        catch
        {
            // Notifies and then rethrows, so callers know to skip their own success message.
            Services.NotificationService.Notify("연락처", "연락처를 저장하지 못했습니다");
            throw;
        }
    }

    private static LauncherItem MakeContactItem(Contact c)
    {
        // The label reads like "Lee  ·  Sales", and the subtitle joins phone and email with "  |
        // ", skipping whichever is blank.
        var label = c.Name ?? "";
        if (!string.IsNullOrWhiteSpace(c.Dept)) label += $"  ·  {c.Dept}";

        var sub = "";
        if (!string.IsNullOrWhiteSpace(c.Phone))  sub += c.Phone;
        if (!string.IsNullOrWhiteSpace(c.Email))  sub += (sub.Length > 0 ? "  |  " : "") + c.Email;

        // 이메일 복사 우선, 없으면 전화, 없으면 이름 복사
        (string tag, string payload) action;
        if (!string.IsNullOrWhiteSpace(c.Email))      action = ("copy_email", c.Email);
        else if (!string.IsNullOrWhiteSpace(c.Phone)) action = ("copy_phone", c.Phone);
        else                                           action = ("copy",       c.Name);

        return new LauncherItem(label, sub, null, action, null, Symbol: "\uE8D4");
    }

    private static (string name, string dept, string phone, string email, string memo) ParseAddArgs(string addPart)
    {
        // "홍길동 개발팀 010-1234-5678 hong@company.example 팀장" 형태를 유연하게 파싱
        var tokens = addPart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return ("", "", "", "", "");

        var name  = tokens[0];
        var dept  = "";
        var phone = "";
        var email = "";
        var memo  = "";

        var rest = new List<string>();
        for (int i = 1; i < tokens.Length; i++)
        {
            var tok = tokens[i];
            if (string.IsNullOrWhiteSpace(phone) && IsPhoneLike(tok))
                phone = tok;
            else if (string.IsNullOrWhiteSpace(email) && tok.Contains('@'))
                email = tok;
            else if (string.IsNullOrWhiteSpace(dept) && i == 1)
                dept = tok;
            else
                rest.Add(tok);
        }
        memo = string.Join(" ", rest);

        return (name, dept, phone, email, memo);
    }

    private static bool IsPhoneLike(string s)
    {
        // After removing hyphens and spaces, nine or more digits count as a phone: "010-1234-5678"
        // has 11 and passes, while "+82-10-1234" fails on the '+'.
        var digits = s.Replace("-", "").Replace(" ", "");
        return digits.Length >= 9 && digits.All(char.IsDigit);
    }

    private static void CopyToClipboard(string text)
    {
        try
        {
            // The WPF clipboard has to be set on the UI thread, so the call is marshalled through
            // the application's Dispatcher from whatever thread ExecuteAsync runs on.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.Clipboard.SetText(text));
        }
        catch
        {
            // The failure is reported here and rethrown, so the copy cases in ExecuteAsync skip
            // their "copied" notice.
            Services.NotificationService.Notify("연락처", "클립보드에 복사하지 못했습니다");
            throw;
        }
    }
}
