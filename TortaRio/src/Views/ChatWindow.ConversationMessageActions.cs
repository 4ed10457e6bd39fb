/*
 * Handles the chat window's conversation and message actions, the recent-folder context menu, a
 * hover lift effect, and the service/model picker. Conversation edits follow one pattern: load a
 * fresh copy from _storage, change it, save it, then under _convLock copy the change into
 * _currentConversation when its Id matches, and finally refresh the list. Message actions instead
 * read _currentConversation under the lock and find the target message by its role and content.
 * The model picker records the service and model that were active when it was built, and restores
 * them when the popup closes without a model being chosen.
 */
namespace TortaRio.Views;

using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using System.Linq;
using System.Windows.Media.Animation;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;

using MediaPath = System.Windows.Shapes.Path;

public partial class ChatWindow : Window
{
    // ─── 카테고리 선택 ──────────────────────────────────────────────────────

    /// <summary>카테고리 필터를 선택하고 라벨·대화 목록을 갱신.</summary>
    private void SelectConversationCategory(string category)
    {
        _selectedCategory = category;
        UpdateCategoryLabel();
        RefreshConversationList();
    }

    // ─── 호버 바운스 효과 ───────────────────────────────────────────────────

    /// <summary>마우스를 올리면 위로 살짝 떠오르고, 벗어나면 탄성 있게 제자리로 돌아옴.</summary>
    private static void ApplyHoverBounceAnimation(FrameworkElement element, double bounceY)
    {
        // Makes sure the element has a TranslateTransform that can be animated. A frozen
        // transform, or one of another type, is replaced, because BeginAnimation cannot run on a
        // frozen Freezable.
        void EnsureTranslateTransform()
        {
            if (element.RenderTransform is not TranslateTransform || element.RenderTransform.IsFrozen)
                element.RenderTransform = new TranslateTransform(0, 0);
        }

        // Installing the transform on Loaded means the first hover already finds one. The enter
        // and leave handlers still check again in case RenderTransform was replaced in the
        // meantime.
        element.Loaded += (_, _) => EnsureTranslateTransform();
        element.MouseEnter += (_, _) =>
        {
            EnsureTranslateTransform();
            var tt = (TranslateTransform)element.RenderTransform;
            // No From value is given, so the animation starts at the current offset, and hovering
            // again mid-bounce continues smoothly instead of jumping. WPF's Y axis points down, so
            // bounceY must be negative to lift the element.
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(bounceY, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
        };
        element.MouseLeave += (_, _) =>
        {
            EnsureTranslateTransform();
            var tt = (TranslateTransform)element.RenderTransform;
            // Returning to 0 with an ElasticEase (one oscillation, springiness 10) overshoots once
            // before settling, which gives the spring-back. At 250 ms it runs a little longer than
            // the 200 ms lift.
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new ElasticEase
                    {
                        EasingMode = EasingMode.EaseOut,
                        Oscillations = 1,
                        Springiness = 10,
                    },
                });
        };
    }

    // ─── 폴더 우클릭 메뉴 ───────────────────────────────────────────────────

    /// <summary>폴더 우클릭 컨텍스트 메뉴 — 탐색기 열기, 경로 복사, 최근 제거.</summary>
    private System.Windows.Controls.ContextMenu BuildFolderContextMenu(
        string folderPath, Brush primaryText, Brush secondaryText)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Local helper that builds an icon-plus-label header, with the icon in the MDL2 font, and
        // wires the click to the given action. Items appear in the order Add is called.
        void Add(string icon, string label, System.Action action)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = ThemeResourceHelper.SegoeMdl2,
                FontSize = 12,
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            sp.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var mi = new System.Windows.Controls.MenuItem
            {
                Header = sp,
                Padding = new Thickness(8, 6, 16, 6),
            };
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
        Add("\uE8B7", "탐색기에서 열기", () =>
        {
            try
            {
                // UseShellExecute passes the folder path to the Windows shell, which opens it with
                // its default handler. Any failure, such as a folder that no longer exists, is
                // swallowed, so the menu action never throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = folderPath, UseShellExecute = true });
            }
            catch (System.Exception) { /* 경로 존재하지 않으면 조용히 무시 */ }
        });
        Add("\uE8C8", "경로 복사", () =>
        {
            try { System.Windows.Clipboard.SetText(folderPath); }
            catch (System.Exception) { /* 클립보드 잠김 등 실패 시 조용히 무시 */ }
        });
        Add("\uE711", "최근 목록에서 제거", () =>
        {
            // Paths are compared case-insensitively, so "C:\Work" also removes "c:\work".
            // RemoveAll drops every matching entry, not just the first.
            Llm.RecentWorkFolders.RemoveAll(p =>
                p.Equals(folderPath, StringComparison.OrdinalIgnoreCase));
            // Saved immediately so the removal survives a restart.
            _settings.Save();
            // If the folder popup is still open, it is rebuilt so the removed folder disappears
            // from it at once.
            if (FolderMenuPopup.IsOpen) ShowFolderMenu();
        });
        return menu;
    }


    // ─── 대화 항목 메뉴 ─────────────────────────────────────────────────────

    /// <summary>대화 메뉴 항목 — 클릭 시 팝업을 닫고 동작 실행.</summary>
    private static Border CreateConversationMenuItem(Popup popup, string icon, string text, Brush iconColor,
        Brush primaryText, Brush hoverBg, Action onClick)
        => PopupMenuHelper.MenuItem(text, primaryText, hoverBg, () =>
        {
            // The popup closes before the action runs, so any dialog or edit box the action opens
            // appears with the menu already gone.
            popup.IsOpen = false;
            onClick();
        }, false, icon, iconColor, 12.5);

    /// <summary>대화 고정 상태 토글.</summary>
    private void ToggleConversationPin(string conversationId)
    {
        var conv = _storage.Load(conversationId);
        if (conv == null) return;
        // The stored value is flipped. The current conversation is then set to that stored result
        // rather than flipped itself, so the two always end up equal even if they differed before.
        conv.Pinned = !conv.Pinned;
        _storage.Save(conv);
        lock (_convLock)
        {
            if (_currentConversation?.Id == conversationId)
                _currentConversation.Pinned = conv.Pinned;
        }
        RefreshConversationList();
    }

    /// <summary>대화 목록에서 해당 대화의 제목을 찾아 편집 모드로 전환.</summary>
    private void RenameConversationInList(string conversationId, ChatConversation? conv)
    {
        foreach (UIElement child in ConversationPanel.Children)
        {
            // Walks the list rows: a Border, then a Grid, then a StackPanel whose first child is
            // the title. Edit mode starts on the first title whose text equals conv.Title, so with
            // duplicate titles the earliest row in the panel wins. A null conv edits nothing.
            if (child is not Border { Child: Grid grid }) continue;
            foreach (UIElement cell in grid.Children)
            {
                if (cell is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is TextBlock titleTb)
                {
                    if (conv != null && titleTb.Text == conv.Title)
                    {
                        EnterTitleEditMode(titleTb, conversationId, ThemeResourceHelper.Primary(this));
                        return;
                    }
                }
            }
        }
    }

    /// <summary>확인 후 대화 삭제. 현재 대화면 화면도 비움.</summary>
    private void DeleteConversation(string conversationId)
    {
        // Nothing is deleted unless the user answers Yes.
        var result = CustomMessageBox.Show("이 대화를 삭제하시겠습니까?", "대화 삭제",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _storage.Delete(conversationId);
        lock (_convLock)
        {
            // Deleting the open conversation also clears its messages and shows the empty state,
            // so the window does not keep showing a conversation that has been removed from
            // storage.
            if (_currentConversation?.Id == conversationId)
            {
                _currentConversation = null;
                MessagePanel.Children.Clear();
                EmptyState.Visibility = Visibility.Visible;
                UpdateChatTitle();
            }
        }
        RefreshConversationList();
    }

    /// <summary>대화의 카테고리를 바꾸고 해당 프리셋의 시스템 프롬프트·안내문을 적용.</summary>
    private void ChangeConversationCategory(Popup popup, string conversationId, string category)
    {
        popup.IsOpen = false;
        var conv = _storage.Load(conversationId);
        if (conv == null) return;

        conv.Category = category;
        // When no preset exists for the category, only the category changes and the existing
        // SystemCommand is kept.
        var preset = PresetService.GetByCategory(category);
        if (preset != null) conv.SystemCommand = preset.SystemPrompt;
        _storage.Save(conv);
        lock (_convLock)
        {
            if (_currentConversation?.Id == conversationId)
            {
                _currentConversation.Category = category;
                if (preset != null) _currentConversation.SystemCommand = preset.SystemPrompt;
            }
        }

        // Whether this conversation is the open one is read under the lock into a local, so the UI
        // updates below run outside the lock.
        bool isCurrent;
        lock (_convLock)
        {
            isCurrent = _currentConversation?.Id == conversationId;
        }
        // For the open conversation, a preset with a placeholder becomes the prompt-card
        // placeholder. It is written into the watermark only while the input is empty, so typed
        // text is never covered. In every other case for the open conversation, the prompt-card
        // placeholder is cleared.
        if (isCurrent && preset != null && !string.IsNullOrEmpty(preset.Placeholder))
        {
            _promptCardPlaceholder = preset.Placeholder;
            UpdateWatermarkVisibility();
            if (string.IsNullOrEmpty(InputBox.Text))
            {
                InputWatermark.Text = preset.Placeholder;
                InputWatermark.Visibility = Visibility.Visible;
            }
        }
        else if (isCurrent)
        {
            ClearPromptCardPlaceholder();
        }
        RefreshConversationList();
    }

    // ─── 메시지 우클릭 메뉴 ─────────────────────────────────────────────────

    /// <summary>아이콘 + 라벨 메뉴 항목을 컨텍스트 메뉴에 추가.</summary>
    private static void AddContextMenuItem(System.Windows.Controls.ContextMenu menu, string icon, string label,
        Brush primaryText, Brush secondaryText, Action action)
    {
        // Uses the same layout as the folder menu: an MDL2 glyph in the secondary brush with an
        // 8-unit right gap, then the label in the primary brush.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = ThemeResourceHelper.SegoeMdl2,
            FontSize = 12,
            Foreground = secondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        sp.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = primaryText,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var mi = new System.Windows.Controls.MenuItem { Header = sp, Padding = new Thickness(8, 6, 16, 6) };
        mi.Click += (_, _) => action();
        menu.Items.Add(mi);
    }

    private void CopyMessageToClipboard(string content)
    {
        try
        {
            // Clipboard access can fail, for example while another process holds the clipboard.
            // The exception is swallowed and the toast is skipped, so the toast appears only after
            // a successful copy.
            Clipboard.SetText(content);
            ShowToast("복사되었습니다", "\uE73E", 2000);
        }
        catch (Exception) { }
    }

    private void CopyMessageAsMarkdown(string content)
    {
        try
        {
            // The content goes to the clipboard unchanged; only the toast text differs from the
            // plain copy.
            Clipboard.SetText(content);
            ShowToast("마크다운으로 복사됨", "\uE73E", 2000);
        }
        catch (Exception) { }
    }

    /// <summary>메시지 앞부분(최대 200자)을 인용 형식으로 입력창에 넣음.</summary>
    private void QuoteMessageInInput(string content)
    {
        // Long messages are cut at 200 characters, so a 250-character reply becomes its first 200
        // characters plus "...". Each line then gets a "> " prefix, turning "a\nb" into "> a\n>
        // b".
        var preview = content.Length > 200 ? content.Substring(0, 200) + "..." : content;
        var quoted = string.Join("\n", preview.Split('\n').Select(l => "> " + l));
        // Replaces any text already in the input. The two trailing newlines leave a blank line
        // under the quote, and the caret moves to the end so typing continues below it.
        InputBox.Text = quoted + "\n\n";
        InputBox.Focus();
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    /// <summary>해당 메시지 위치에서 대화를 분기.</summary>
    private void ForkFromMessage(string role, string content)
    {
        ChatConversation? conv;
        // Only the reference is taken under the lock; the search below runs on that snapshot.
        lock (_convLock)
        {
            conv = _currentConversation;
        }
        if (conv == null) return;
        // Matches on role and exact content and takes the last match, so when the same text
        // appears twice the later one is chosen. If nothing matches, the call ends.
        int index = conv.Messages.FindLastIndex(m => m.Role == role && m.Content == content);
        if (index < 0) return;
        ForkConversation(conv, index);
    }

    /// <summary>확인 후 해당 메시지부터 끝까지 삭제.</summary>
    private void DeleteMessagesFrom(string role, string content)
    {
        ChatConversation? conv;
        lock (_convLock)
        {
            conv = _currentConversation;
        }
        if (conv == null) return;
        int index = conv.Messages.FindLastIndex(m => m.Role == role && m.Content == content);
        if (index < 0) return;
        // Counts the target message and everything after it. With 10 messages and an index of 7,
        // count is 3, and messages 7, 8 and 9 are removed.
        int count = conv.Messages.Count - index;
        if (MessageBox.Show($"이 메시지 포함 {count}개 메시지를 삭제하시겠습니까?", "메시지 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        conv.Messages.RemoveRange(index, count);
        // A failed save is only logged. The in-memory removal stands, and the view is re-rendered
        // either way.
        try
        {
            _storage.Save(conv);
        }
        catch (Exception ex)
        {
            LogService.Debug("대화 저장 실패: " + ex.Message);
        }
        RenderMessages();
        ShowToast($"{count}개 메시지 삭제됨", "\uE73E", 2000);
    }

    // ─── 서비스 / 모델 선택 ─────────────────────────────────────────────────

    /// <summary>
    /// 서비스 목록 + 모델 목록 구성. 서비스만 바꾸고 모델을 고르지 않은 채 팝업이 닫히면
    /// 원래 서비스·모델로 되돌림.
    /// </summary>
    private void BuildModelSelectorMenu(Popup popup, StackPanel root, (string Tag, string Label)[] services,
        Brush primaryText, Brush secondaryText, Brush hoverBg, Brush borderBrush, SolidColorBrush checkColor)
    {
        // The starting service and model are captured once so the popup's Closed handler can
        // restore them.
        var llm = Llm;
        var originalService = llm.Service;
        var originalModel = llm.Model;
        // Only SelectModel sets this flag. Service clicks leave it false, so switching services
        // without choosing a model is undone when the popup closes.
        bool modelConfirmed = false;
        var serviceItems = new StackPanel();
        var modelSection = new StackPanel();

        // Builds one row: the label in a star-sized column, plus a fixed 20-wide column for a
        // check mark that is drawn only when isChecked is true. Service rows pass closeOnClick
        // false so the popup stays open for a model choice.
        Border CreateItem(string text, bool isChecked, Action onClick, bool closeOnClick = true)
        {
            var item = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            var label = new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            if (isChecked)
            {
                var check = new Canvas { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
                check.Children.Add(new MediaPath
                {
                    Data = Geometry.Parse("M 2 7 L 5.5 10.5 L 12 4"),
                    Stroke = checkColor,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                });
                Grid.SetColumn(check, 1);
                grid.Children.Add(check);
            }
            item.Child = grid;
            item.RenderTransformOrigin = new Point(0.5, 0.5);
            // Scaling around the centre (origin 0.5, 0.5) makes the 1.02 hover growth spread
            // evenly on all sides.
            item.RenderTransform = new ScaleTransform(1, 1);
            item.MouseEnter += (s, _) =>
            {
                if (s is Border b) b.Background = hoverBg;
                var st = item.RenderTransform as ScaleTransform;
                st?.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
                st?.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120)));
            };
            item.MouseLeave += (s, _) =>
            {
                if (s is Border b) b.Background = Brushes.Transparent;
                var st = item.RenderTransform as ScaleTransform;
                st?.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
                st?.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
            };
            // Reacts on button release. The popup is closed first when requested, then the action
            // runs.
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (closeOnClick) popup.IsOpen = false;
                onClick();
            };
            return item;
        }

        Border CreateSeparator() => new Border
        {
            Height = 1,
            Background = borderBrush,
            Opacity = 0.3,
            Margin = new Thickness(8, 4, 8, 4),
        };

        void SelectModel(string model)
        {
            // Stores and saves the chosen model, then sets the confirmation flag so the Closed
            // handler keeps the change.
            Llm.Model = model;
            _settings.Save();
            modelConfirmed = true;
            UpdateModelLabel();
        }

        void BuildModelSection(string service)
        {
            modelSection.Children.Clear();
            modelSection.Children.Add(new TextBlock
            {
                Text = "모델",
                FontSize = 11,
                Foreground = secondaryText,
                Margin = new Thickness(10, 4, 0, 4),
                FontWeight = FontWeights.SemiBold,
            });

            // Ollama and vLLM list only the models registered for that service. Each row shows the
            // Alias but stores EncryptedModelName as the model, and the check appears when
            // llm.Model equals that stored value. Gemini and Claude use fixed id/label tables. Any
            // other service gets only the heading.
            if (service is "ollama" or "vllm")
            {
                var models = llm.RegisteredModels.Where(rm => rm.Service == service).ToList();
                if (models.Count == 0)
                {
                    modelSection.Children.Add(new TextBlock
                    {
                        Text = "등록된 모델 없음 — 설정에서 추가",
                        FontSize = 11.5,
                        Foreground = secondaryText,
                        FontStyle = FontStyles.Italic,
                        Margin = new Thickness(10, 4, 10, 4),
                    });
                }
                else
                {
                    foreach (var model in models)
                    {
                        // Copied into a loop-local variable so each click closure selects its own
                        // model.
                        var capturedEnc = model.EncryptedModelName;
                        modelSection.Children.Add(CreateItem(model.Alias, llm.Model == capturedEnc,
                            () => SelectModel(capturedEnc)));
                    }
                }
            }
            else if (service == "gemini")
            {
                foreach (var (id, label) in GeminiModels)
                {
                    modelSection.Children.Add(CreateItem(label, llm.Model == id,
                        () => SelectModel(id)));
                }
            }
            else if (service == "claude")
            {
                foreach (var (id, label) in ClaudeModels)
                {
                    modelSection.Children.Add(CreateItem(label, llm.Model == id,
                        () => SelectModel(id)));
                }
            }
        }

        void BuildServiceItems()
        {
            serviceItems.Children.Clear();
            // The current service is lowercased before comparison, so a tag gets the check only
            // when it is written in lower case and equals that value.
            var current = llm.Service.ToLowerInvariant();
            foreach (var (tag, label) in services)
            {
                serviceItems.Children.Add(CreateItem(label, current == tag, () =>
                {
                    // A service click changes Llm.Service at once and redraws the service list to
                    // move the check. It then rebuilds the model list for the new service, leaving
                    // the popup open.
                    Llm.Service = tag;
                    UpdateModelLabel();
                    BuildServiceItems();
                    BuildModelSection(tag);
                }, false));
            }
        }

        // Sets the order in root: services, a faint separator, then models. Both sections are
        // filled after being attached and are refilled in place later.
        root.Children.Add(serviceItems);
        root.Children.Add(CreateSeparator());
        root.Children.Add(modelSection);
        BuildServiceItems();
        BuildModelSection(llm.Service.ToLowerInvariant());

        // If no model was picked while the popup was open, the service and model both go back to
        // their captured values, even when only the service was changed.
        popup.Closed += (_, _) =>
        {
            if (!modelConfirmed)
            {
                Llm.Service = originalService;
                Llm.Model = originalModel;
                UpdateModelLabel();
            }
        };
    }
}
