/*
 * Persists chat conversations as one .axchat file per id in the roaming app-data conversations
 * folder, passing JSON through CryptoService on write and read. A single static
 * ReaderWriterLockSlim guards file access for every instance: Load and the metadata scan take read
 * locks, while saving, deleting and purging take write locks. Each instance also keeps a cache of
 * message-less copies, which LoadAllMeta fills from disk when it is marked dirty. Save, Delete and
 * PurgeExpired patch that cache in place, whereas DeleteAll and PurgeForDiskSpace only mark it
 * dirty.
 */
using System.IO;
using System.Text.Json;
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>
/// 채팅 대화 영속 저장소.
/// 암호화 저장 + ReaderWriterLockSlim으로 스레드 안전.
/// </summary>
public class ChatStorageService
{
    private static readonly string ConversationsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "conversations");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Static, so separate instances still serialize their file access to the same folder; the meta
    /// cache below is per instance and not shared.
    /// </summary>
    private static readonly ReaderWriterLockSlim Lock = new();

    public ChatStorageService()
    {
        Directory.CreateDirectory(ConversationsDir);
    }

    #region 저장

    /// <summary>대화를 암호화된 .axchat 파일로 원자적으로 저장합니다.</summary>
    public void Save(ChatConversation conversation)
    {
        // Set before serializing so the stored file and the cached copy carry the same save time.
        conversation.UpdatedAt = DateTime.Now;

        // Preview is filled once, from the first user message cut to 100 characters; an existing
        // preview is kept, and a conversation without user messages keeps an empty one.
        if (string.IsNullOrEmpty(conversation.Preview) && conversation.Messages.Count > 0)
        {
            var firstUser = conversation.Messages.FirstOrDefault(m => m.Role == "user");
            if (firstUser != null)
                conversation.Preview = firstUser.Content.Length > 100
                    ? firstUser.Content[..100] : firstUser.Content;
        }

        // Serialization runs outside the lock, so only the file work blocks readers.
        string json = JsonSerializer.Serialize(conversation, JsonOpts);
        string filePath = GetFilePath(conversation.Id);
        string tempPath = filePath + ".tmp";

        Lock.EnterWriteLock();
        try
        {
            // Writing to a .tmp file first leaves the previous file untouched if the write fails;
            // the old file is removed just before the move because File.Move without overwrite
            // fails when the target exists.
            CryptoService.EncryptToFile(tempPath, json);
            if (File.Exists(filePath)) File.Delete(filePath);
            File.Move(tempPath, filePath);
            UpdateMetaCache(conversation);
        }
        catch (Exception ex)
        {
            // The partial temp file is removed and the error rethrown, so callers of Save see
            // failures, while Load and Delete only log them.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            LogService.Warn($"대화 저장 실패 ({conversation.Id}): {ex.Message}");
            throw;
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    #endregion

    #region 로드

    /// <summary>ID로 대화를 로드합니다. 없으면 null.</summary>
    public ChatConversation? Load(string id)
    {
        string filePath = GetFilePath(id);
        Lock.EnterReadLock();
        try
        {
            // A missing file and any decryption or parse error both come back as null.
            if (!File.Exists(filePath)) return null;
            string json = CryptoService.DecryptFromFile(filePath);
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

    #endregion
    #region 메타 캐시

    /// <summary>
    /// Null until the first LoadAllMeta; entries are copies without messages.
    /// </summary>
    private List<ChatConversation>? _metaCache;
    /// <summary>
    /// Starts dirty so the first LoadAllMeta scans the disk.
    /// </summary>
    private bool _metaDirty = true;

    public void InvalidateMetaCache() => _metaDirty = true;

    /// <summary>저장 후 캐시를 즉시 갱신합니다 (디스크 재스캔 없이).</summary>
    public void UpdateMetaCache(ChatConversation conv)
    {
        // Before any scan there is nothing to patch, and the next LoadAllMeta reads the saved file
        // anyway.
        if (_metaCache == null) return;
        int idx = _metaCache.FindIndex(c => c.Id == conv.Id);
        // The copy drops Messages so the cache never holds message bodies; its field list matches
        // the one in LoadAllMeta, and the two must stay in step or patched and scanned entries
        // will differ.
        var metaOnly = new ChatConversation
        {
            Id = conv.Id, Title = conv.Title, CreatedAt = conv.CreatedAt,
            UpdatedAt = conv.UpdatedAt, Pinned = conv.Pinned,
            Category = conv.Category, Tab = conv.Tab,
            SystemCommand = conv.SystemCommand, WorkFolder = conv.WorkFolder,
            Preview = conv.Preview, Messages = [],
        };
        if (idx >= 0) _metaCache[idx] = metaOnly;
        else _metaCache.Add(metaOnly);
    }

    /// <summary>삭제 후 캐시에서도 제거합니다.</summary>
    public void RemoveFromMetaCache(string id) =>
        _metaCache?.RemoveAll(c => c.Id == id);
    /// <summary>
    /// 전체 대화의 메타 정보만 반환합니다 (Messages 제외).
    /// 캐시가 유효하면 디스크를 다시 읽지 않습니다.
    /// </summary>
    public List<ChatConversation> LoadAllMeta()
    {
        // 캐시가 유효하면 즉시 반환
        if (!_metaDirty && _metaCache != null)
        {
            // The flag is checked again under the read lock because InvalidateMetaCache may set it
            // between the unlocked check and taking the lock.
            Lock.EnterReadLock();
            try
            {
                // Pinned first, then most recent UpdatedAt; ToList gives a new list each call, but
                // its items are the cached objects themselves.
                if (!_metaDirty && _metaCache != null)
                    return _metaCache.OrderByDescending(c => c.Pinned)
                                     .ThenByDescending(c => c.UpdatedAt)
                                     .ToList();
            }
            finally { Lock.ExitReadLock(); }
        }

        var result = new List<ChatConversation>();
        // With no folder the cache becomes an empty list and is marked clean.
        if (!Directory.Exists(ConversationsDir)) { _metaCache = result; _metaDirty = false; return result; }

        Lock.EnterReadLock();
        try
        {
            foreach (var file in Directory.GetFiles(ConversationsDir, "*.axchat"))
            {
                try
                {
                    // Every file is fully decrypted and parsed just to read its metadata; a file
                    // that fails is logged and skipped, and stays absent from the cache until the
                    // next rescan.
                    string json = CryptoService.DecryptFromFile(file);
                    var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                    if (conv != null)
                    {
                        // Messages를 비워 메타 정보만 추출
                        var meta = new ChatConversation
                        {
                            Id = conv.Id, Title = conv.Title,
                            CreatedAt = conv.CreatedAt, UpdatedAt = conv.UpdatedAt,
                            Pinned = conv.Pinned, Category = conv.Category,
                            Tab = conv.Tab, SystemCommand = conv.SystemCommand,
                            WorkFolder = conv.WorkFolder,
                            Preview = conv.Preview,
                            Messages = [],  // 메시지는 빈 리스트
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
        finally { Lock.ExitReadLock(); }

        // The cache keeps scan order, and sorting happens on each return.
        _metaCache = result;
        _metaDirty = false;
        return result.OrderByDescending(c => c.Pinned)
                     .ThenByDescending(c => c.UpdatedAt)
                     .ToList();
    }

    #endregion

    #region 삭제

    public void Delete(string id)
    {
        string filePath = GetFilePath(id);
        Lock.EnterWriteLock();
        try
        {
            // A file that is already gone is not an error, and its cache entry is still removed.
            if (File.Exists(filePath)) File.Delete(filePath);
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

    public int DeleteAll()
    {
        if (!Directory.Exists(ConversationsDir)) return 0;
        Lock.EnterWriteLock();
        try
        {
            var files = Directory.GetFiles(ConversationsDir, "*.axchat");
            int deleted = 0;
            foreach (var file in files)
            {
                // deleted counts only files actually removed; a file that cannot be deleted is
                // logged and left.
                try { File.Delete(file); deleted++; }
                catch (Exception ex) { LogService.Warn($"파일 삭제 실패 ({Path.GetFileName(file)}): {ex.Message}"); }
            }
            // Marking dirty instead of clearing makes the next LoadAllMeta rescan and list any
            // files that survived.
            InvalidateMetaCache();
            return deleted;
        }
        finally
        {
            Lock.ExitWriteLock();
        }
    }

    /// <summary>보존 기간이 지난 대화 파일을 삭제합니다. 핀 고정된 대화는 제외.</summary>
    public int PurgeExpired(int retentionDays)
    {
        // Zero or a negative value turns purging off.
        if (retentionDays <= 0) return 0;

        // With 30 days, a conversation whose UpdatedAt is earlier than now minus 30 days is
        // removed unless pinned.
        var cutoff = DateTime.Now.AddDays(-retentionDays);
        int deleted = 0;
        Lock.EnterWriteLock();
        try
        {
            foreach (var file in Directory.GetFiles(ConversationsDir, "*.axchat"))
            {
                try
                {
                    // Age and pin state come from the decrypted content rather than file times;
                    // files that cannot be read are logged and kept.
                    string json = CryptoService.DecryptFromFile(file);
                    var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                    if (conv != null && !conv.Pinned && conv.UpdatedAt < cutoff)
                    {
                        File.Delete(file);
                        RemoveFromMetaCache(conv.Id);
                        deleted++;
                    }
                }
                catch (Exception ex) { LogService.Warn($"만료 대화 정리 실패 ({Path.GetFileName(file)}): {ex.Message}"); }
            }
        }
        finally { Lock.ExitWriteLock(); }
        return deleted;
    }

    /// <summary>드라이브 여유 공간이 부족할 때 오래된 대화를 자동 삭제합니다.</summary>
    public int PurgeForDiskSpace(double threshold = 0.98)
    {
        try
        {
            // Falls back to "C" when the folder path yields no root.
            var drive = new System.IO.DriveInfo(Path.GetPathRoot(ConversationsDir) ?? "C");
            if (drive.TotalSize <= 0) return 0;
            // The used ratio is 1 − free/total: 5 GB free on 500 GB gives 0.99, which meets the
            // default 0.98 and starts cleanup.
            double usedRatio = 1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize;
            if (usedRatio < threshold) return 0;

            LogService.Info($"드라이브 사용률 {usedRatio:P1} — 대화 정리 시작 (임계값: {threshold:P0})");
            // The list is built before the write lock is taken, ordered oldest last-write time
            // first.
            var files = Directory.GetFiles(ConversationsDir, "*.axchat")
                .Select(f => new { Path = f, LastWrite = File.GetLastWriteTime(f) })
                .OrderBy(f => f.LastWrite)
                .ToList();

            int deleted = 0;
            Lock.EnterWriteLock();
            try
            {
                foreach (var file in files)
                {
                    // The ratio is recomputed before each file, and cleanup stops once it falls
                    // below threshold − 0.02 (0.96 by default), so deletion goes on past the point
                    // that triggered it.
                    if ((1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize) < threshold - 0.02)
                        break;
                    try
                    {
                        string json = CryptoService.DecryptFromFile(file.Path);
                        var conv = JsonSerializer.Deserialize<ChatConversation>(json, JsonOpts);
                        // Pinned conversations are skipped; a file that deserializes to null is
                        // deleted, while one that throws while reading is kept.
                        if (conv != null && conv.Pinned) continue;
                        File.Delete(file.Path);
                        deleted++;
                    }
                    catch { }
                }
            }
            finally { Lock.ExitWriteLock(); }
            // Deleted ids are not tracked one by one, so the whole cache is marked dirty.
            if (deleted > 0) InvalidateMetaCache();
            if (deleted > 0) LogService.Info($"드라이브 용량 부족으로 대화 {deleted}개 삭제 완료");
            return deleted;
        }
        catch (Exception ex)
        {
            // Any failure reading drive information or listing files returns 0.
            LogService.Warn("디스크 용량 확인 실패: " + ex.Message);
            return 0;
        }
    }

    #endregion

    private static string GetFilePath(string id) =>
        Path.Combine(ConversationsDir, $"{id}.axchat");
}
