/*
 * Installs, updates, removes and toggles plugins, keeping an in-memory list of installed plugins
 * that mirrors a JSON registry file in the plugins folder. The constructor makes sure the folder
 * exists and loads the registry once. Every change goes the same way: the folder on disk is
 * changed first, then the list, and then SaveRegistryAsync writes the whole list back. Install
 * reads and checks the manifest inside the zip before any files are touched. Skill lookups read
 * only the in-memory list, not the registry file.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using TortaRio.Services;

namespace TortaRio.Services.Agent;

/// <summary>플러그인 설치/업데이트/삭제 결과.</summary>
public record PluginInstallResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public PluginManifest? Manifest { get; init; }
}

/// <summary>
/// 플러그인 설치/업데이트/삭제 서비스.
/// 로컬 zip 파일에서 플러그인을 설치합니다.
/// 설치 경로: %AppData%\TortaRio\plugins\{id}\
/// </summary>
public class PluginInstallService
{
    /// <summary>
    /// Root folder that holds one subfolder per plugin Id and also the registry file.
    /// </summary>
    private readonly string _pluginsDir;
    private readonly string _registryFile;
    /// <summary>
    /// The only copy of the registry that callers see. LoadRegistry fills it and SaveRegistryAsync
    /// writes it out.
    /// </summary>
    private List<InstalledPlugin> _installed = new();

    public PluginInstallService()
    {
        _pluginsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortaRio", "plugins");
        _registryFile = Path.Combine(_pluginsDir, "registry.json");

        // Creates the folder up front so that later registry writes and extractions have a parent
        // directory.
        Directory.CreateDirectory(_pluginsDir);
        LoadRegistry();
    }

    public IReadOnlyList<InstalledPlugin> Installed => _installed.AsReadOnly();

    /// <summary>로컬 zip 파일에서 플러그인을 설치합니다.</summary>
    public async Task<PluginInstallResult> InstallFromZipAsync(string zipFilePath)
    {
        if (!File.Exists(zipFilePath))
            return new PluginInstallResult { Success = false, Message = $"파일을 찾을 수 없습니다: {zipFilePath}" };

        // The check ignores case, so "Plugin.ZIP" is accepted. Only the name is checked, not the
        // contents.
        if (Path.GetExtension(zipFilePath).ToLowerInvariant() != ".zip")
            return new PluginInstallResult { Success = false, Message = "zip 파일만 설치할 수 있습니다." };

        try
        {
            // 1. zip에서 plugin.json 먼저 읽기
            PluginManifest? manifest = null;
            using (var zip = ZipFile.OpenRead(zipFilePath))
            {
                // A plugin.json at the archive root is preferred. Otherwise the first entry named
                // plugin.json in any folder is used.
                var manifestEntry = zip.GetEntry("plugin.json")
                    ?? zip.Entries.FirstOrDefault(e => e.Name == "plugin.json");

                if (manifestEntry == null)
                    return new PluginInstallResult { Success = false, Message = "plugin.json 매니페스트가 없습니다." };

                using var stream = manifestEntry.Open();
                manifest = await JsonSerializer.DeserializeAsync<PluginManifest>(stream);
            }

            // A JSON body of null gives a null manifest. A blank Id is rejected because the Id
            // becomes the folder name and the registry key.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Id))
                return new PluginInstallResult { Success = false, Message = "유효하지 않은 매니페스트입니다." };

            // Allows only word characters and hyphens. For example, "my-plugin_2" passes, while
            // "a.b" or "x/y" fails, so the Id cannot name a path outside the plugins folder.
            if (!Regex.IsMatch(manifest.Id, @"^[\w\-]+$"))
                return new PluginInstallResult { Success = false, Message = $"유효하지 않은 플러그인 ID: {manifest.Id}" };

            // 2. 이미 설치되어 있으면 업데이트 확인
            var existing = _installed.FirstOrDefault(p => p.Manifest.Id == manifest.Id);
            // The lookup above runs before any change, so existing decides both the replacement
            // and the word "업데이트" or "설치" in the message.
            var installPath = Path.Combine(_pluginsDir, manifest.Id);

            // 3. 기존 디렉터리 정리 후 압축 해제
            if (Directory.Exists(installPath))
                Directory.Delete(installPath, true);

            // Any old folder was just deleted, so the new version starts empty and no files left
            // from a previous version remain.
            Directory.CreateDirectory(installPath);
            ZipFile.ExtractToDirectory(zipFilePath, installPath, overwriteFiles: true);

            // 4. 레지스트리 업데이트
            var plugin = new InstalledPlugin
            {
                Manifest    = manifest,
                InstallPath = installPath,
                InstalledAt = DateTime.UtcNow,
                IsEnabled   = true
            };

            // Removing before adding keeps at most one registry entry per Id. A reinstall also
            // resets IsEnabled to true.
            if (existing != null)
                _installed.Remove(existing);

            _installed.Add(plugin);
            await SaveRegistryAsync();

            var action = existing != null ? "업데이트" : "설치";
            return new PluginInstallResult
            {
                Success  = true,
                Message  = $"'{manifest.Name}' v{manifest.Version} {action} 완료.",
                Manifest = manifest
            };
        }
        catch (InvalidDataException)
        {
            // Thrown while reading a damaged archive. Every other exception becomes a generic
            // message, so this method never throws.
            return new PluginInstallResult { Success = false, Message = "손상된 zip 파일입니다." };
        }
        catch (Exception ex)
        {
            return new PluginInstallResult { Success = false, Message = $"설치 오류: {ex.Message}" };
        }
    }

    /// <summary>플러그인을 삭제합니다.</summary>
    public async Task<bool> UninstallAsync(string pluginId)
    {
        // Returns false when the Id is not registered or when deleting fails. The registry is
        // saved only after the folder is gone.
        var plugin = _installed.FirstOrDefault(p => p.Manifest.Id == pluginId);
        if (plugin == null) return false;

        try
        {
            if (Directory.Exists(plugin.InstallPath))
                Directory.Delete(plugin.InstallPath, true);

            _installed.Remove(plugin);
            await SaveRegistryAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>플러그인 활성화/비활성화를 토글합니다.</summary>
    public async Task SetEnabledAsync(string pluginId, bool enabled)
    {
        var plugin = _installed.FirstOrDefault(p => p.Manifest.Id == pluginId);
        // An unknown Id is ignored without error, and nothing is saved.
        if (plugin == null) return;
        plugin.IsEnabled = enabled;
        await SaveRegistryAsync();
    }

    /// <summary>활성화된 모든 Skill 플러그인의 파일 경로 목록을 반환합니다.</summary>
    public IReadOnlyList<string> GetSkillFilePaths()
    {
        // Only enabled plugins whose manifest type is exactly "skill" count. Entries whose
        // entry-point file is missing on disk are left out.
        return _installed
            .Where(p => p.IsEnabled && p.Manifest.Type == "skill")
            .Select(p => Path.Combine(p.InstallPath, p.Manifest.EntryPoint))
            .Where(File.Exists)
            .ToList();
    }

    // ─── 레지스트리 ──────────────────────────────────────────────────────────

    private void LoadRegistry()
    {
        // A missing file leaves the list empty. This is the normal state before the first install.
        if (!File.Exists(_registryFile)) return;
        try
        {
            var json = File.ReadAllText(_registryFile, Encoding.UTF8);
            _installed = JsonSerializer.Deserialize<List<InstalledPlugin>>(json) ?? new();
        }
        catch (Exception)
        {
            // 레지스트리 파일 손상 시 초기화
            _installed = new();
        }
    }

    private async Task SaveRegistryAsync()
    {
        // Writes the full list each time, replacing the file's previous contents.
        var json = JsonSerializer.Serialize(_installed, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        await File.WriteAllTextAsync(_registryFile, json, Encoding.UTF8);
    }
}
