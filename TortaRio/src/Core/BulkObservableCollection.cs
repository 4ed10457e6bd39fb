/*
 * Replaces a collection's contents while suppressing per-item notifications, then raises a single
 * Reset. Count and indexer property changes are raised once afterwards, so bound lists redraw once
 * however many items were added.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace TortaRio.Core;

/// <summary>
/// 일괄 항목 교체를 지원하는 ObservableCollection.
///
/// 문제: ObservableCollection.Clear() + N × Add()는 N+1번 CollectionChanged를 발생시킴.
///
/// 해결: OnCollectionChanged / OnPropertyChanged 이벤트를 차단하고
///       내부 리스트를 직접 조작한 뒤 Reset 이벤트를 1회만 발생시킴.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// When true, both override hooks swallow events, including any raised by other callers during
    /// ReplaceAll.
    /// </summary>
    private bool _suppressNotification;

    /// <summary>
    /// 일괄 교체 중에는 컬렉션 변경 이벤트를 억제합니다.
    /// </summary>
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
    /// 컬렉션 전체를 교체하고 UI 알림을 1회만 발생시킵니다.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        _suppressNotification = true;
        try
        {
            // Items is the underlying list, so these calls skip the per-item event path.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }
        finally
        {
            // Reset in finally so an exception from enumerating items cannot leave notifications
            // switched off.
            _suppressNotification = false;
        }

        // UI에 "전체 변경" 알림 1회만 전달
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        // Reset is raised even when both old and new contents are empty.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
