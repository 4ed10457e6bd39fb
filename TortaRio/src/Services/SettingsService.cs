/*
 * Loads and saves the app's user settings as encrypted JSON under the roaming AppData folder, and
 * upgrades older data as it reads it. Load tries the encrypted settings.dat first, then a
 * plaintext settings.json, then built-in defaults. Every path leaves _settings populated, and the
 * last two write a fresh settings.dat through Save. After a successful read, MigrateIfNeeded moves
 * the stored Version forward one step at a time and saves once if anything changed. Save is the
 * only writer and raises SettingsChanged after each write.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TortaRio.Services;

public class SettingsService : ISettingsService
{
    /// <summary>
    /// Static initializers run in textual order, so this must stay above SettingsPath and
    /// LegacyJsonPath, which combine it; placed below them, they would see null and Path.Combine
    /// would throw.
    /// </summary>
    private static readonly string AppDataDir = InitAppDataDir();

    private static string InitAppDataDir()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "TortaRio");
        var oldDir = Path.Combine(appData, "AxCommander");
        // AxCommander → TortaRio 폴더 마이그레이션
        if (!Directory.Exists(dir) && Directory.Exists(oldDir))
        {
            // A failed move is ignored: the new path is still returned, EnsureDirectories creates
            // it empty, and the old folder is left where it was.
            try { Directory.Move(oldDir, dir); } catch { }
        }
        return dir;
    }

    public static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.dat");
    private static readonly string LegacyJsonPath = Path.Combine(AppDataDir, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Never null after Load: every branch assigns it, and deserializing a literal JSON null falls
    /// back to new().
    /// </summary>
    private Models.AppSettings _settings = new();

    /// <summary>현재 로드된 설정</summary>
    public Models.AppSettings Settings => _settings;

    /// <summary>설정 저장 완료 시 발행</summary>
    public event EventHandler? SettingsChanged;

    /// <summary>마이그레이션 결과 요약 (UI 알림용, null이면 마이그레이션 없었음)</summary>
    public string? MigrationSummary { get; private set; }

    /// <summary>설정 로드 (settings.dat → 레거시 settings.json 폴백)</summary>
    public void Load()
    {
        EnsureDirectories();

        // 1) 새 암호화 포맷 (settings.dat)
        if (File.Exists(SettingsPath))
        {
            try
            {
                var encrypted = File.ReadAllText(SettingsPath);
                var json = CryptoService.PortableDecrypt(encrypted);
                if (string.IsNullOrEmpty(json))
                    throw new InvalidOperationException("복호화 결과가 비어 있습니다.");
                _settings = JsonSerializer.Deserialize<Models.AppSettings>(json, JsonOptions) ?? new();
                NormalizeLlmThresholds(_settings.Llm);
                MigrateIfNeeded();
                return;
            }
            catch (Exception ex)
            {
                // settings.dat 손상 시 백업 후 기본값으로 복구
                var backupPath = SettingsPath + ".bak";
                // The copy runs before any fallback Save overwrites settings.dat, so the
                // unreadable file survives as settings.dat.bak.
                try { File.Copy(SettingsPath, backupPath, overwrite: true); }
                catch (Exception backupEx) { LogService.Warn($"settings.dat 백업 실패: {backupEx.Message}"); }
                LogService.Error($"settings.dat 복호화/파싱 실패, 기본값으로 복구: {ex.Message}");
            }
        }

        // 2) 레거시 평문 JSON (settings.json) → 읽기 후 마이그레이션
        if (File.Exists(LegacyJsonPath))
        {
            try
            {
                var json = File.ReadAllText(LegacyJsonPath);
                _settings = JsonSerializer.Deserialize<Models.AppSettings>(json, JsonOptions) ?? new();
                NormalizeLlmThresholds(_settings.Llm);
                MigrateIfNeeded();
                // Saving before the delete means the plaintext file is removed only after the
                // encrypted copy is written; if Save throws, the catch below keeps settings.json
                // and Load continues to defaults.
                Save(); // 새 포맷으로 즉시 저장
                try { File.Delete(LegacyJsonPath); }
                catch (Exception ex) { LogService.Warn($"레거시 settings.json 삭제 실패: {ex.Message}"); }
                LogService.Info("설정 마이그레이션: settings.json → settings.dat (암호화 적용)");
                return;
            }
            catch (Exception ex)
            {
                LogService.Error($"레거시 settings.json 파싱 실패: {ex.Message}");
            }
        }

        // 3) 기본값
        _settings = CreateDefaults();
        // Defaults are stamped with the current version, so the next Load runs no migration steps
        // on them.
        _settings.Version = CurrentSettingsVersion;
        Save();
    }

    /// <summary>버전 기반 마이그레이션</summary>
    private const string CurrentSettingsVersion = "1.2";

    private void MigrateIfNeeded()
    {
        // Settings written without a Version are treated as 1.0, so every step below runs for
        // them.
        var ver = _settings.Version ?? "1.0";

        // 1.0 → 1.1 마이그레이션
        bool migrated = false;
        // Each step tests the running ver, not the stored value, so a 1.0 file passes through both
        // steps in one call.
        if (IsVersionLessThan(ver, "1.1"))
        {
            // 폴더 별칭의 '~' prefix를 "cd " prefix로 변환: "~notes" → "cd notes"
            foreach (var a in _settings.Aliases.Where(a => a.Type == "folder"))
            {
                // TrimStart removes all leading tildes: "~notes" and "~~notes" both become "cd
                // notes".
                if (a.Key.StartsWith("~"))
                    a.Key = "cd " + a.Key.TrimStart('~');
            }
            LogService.Info("설정 마이그레이션: 1.0 → 1.1 (폴더 별칭 prefix ~ → cd)");
            ver = "1.1";
            migrated = true;
        }

        // 1.1 → 1.2 마이그레이션: 파일 대화상자 연동 기본 비활성화
        if (IsVersionLessThan(ver, "1.2"))
        {
            _settings.Launcher.EnableFileDialogIntegration = false;
            LogService.Info("설정 마이그레이션: 1.1 → 1.2 (파일 대화상자 연동 비활성화)");
            ver = "1.2";
            migrated = true;
        }

        // Nothing is saved and MigrationSummary stays null when the stored version was already 1.2
        // or later.
        if (migrated)
        {
            _settings.Version = CurrentSettingsVersion;
            Save();
            MigrationSummary = "설정이 v1.2으로 업데이트되었습니다.\n\n" +
                               "• 파일 대화상자 연동 기능이 비활성화되었습니다.\n" +
                               "  웹 브라우저 파일 업로드 시 런처가 열리는 문제를 방지합니다.\n" +
                               "  필요 시 설정 → 기능 → AI 기능에서 다시 활성화할 수 있습니다.";
            LogService.Info($"설정 파일 마이그레이션 완료 → v{CurrentSettingsVersion}");
        }
    }

    private static bool IsVersionLessThan(string current, string target)
    {
        // Version needs at least major.minor. For "1.10" vs "1.2" it compares 10 > 2 and returns
        // false, while the ordinal fallback, used when either string fails to parse, would call
        // "1.10" smaller.
        if (Version.TryParse(current, out var cur) && Version.TryParse(target, out var tgt))
            return cur < tgt;
        return string.Compare(current, target, StringComparison.Ordinal) < 0;
    }

    /// <summary>설정 저장 (JSON → 암호화 → settings.dat)</summary>
    public void Save()
    {
        EnsureDirectories();
        // The whole settings object is rewritten each time; the file is never partly updated.
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        var encrypted = CryptoService.PortableEncrypt(json);
        File.WriteAllText(SettingsPath, encrypted);
        // Raised only after the write succeeds; if serialization, encryption or the write throws,
        // listeners are not notified and the exception reaches the caller.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>설정 저장 (비동기, 백그라운드 스레드)</summary>
    public Task SaveAsync() => Task.Run(Save);

    /// <summary>
    /// Keeps the agent loop thresholds read from disk inside their working ranges. Zero means
    /// unset and stays zero, so the agent's own defaults apply.
    /// </summary>
    private static void NormalizeLlmThresholds(Models.LlmSettings llm)
    {
        static int Clamp(int value, int min, int max) => value == 0 ? 0 : Math.Clamp(value, min, max);
        llm.ReadOnlySignatureLoopThreshold = Clamp(llm.ReadOnlySignatureLoopThreshold, 2, 20);
        llm.ReadOnlyStagnationThreshold = Clamp(llm.ReadOnlyStagnationThreshold, 2, 20);
        llm.NoProgressRecoveryThreshold = Clamp(llm.NoProgressRecoveryThreshold, 4, 50);
        llm.NoProgressAbortThreshold = Clamp(llm.NoProgressAbortThreshold, 4, 50);
        llm.NoProgressRecoveryMaxRetries = Clamp(llm.NoProgressRecoveryMaxRetries, 1, 5);
        llm.ToolExecutionTimeoutMs = Clamp(llm.ToolExecutionTimeoutMs, 5000, 600_000);
    }

    private static void EnsureDirectories()
    {
        // CreateDirectory does nothing for folders that already exist, so this can run before
        // every read and write.
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(Path.Combine(AppDataDir, "logs"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "crashes"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "skills"));
    }

    private static Models.AppSettings CreateDefaults()
    {
        // Used only when neither settings file could be read, so these are the values a first run
        // sees.
        var defaults = new Models.AppSettings
        {
            IndexPaths = new List<string>
            {
                @"%USERPROFILE%\Desktop",
                @"%APPDATA%\Microsoft\Windows\Start Menu",
            },
            Aliases = new List<Models.AliasEntry>
            {
                new()
                {
                    Key = "@blog",
                    Type = "url",
                    Target = "https://example.com",
                    Description = "내 블로그",
                },
                new()
                {
                    Key = "cd home",
                    Type = "folder",
                    Target = "%USERPROFILE%",
                    Description = "홈 폴더",
                },
            },
            Launcher = new()
            {
                CustomTheme = new(),
            }
        };

        // D:\Non_Documents 존재 시 자동 포함
        if (Directory.Exists(@"D:\Non_Documents"))
            defaults.IndexPaths.Add(@"D:\Non_Documents");

        return defaults;
    }
}
