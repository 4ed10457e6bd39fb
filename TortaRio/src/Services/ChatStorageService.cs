/*
 * Stores each conversation as an encrypted .axchat file named by its Id under the AppData
 * TortaRio conversations folder, and keeps in-memory copies without messages for fast listing. A
 * static reader-writer lock orders file access across instances: Save, Delete and the purge
 * methods take the write lock, while Load and LoadAllMeta take the read lock. The meta cache
 * belongs to each instance. It is built by the first LoadAllMeta, then patched by Save and Delete,
 * or rebuilt after InvalidateMetaCache. Clean-up removes unpinned conversations by age, or oldest
 * files first when the drive is nearly full.
 */
using System.IO;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>대화 이력 JSON 파일 저장/로드 서비스.
/// 메타 캐시: LoadAllMeta() 호출마다 전체 JSON 파싱을 피하기 위해 메모리에 캐싱.
/// 파일 변경(Save/Delete) 시 캐시를 갱신한다.</summary>
public class ChatStorageService : IChatStorageService
{
    private static readonly string ConversationsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "conversations");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private static readonly ReaderWriterLockSlim Lock = new();

    private List<ChatConversation>? _metaCache;
    /// <summary>
    /// Starts dirty so the first LoadAllMeta reads the disk; UpdateMetaCache and
    /// RemoveFromMetaCache do nothing until that has happened.
    /// </summary>
    private bool _metaDirty = true;

    public ChatStorageService()
    {
        Directory.CreateDirectory(ConversationsDir);
    }

    public void Save(ChatConversation conversation)
    {
        // Changes the caller's object: UpdatedAt, and possibly Preview, are written back before
        // serializing.
        conversation.UpdatedAt = DateTime.Now;

        // Preview가 설정되지 않은 경우 첫 번째 user 메시지로 자동 생성
        if (string.IsNullOrEmpty(conversation.Preview) && conversation.Messages.Count > 0)
        {
            // Preview takes the first user message cut to 100 characters; with no user message,
            // Preview stays empty.
            var firstUser = conversation.Messages.FirstOrDefault(m => m.Role == "user");
            if (firstUser != null)
                conversation.Preview = firstUser.Content.Length > 100
                    ? firstUser.Content[..100]
                    : firstUser.Content;
        }

        // Serialization runs outside the lock, so only the file swap holds back other readers and
        // writers.
        var json = JsonSerializer.Serialize(conversation, JsonOpts);
        var filePath = GetFilePath(conversation.Id);
        var tempPath = filePath + ".tmp";

        Lock.EnterWriteLock();
        try
        {
            // 임시 파일에 먼저 쓰기 (원자적 저장)
            CryptoService.EncryptToFile(tempPath, json);
            // 기존 파일 삭제 후 교체
            if (File.Exists(filePath)) File.Delete(filePath);
            // The old file is deleted first because File.Move without overwrite fails when the
            // target exists. If encryption fails, the previous file is still intact.
            File.Move(tempPath, filePath);

            // 메타 캐시 점진적 업데이트 (전체 캐시 무효화 대비 소규모 업데이트)
            UpdateMetaCache(conversation);
        }
        catch (Exception ex)
        {
            // 임시 파일 정리
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            LogService.Warn($"대화 저장 실패 ({conversation.Id}): {ex.Message}");
            // After the temp file is removed the error is logged and rethrown, so callers see the
            // failure and the cache is left unchanged.
            throw;
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    public ChatConversation? Load(string id)
    {
        var filePath = GetFilePath(id);
        Lock.EnterReadLock();
        try
        {
            if (!File.Exists(filePath)) return null;
            var json = CryptoService.DecryptFromFile(filePath);
            // Returns null both for a missing file and for any decrypt or parse failure, so
            // callers cannot tell the two apart.
            return JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            LogService.Warn($"대화 로드 실패 ({id}): {ex.Message}");
            return null;
        }
        finally
        {
            Lock.ExitReadLock();
        }
    }

    /// <summary>메타 캐시를 무효화한다.</summary>
    public void InvalidateMetaCache() => _metaDirty = true;

    /// <summary>단일 대화의 메타 캐시를 업데이트한다. 전체 캐시 무효화 없이 해당 항목만 교체.</summary>
    public void UpdateMetaCache(ChatConversation conv)
    {
        // Builds a copy with an empty message list so the cache holds no reference to the caller's
        // messages. An Id already present is replaced in place; a new one is appended.
        if (_metaCache == null) return;
        var existing = _metaCache.FindIndex(c => c.Id == conv.Id);
        // Messages 없는 메타 전용 복사본 (참조 공유 방지)
        var meta = new ChatConversation
        {
            Id = conv.Id, Title = conv.Title,
            CreatedAt = conv.CreatedAt, UpdatedAt = conv.UpdatedAt,
            Pinned = conv.Pinned, Category = conv.Category, Tab = conv.Tab,
            SystemCommand = conv.SystemCommand, WorkFolder = conv.WorkFolder,
            Preview = conv.Preview, Messages = new()
        };
        if (existing >= 0) _metaCache[existing] = meta;
        else _metaCache.Add(meta);
    }

    /// <summary>특정 ID의 메타 캐시 항목을 제거한다.</summary>
    public void RemoveFromMetaCache(string id)
    {
        _metaCache?.RemoveAll(c => c.Id == id);
    }

    /// <summary>
    /// Both paths return a new list sorted pinned first, then by newest UpdatedAt, but the items
    /// are the cached objects themselves. A file that cannot be decrypted or parsed is logged and
    /// left out.
    /// </summary>
    public List<ChatConversation> LoadAllMeta()
    {
        // 캐시가 유효하면 즉시 반환 (디스크 I/O 없음)
        if (!_metaDirty && _metaCache != null)
        {
            Lock.EnterReadLock();
            try
            {
                return _metaCache.OrderByDescending(c => c.Pinned)
                                 .ThenByDescending(c => c.UpdatedAt)
                                 .ToList();
            }
            finally
            {
                Lock.ExitReadLock();
            }
        }

        var result = new List<ChatConversation>();
        if (!Directory.Exists(ConversationsDir))
        {
            // A missing folder is cached as an empty list without taking the lock.
            _metaCache = result;
            _metaDirty = false;
            return result;
        }

        Lock.EnterReadLock();
        try
        {
            foreach (var file in Directory.GetFiles(ConversationsDir, "*.axchat"))
            {
                try
                {
                    var json = CryptoService.DecryptFromFile(file);
                    var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                    if (conv != null)
                    {
                        // 메타 정보만 반환 (메시지는 제외하여 메모리 절약)
                        var meta = new ChatConversation
                        {
                            Id = conv.Id,
                            Title = conv.Title,
                            CreatedAt = conv.CreatedAt,
                            UpdatedAt = conv.UpdatedAt,
                            Pinned = conv.Pinned,
                            Category = conv.Category,
                            Tab = conv.Tab,
                            SystemCommand = conv.SystemCommand,
                            WorkFolder = conv.WorkFolder,
                            Preview = conv.Preview,
                            Messages = []
                        };
                        result.Add(meta);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warn($"대화 메타 로드 실패 ({Path.GetFileName(file)}): {ex.Message}");
                }
            }
        }
        finally
        {
            Lock.ExitReadLock();
        }

        _metaCache = result;
        _metaDirty = false;

        return result.OrderByDescending(c => c.Pinned)
                     .ThenByDescending(c => c.UpdatedAt)
                     .ToList();
    }

    public void Delete(string id)
    {
        var filePath = GetFilePath(id);
        Lock.EnterWriteLock();
        try
        {
            // A missing file is not an error; the cache entry is removed either way.
            if (File.Exists(filePath))
                File.Delete(filePath);
            // 캐시에서도 제거
            RemoveFromMetaCache(id);
        }
        catch (Exception ex)
        {
            LogService.Warn($"대화 삭제 실패 ({id}): {ex.Message}");
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    /// <summary>모든 대화 파일을 삭제합니다.</summary>
    public int DeleteAll()
    {
        if (!Directory.Exists(ConversationsDir)) return 0;
        Lock.EnterWriteLock();
        try
        {
            var files = Directory.GetFiles(ConversationsDir, "*.axchat");
            int deleted = 0;
            foreach (var f in files)
            {
                try { File.Delete(f); deleted++; }
                catch (Exception ex) { LogService.Warn($"파일 삭제 실패 ({Path.GetFileName(f)}): {ex.Message}"); }
            }
            // The whole cache is marked stale rather than patched, so files that failed to delete
            // show up again on the next LoadAllMeta.
            InvalidateMetaCache();
            return deleted;
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    /// <summary>지정한 탭의 대화 파일을 모두 삭제합니다.</summary>
    public int DeleteAllByTab(string tab)
    {
        if (!Directory.Exists(ConversationsDir)) return 0;
        Lock.EnterWriteLock();
        try
        {
            int deleted = 0;
            foreach (var file in Directory.GetFiles(ConversationsDir, "*.axchat"))
            {
                try
                {
                    var json = CryptoService.DecryptFromFile(file);
                    var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                    if (conv == null || !string.Equals(conv.Tab, tab, StringComparison.OrdinalIgnoreCase)) continue;
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex) { LogService.Warn($"파일 삭제 실패 ({Path.GetFileName(file)}): {ex.Message}"); }
            }
            InvalidateMetaCache();
            return deleted;
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// 보관 기간이 지난 대화를 삭제합니다. 고정(Pinned) 대화는 보존.
    /// </summary>
    /// <param name="retentionDays">보관 기간(일). 0이면 무제한.</param>
    /// <returns>삭제된 대화 수</returns>
    public int PurgeExpired(int retentionDays)
    {
        // Zero or negative means keep forever. Example: with 30, the cutoff is 30 days before now,
        // and an unpinned conversation whose stored UpdatedAt is older is deleted, whatever the
        // file's own timestamps say. Files that fail to decrypt are logged and kept.
        if (retentionDays <= 0) return 0;
        var cutoff = DateTime.Now.AddDays(-retentionDays);
        int purged = 0;
        Lock.EnterWriteLock();
        try
        {
            foreach (var file in Directory.GetFiles(ConversationsDir, "*.axchat"))
            {
                try
                {
                    var json = CryptoService.DecryptFromFile(file);
                    var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                    if (conv == null || conv.Pinned) continue;
                    if (conv.UpdatedAt < cutoff)
                    {
                        File.Delete(file);
                        RemoveFromMetaCache(conv.Id);
                        purged++;
                    }
                }
                catch (Exception ex) { LogService.Warn($"만료 대화 정리 실패 ({Path.GetFileName(file)}): {ex.Message}"); }
            }
        }
        finally
        {
            Lock.ExitWriteLock();
        }
        return purged;
    }

    /// <summary>디스크 공간이 임계값(기본 98%) 이상일 때 오래된 대화부터 자동 삭제.</summary>
    public int PurgeForDiskSpace(double threshold = 0.98)
    {
        try
        {
            // 대화 저장 경로의 드라이브 사용량 확인
            var drive = new DriveInfo(Path.GetPathRoot(ConversationsDir) ?? "C");
            if (drive.TotalSize <= 0) return 0;
            // Example: 500 GB total with 5 GB free gives 0.99, which is at or above the default
            // 0.98, so clean-up starts.
            var usedRatio = 1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize;
            if (usedRatio < threshold) return 0;

            LogService.Info($"드라이브 사용률 {usedRatio:P1} — 대화 정리 시작 (임계값: {threshold:P0})");

            // 오래된 파일부터 정렬
            var files = Directory.GetFiles(ConversationsDir, "*.axchat")
                .Select(f => new { Path = f, LastWrite = File.GetLastWriteTime(f) })
                .OrderBy(f => f.LastWrite)
                .ToList();

            int deleted = 0;
            Lock.EnterWriteLock();
            try
            {
                // Candidates were ordered by last write time, oldest first, before the lock was
                // taken, and are deleted in that order.
                foreach (var f in files)
                {
                    // 삭제 후 디스크 여유 재확인
                    var currentRatio = 1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize;
                    // Free space is read again before each file; with the default threshold,
                    // deletion stops once usage falls below 0.96.
                    if (currentRatio < threshold - 0.02) break; // 2% 여유 확보 시 중단

                    try
                    {
                        var json = CryptoService.DecryptFromFile(f.Path);
                        var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                        // Pinned conversations are skipped. A file that fails to decrypt or parse
                        // is left in place by the empty catch, while one that parses to null is
                        // deleted.
                        if (conv != null && conv.Pinned) continue;
                        File.Delete(f.Path);
                        if (conv != null) RemoveFromMetaCache(conv.Id);
                        deleted++;
                    }
                    catch { }
                }
            }
            finally
            {
                Lock.ExitWriteLock();
            }
            if (deleted > 0) LogService.Info($"드라이브 용량 부족으로 대화 {deleted}개 삭제 완료");
            return deleted;
        }
        catch (Exception ex) { LogService.Warn($"디스크 용량 확인 실패: {ex.Message}"); return 0; }
    }

    /// <summary>
    /// The Id is used unchanged as the file name, so it must be valid as one.
    /// </summary>
    private static string GetFilePath(string id) =>
        Path.Combine(ConversationsDir, $"{id}.axchat");
}
