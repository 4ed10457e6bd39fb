/*
 * Loads and saves the app's settings as an encrypted file under the user's roaming app-data
 * folder, moving an older app-data folder into place once if the new one is missing. Load tries
 * the encrypted file first, then a plain JSON file that it converts to the encrypted form, and
 * finally falls back to built-in defaults. MigrateIfNeeded upgrades older schema versions in place
 * and saves the result. Every Save serializes, encrypts and overwrites the file, then raises
 * SettingsChanged. Until Load runs, Settings holds a freshly constructed AppSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services;

public class SettingsService
{
    // 앱 설정 경로: %APPDATA%\TortaRio (없으면 %APPDATA%\AxCommander 자동 마이그레이션)
    private static readonly string AppDataDir = InitAppDataDir();

    /// <summary>
    /// Runs once through the static field initializer, and so before SettingsPath and
    /// LegacyJsonPath, which are built from AppDataDir. The folder is moved only when the new
    /// folder is absent and the old one exists.
    /// </summary>
    private static string InitAppDataDir()
    {
        var baseDir   = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var newDir    = Path.Combine(baseDir, "TortaRio");
        var oldDir    = Path.Combine(baseDir, "AxCommander");

        // 구 폴더 → 신 폴더 마이그레이션 (구 폴더가 있고 신 폴더가 없을 때 한 번만)
        if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
        {
            // A failed move is swallowed and the new path is still returned, so the app starts
            // with an empty folder that EnsureDirectories creates later.
            try { Directory.Move(oldDir, newDir); } catch { /* 실패 시 신 폴더로 새로 시작 */ }
        }

        return newDir;
    }

    public static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.dat");

    private static readonly string LegacyJsonPath = Path.Combine(AppDataDir, "settings.json");

    private AppSettings _settings = new();
    public AppSettings Settings => _settings;

    /// <summary>
    /// 설정 변경 시 발행됩니다. UI 컴포넌트가 구독하여 실시간 갱신에 활용합니다.
    /// </summary>
    public event System.EventHandler? SettingsChanged;

    /// <summary>
    /// Case-insensitive property matching lets JSON with differently cased keys load, and the
    /// indented text is what gets encrypted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>현재 설정 스키마 버전. 마이그레이션 판별에 사용합니다.</summary>
    private const string CurrentSettingsVersion = "1.2";

    /// <summary>마이그레이션 실행 후 사용자에게 보여줄 안내 메시지. null = 없음.</summary>
    public string? MigrationSummary { get; private set; }

    /// <summary>
    /// Each source returns as soon as it loads successfully, so the defaults are reached only when
    /// neither file exists or both fail.
    /// </summary>
    public void Load()
    {
        EnsureDirectories();

        // 1) 새 암호화 파일 시도
        if (File.Exists(SettingsPath))
        {
            try
            {
                var encrypted = File.ReadAllText(SettingsPath);
                var json = CryptoService.PortableDecrypt(encrypted);

                // An empty decryption result is thrown so that it takes the same
                // backup-and-fallback path as a parse error.
                if (string.IsNullOrEmpty(json))
                    throw new InvalidOperationException("복호화 결과가 비어 있습니다.");

                // A JSON literal null yields a default-constructed AppSettings rather than null.
                _settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new();
                MigrateIfNeeded();
                return;
            }
            catch (System.Exception ex)
            {
                // settings.dat이 존재하지만 복호화/파싱에 실패한 경우 백업 후 다음 단계로 진행
                var backupPath = SettingsPath + ".bak";
                try
                {
                    // Any earlier backup is overwritten, and the unreadable settings.dat stays in
                    // place until a later Save replaces it.
                    File.Copy(SettingsPath, backupPath, overwrite: true);
                }
                catch (System.Exception backupEx) { LogService.Warn($"settings.dat 백업 실패: {backupEx.Message}"); }

                LogService.Error($"settings.dat 복호화/파싱 실패, 기본값으로 복구: {ex.Message}");
            }
        }

        // 2) 레거시 평문 JSON -> 마이그레이션
        if (File.Exists(LegacyJsonPath))
        {
            try
            {
                var legacyJson = File.ReadAllText(LegacyJsonPath);
                _settings = JsonSerializer.Deserialize<AppSettings>(legacyJson, JsonOptions) ?? new();

                MigrateIfNeeded();
                // If Save throws, the catch below logs the error and Load falls through to
                // defaults, leaving settings.json undeleted.
                Save(); // 새 파일에 암호화 저장

                // 레거시 파일 삭제
                try { File.Delete(LegacyJsonPath); }
                catch (System.Exception deleteEx) { LogService.Warn($"레거시 settings.json 삭제 실패: {deleteEx.Message}"); }

                LogService.Info("설정 마이그레이션: settings.json → settings.dat (암호화 적용)");
                return;
            }
            catch (System.Exception ex)
            {
                LogService.Error($"레거시 settings.json 파싱 실패: {ex.Message}");
            }
        }

        // 3) 둘 다 없거나 읽지 못하면 기본값 생성
        _settings = CreateDefaults();
        // Stamping defaults with the current version keeps MigrateIfNeeded from running on the
        // next Load.
        _settings.Version = CurrentSettingsVersion;
        Save();
    }

    /// <summary>설정 스키마 버전을 감지하고 필요시 마이그레이션을 실행합니다.</summary>
    private void MigrateIfNeeded()
    {
        // A missing version counts as 1.0, so such files go through every step; for example, a
        // folder alias "~docs" becomes "cd docs".
        var current = _settings.Version ?? "1.0";
        var migrated = false;

        // ── 1.0 → 1.1: 폴더 별칭 접두사 "~" → "cd" 변환 ─────────────────
        if (IsVersionLessThan(current, "1.1"))
        {
            foreach (var alias in _settings.Aliases.Where(a => a.Type == "folder"))
            {
                // TrimStart removes every leading tilde, so "~~x" becomes "cd x".
                if (alias.Key.StartsWith("~"))
                    alias.Key = "cd " + alias.Key.TrimStart('~');
            }
            LogService.Info("설정 마이그레이션: 1.0 → 1.1 (폴더 별칭 prefix ~ → cd)");
            current = "1.1";
            migrated = true;
        }

        // ── 1.1 → 1.2: 파일 대화상자 연동 기본값 변경 (opt-in으로 전환) ──
        if (IsVersionLessThan(current, CurrentSettingsVersion))
        {
            // Because current was advanced to 1.1 above, a 1.0 file passes through both steps,
            // while a file at 1.2 or later skips both.
            _settings.Launcher.EnableFileDialogIntegration = false;
            LogService.Info("설정 마이그레이션: 1.1 → 1.2 (파일 대화상자 연동 비활성화)");
            current = CurrentSettingsVersion;
            migrated = true;
        }

        if (migrated)
        {
            _settings.Version = CurrentSettingsVersion;
            Save();
            // This is set only when a step ran; otherwise it stays null.
            MigrationSummary = "설정이 v1.2으로 업데이트되었습니다.\n\n"
                             + "• 파일 대화상자 연동 기능이 비활성화되었습니다.\n  웹 브라우저 파일 업로드 시 런처가 열리는 문제를 방지합니다.\n  필요 시 설정 → 기능 → AI 기능에서 다시 활성화할 수 있습니다.";
            LogService.Info($"설정 파일 마이그레이션 완료 → v{CurrentSettingsVersion}");
        }
    }

    /// <summary>시맨틱 버전 비교. <c>current &lt; target</c>이면 true.</summary>
    private static bool IsVersionLessThan(string current, string target)
    {
        // Version.TryParse needs at least major.minor, so "1.10" versus "1.2" compares 10 > 2
        // numerically, while "1" fails to parse and falls back to ordinal order, where "1" < "1.1"
        // is true.
        if (Version.TryParse(current, out var curVer) &&
            Version.TryParse(target, out var tgtVer))
            return curVer < tgtVer;

        // 버전 파싱 실패 시 문자열 사전순 비교 폴백
        return string.Compare(current, target, StringComparison.Ordinal) < 0;
    }

    public void Save()
    {
        EnsureDirectories();
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        var encrypted = CryptoService.PortableEncrypt(json);
        File.WriteAllText(SettingsPath, encrypted);
        // Handlers run synchronously on the thread that called Save, after the file is written.
        SettingsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static void EnsureDirectories()
    {
        // CreateDirectory does nothing for existing folders, so calling this on every Load and
        // Save is harmless.
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(Path.Combine(AppDataDir, "logs"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "crashes"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "skills"));
    }

    private static AppSettings CreateDefaults()
    {
        var indexPaths = new List<string>
        {
            @"%USERPROFILE%\Desktop",
            @"%APPDATA%\Microsoft\Windows\Start Menu",
        };
        // This extra index path is added only when that folder exists on the machine.
        if (Directory.Exists(@"D:\Non_Documents")) indexPaths.Add(@"D:\Non_Documents");

        return new()
        {
            IndexPaths = indexPaths,

            Aliases = new List<AliasEntry>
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

            // Launcher.CustomTheme이 null이면 Theme 프로퍼티 등에서 NullReferenceException이 발생할 수 있으므로
            // 명시적으로 초기화해 둡니다.
            Launcher = new LauncherSettings
            {
                CustomTheme = new Models.CustomThemeColors(),
            },
        };
    }

}
