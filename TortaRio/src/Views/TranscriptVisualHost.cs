/*
 * Hosts transcript rows whose visuals are built only when a row is first shown, and then kept for
 * reuse. TranscriptVisualHost follows its DataContext and load state: on load, or on a context
 * change while loaded, it asks a TranscriptVisualItem for its element, or shows a bare UIElement
 * context directly. TranscriptVisualItem either wraps a ready element or holds a factory that runs
 * once, on the first GetOrCreateElement call, then reports the new element through an optional
 * callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views
{
    /// <summary>
    /// Large chat transcript를 lazy visual로 소비하기 위한 host입니다.
    ///
    /// 이 host는 load된 row에서만 visual factory를 실행하고, unload 시 DataContext가
    /// TranscriptVisualItem이면 생성된 visual을 유지해 스크롤에 따른 재생성을 피합니다.
    /// </summary>
    public sealed class TranscriptVisualHost : ContentControl
    {
        public TranscriptVisualHost()
        {
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the context is replaced by a different object, the old visual is dropped first,
            // so a recycled host does not keep the previous row's content.
            if (!ReferenceEquals(e.OldValue, null) && !ReferenceEquals(e.NewValue, e.OldValue))
                Content = null;
            if (IsLoaded) SyncContent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SyncContent();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // A TranscriptVisualItem context keeps its Content across unload, so scrolling back
            // avoids rebuilding; other contexts are cleared.
            if (DataContext is not TranscriptVisualItem)
                Content = null;
        }

        private void SyncContent()
        {
            if (DataContext is TranscriptVisualItem item)
            {
                Content = item.GetOrCreateElement();
                return;
            }

            // 기존 item wrapper를 직접 DataBinding하는 호출부와의 호환성을 유지합니다.
            if (DataContext is UIElement element)
            {
                Content = element;
                return;
            }

            Content = null;
        }
    }

    /// <summary>
    /// Transcript row의 UI visual을 실제 materialization까지 보류하는 wrapper입니다.
    /// </summary>
    public sealed class TranscriptVisualItem
    {
        private readonly Func<UIElement> _factory;
        private readonly Action<UIElement> _onMaterialized;
        private UIElement _element;

        public TranscriptVisualItem(string key, UIElement element)
        {
            Key = key;
            _element = element;
        }

        public TranscriptVisualItem(
            string key,
            Func<UIElement> factory,
            Action<UIElement> onMaterialized = null)
        {
            Key = key;
            _factory = factory;
            _onMaterialized = onMaterialized;
        }

        public string Key { get; }
        public bool IsMaterialized => _element != null;
        public UIElement Element => _element;

        public UIElement GetOrCreateElement()
        {
            if (_element != null) return _element;
            // The constructor that takes a ready element leaves the factory null, so that path
            // reaches this throw only if the element it was given was null.
            if (_factory == null) throw new InvalidOperationException("Transcript visual factory is not available.");

            _element = _factory();
            _onMaterialized?.Invoke(_element);
            return _element;
        }
    }
}
