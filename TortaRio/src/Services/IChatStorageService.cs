/*
 * Contract for storing conversations: save, load by id or as metadata, keep the metadata cache in
 * step, and delete by id, all, tab, retention age or disk space, with the bulk deletes returning a
 * count.
 */
using TortaRio.Models;

namespace TortaRio.Services;

public interface IChatStorageService
{
    void Save(ChatConversation conversation);
    ChatConversation? Load(string id);
    List<ChatConversation> LoadAllMeta();
    void InvalidateMetaCache();
    void UpdateMetaCache(ChatConversation conv);
    void RemoveFromMetaCache(string id);
    void Delete(string id);
    int DeleteAll();
    int DeleteAllByTab(string tab);
    int PurgeExpired(int retentionDays);
    int PurgeForDiskSpace(double threshold = 0.98);
}
