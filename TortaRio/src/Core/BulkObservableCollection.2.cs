/*
 * Lets a caller swap the whole contents of an observable list while bound views hear about it
 * once. ReplaceAll sets the flag that mutes both notification overrides, refills the backing list,
 * clears the flag, then raises one Count, one indexer and one Reset notification.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TortaRio.Core;

/// <summary>
/// 여러 항목을 한 번에 교체해도 CollectionChanged 이벤트를 1회만 발생시키는 ObservableCollection.
/// 대량 검색 결과 갱신 시 UI 렌더링 횟수를 1/N으로 줄입니다.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// While true, every collection and property notification is dropped.
    /// </summary>
    private bool _suppressNotification;

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!_suppressNotification)
            base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!_suppressNotification)
            base.OnPropertyChanged(e);
    }

    /// <summary>
    /// 컬렉션을 비우고 새 항목으로 교체합니다. CollectionChanged는 정확히 1회 발생합니다.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        _suppressNotification = true;
        try
        {
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }
        finally
        {
            // Cleared before the closing notifications, which would otherwise be muted too; if
            // enumerating items throws, the flag still clears but those notifications are skipped.
            _suppressNotification = false;
        }

        // 교체 완료 후 단일 Reset 알림
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
