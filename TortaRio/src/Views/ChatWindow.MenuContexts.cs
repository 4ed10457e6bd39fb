/*
 * These nested helper classes hold the state and handlers for ChatWindow's sidebar menus and
 * conversation rows. They cover the category filter popup, the recent-folder context menu, hover
 * and click on conversation rows, inline title editing, the per-conversation popup menu and
 * category assignment. Each one keeps a reference to the owning ChatWindow and acts through its
 * members, chiefly _storage, _currentConversation, _convLock and RefreshConversationList. Changes
 * follow one pattern: load the conversation from storage, change it, save it, copy the change into
 * _currentConversation under _convLock when the ids match, then refresh the UI. The public fields
 * must be filled in before any handler runs, because the handlers read them without checks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.SDK;
using TortaRio.Services;
using TortaRio.Services.Agent;
using Microsoft.Web.WebView2.Core;

namespace TortaRio.Views;

public partial class ChatWindow
{
    private sealed partial class CategoryMenuContext
    {
        /// <summary>
        /// The window whose filter state, label and conversation list the menu actions update. The
        /// null! initializer only silences nullability warnings, so this must be assigned before
        /// any item is clicked.
        /// </summary>
        internal ChatWindow owner = null!;
        /// <summary>
        /// The popup that every item built by CreateMenuItem closes before running its action.
        /// </summary>
        internal System.Windows.Controls.Primitives.Popup popup = null!;
        /// <summary>
        /// The handlers capture this context rather than copying the brushes. hoverBg is therefore
        /// read when the pointer enters a row, while the other brushes are read when the row or
        /// separator is built.
        /// </summary>
        internal Brush primaryText = null!, accentBrush = null!, hoverBg = null!, borderBrush = null!;

        /// <summary>
        /// Builds one row as a rounded Border around a three-column grid: a 24-unit glyph column, a
        /// star-sized label column and a 20-unit column for the check mark. A click closes the
        /// popup and then invokes onClick.
        /// </summary>
        internal System.Windows.Controls.Border CreateMenuItem(string icon, string text, System.Windows.Media.Brush iconColor, bool isSelected, System.Action onClick)
        {
            Border border = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(10.0, 7.0, 10.0, 7.0),
                Margin = new Thickness(0.0, 1.0, 0.0, 1.0),
                Cursor = Cursors.Hand
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(24.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(20.0)
            });
            // The icon string is drawn in the Segoe MDL2 Assets font, so it is expected to be a
            // glyph code from that font.
            TextBlock iconText = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12.0,
                Foreground = iconColor,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconText, 0);
            grid.Children.Add(iconText);
            TextBlock labelText = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelText, 1);
            grid.Children.Add(labelText);
            // The check mark is added only for the selected row. The third column keeps its fixed
            // 20-unit width either way, so labels stay aligned across selected and unselected
            // rows.
            if (isSelected)
            {
                FrameworkElement checkMark = TortaRio.Views.ChatWindow.CreateSimpleCheck(accentBrush, 14.0);
                Grid.SetColumn(checkMark, 2);
                grid.Children.Add(checkMark);
            }
            border.Child = grid;
            // The hover handlers cast the sender back to Border and do nothing if it is not one.
            // Leaving the row always restores the transparent background.
            border.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs _)
            {
                Border menuItem = s as Border;
                if (menuItem != null)
                {
                    menuItem.Background = hoverBg;
                }
            };
            border.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs _)
            {
                Border menuItem = s as Border;
                if (menuItem != null)
                {
                    menuItem.Background = Brushes.Transparent;
                }
            };
            // The popup is closed before onClick runs, so the action executes with the menu
            // already dismissed.
            border.MouseLeftButtonUp += delegate
            {
                popup.IsOpen = false;
                onClick();
            };
            return border;
        }

        /// <summary>
        /// Separator row: a 1-unit line in borderBrush at 30% opacity, inset 8 units on each side.
        /// </summary>
        internal System.Windows.Controls.Border CreateSeparator()
        {
            return new Border
            {
                Height = 1.0,
                Background = borderBrush,
                Opacity = 0.3,
                Margin = new Thickness(8.0, 4.0, 8.0, 4.0)
            };
        }

        /// <summary>
        /// Sets the filter to an empty string, then updates the category label and rebuilds the
        /// conversation list, in that order. The other Select methods below follow the same three
        /// steps.
        /// </summary>
        internal void SelectAllCategories()
        {
            owner._selectedCategory = "";
            owner.UpdateCategoryLabel();
            owner.RefreshConversationList();
        }

        internal void SelectCustomCategory()
        {
            // Stores the literal "__custom__" as the selected category rather than a real category
            // key.
            owner._selectedCategory = "__custom__";
            owner.UpdateCategoryLabel();
            owner.RefreshConversationList();
        }

        /// <summary>
        /// Performs exactly the same three steps and stores the same value as SelectCustomCategory.
        /// </summary>
        internal void SelectCustomCategoryFallback()
        {
            owner._selectedCategory = "__custom__";
            owner.UpdateCategoryLabel();
            owner.RefreshConversationList();
        }
    }

    /// <summary>
    /// Captures one category key per filter row, so each row's click applies its own value through
    /// the shared menu context.
    /// </summary>
    private sealed class CategoryFilterOption
    {
        public string capturedCat;
        public ChatWindow.CategoryMenuContext menu;

        public CategoryFilterOption()
        {
        }

        /// <summary>
        /// Copies capturedCat as is into the owner's filter. A null key is stored as null.
        /// </summary>
        internal void SelectCategory()
        {
            menu.owner._selectedCategory = capturedCat;
            menu.owner.UpdateCategoryLabel();
            menu.owner.RefreshConversationList();
        }
    }

    /// <summary>
    /// Same shape as CategoryFilterOption, but the captured key is applied to the filter in the
    /// same three steps.
    /// </summary>
    private sealed class PresetFilterOption
    {
        public string capturedKey;
        public ChatWindow.CategoryMenuContext menu;

        public PresetFilterOption()
        {
        }

        internal void SelectCategory()
        {
            menu.owner._selectedCategory = capturedKey;
            menu.owner.UpdateCategoryLabel();
            menu.owner.RefreshConversationList();
        }
    }

    /// <summary>
    /// Context menu state for one recent work folder. folderPath is the folder the menu was opened
    /// for, and the owner's settings hold the recent-folder list that RemoveFromRecent edits.
    /// </summary>
    private sealed class FolderMenuContext
    {
        public System.Windows.Media.Brush secondaryText;
        public System.Windows.Media.Brush primaryText;
        public System.Windows.Controls.ContextMenu menu;
        public string folderPath;
        public TortaRio.Views.ChatWindow owner;
        /// <summary>
        /// Cached predicate: it is created the first time RemoveFromRecent runs and reused after
        /// that.
        /// </summary>
        public System.Predicate<string> samePathPredicate;

        public FolderMenuContext()
        {
        }

        /// <summary>
        /// Builds a menu item whose header is a horizontal glyph-plus-label pair and whose Click
        /// runs action. Items are appended, so the order of calls sets the order of items in the
        /// menu.
        /// </summary>
        internal void AddMenuItem(string icon, string label, System.Action action)
        {
            StackPanel stackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12.0,
                Foreground = secondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12.0,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center
            });
            MenuItem menuItem = new MenuItem
            {
                Header = stackPanel,
                Padding = new Thickness(8.0, 6.0, 16.0, 6.0)
            };
            menuItem.Click += delegate
            {
                action();
            };
            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// Passes the folder path to the shell with UseShellExecute, so the operating system opens
        /// it with its default handler. Any exception, such as a path that no longer exists, is
        /// swallowed and nothing is shown.
        /// </summary>
        internal void OpenFolder()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clipboard.SetText can throw when the clipboard is busy or the text is null. Such
        /// failures are swallowed, and the clipboard is then left unchanged.
        /// </summary>
        internal void CopyPath()
        {
            try
            {
                Clipboard.SetText(folderPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every recent-folder entry equal to folderPath, ignoring case, and saves the
        /// settings. If the folder popup is still open, it is rebuilt so the removed entry
        /// disappears. For example, with folderPath "C:\Work", entries "c:\work" and "C:\WORK" are
        /// both removed, but "C:\Work\" stays, because the comparison is plain string equality.
        /// </summary>
        internal void RemoveFromRecent()
        {
            owner._settings.Settings.Llm.RecentWorkFolders.RemoveAll(samePathPredicate ?? (samePathPredicate = new System.Predicate<string>(IsSamePath)));
            owner._settings.Save();
            if (owner.FolderMenuPopup.IsOpen)
            {
                owner.ShowFolderMenu();
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison. Because it calls p.Equals, a null entry in the
        /// list would throw rather than be skipped.
        /// </summary>
        internal bool IsSamePath(string p)
        {
            return p.Equals(folderPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Per-row state for one entry in the conversation list: its id, whether it is the selected
    /// row, the visuals its hover effects change, and the title block used for renaming.
    /// </summary>
    private sealed class ConversationItemContext
    {
        public TortaRio.Views.ChatWindow owner;
        public string capturedId;
        public bool isSelected;
        public System.Windows.Controls.Border border;
        public System.Windows.Controls.Button catBtn;
        public System.Windows.Controls.TextBlock title;
        public TortaRio.Views.ChatWindow.ConversationMeta item;
        public System.Windows.Media.Brush titleColor;
        public System.Action showMenuAction;

        public ConversationItemContext()
        {
        }

        internal void OnMenuButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            owner.ShowConversationMenu(capturedId);
        }

        /// <summary>
        /// Unselected rows get a white background at alpha 21 of 255 (about 8%), while a selected
        /// row keeps its own background. The category button appears on hover.
        /// </summary>
        internal void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isSelected)
            {
                border.Background = new SolidColorBrush(Color.FromArgb(21, byte.MaxValue, byte.MaxValue, byte.MaxValue));
            }
            catBtn.Visibility = Visibility.Visible;
            ScaleTransform scaleTransform = border.RenderTransform as ScaleTransform;
            // The row grows to 1.02 scale over 120 ms, so a 300-unit-wide row briefly becomes 306
            // units. This happens only when RenderTransform is a ScaleTransform; otherwise no
            // animation runs. X and Y are animated separately with equal values, so the row scales
            // evenly.
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120.0)));
            if (scaleTransform != null)
            {
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1.02, TimeSpan.FromMilliseconds(120.0)));
            }
        }

        internal void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isSelected)
            {
                border.Background = Brushes.Transparent;
            }
            // Reverses the hover: the category button collapses and the scale returns to 1.0 over
            // 150 ms, slightly slower than the grow.
            catBtn.Visibility = Visibility.Collapsed;
            ScaleTransform scaleTransform = border.RenderTransform as ScaleTransform;
            scaleTransform?.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150.0)));
            if (scaleTransform != null)
            {
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150.0)));
            }
        }

        internal void OnLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // A click on the row that is already selected starts inline renaming instead of
                // reloading the conversation.
                if (isSelected)
                {
                    owner.EnterTitleEditMode(title, item.Id, titleColor);
                    return;
                }
                // An active stream is stopped before switching: its token is cancelled, the
                // cursor, typing and elapsed timers are stopped, the references to the streaming
                // text and elapsed label are dropped, and _isStreaming is reset.
                if (owner._isStreaming)
                {
                    owner._streamCts?.Cancel();
                    owner._cursorTimer.Stop();
                    owner._typingTimer.Stop();
                    owner._elapsedTimer.Stop();
                    owner._activeStreamText = null;
                    owner._elapsedLabel = null;
                    owner._isStreaming = false;
                }
                // Load may return null. In that case nothing is switched, but any stream has
                // already been stopped.
                var conversation = owner._storage.Load(item.Id);
                if (conversation != null)
                {
                    // A conversation without a tab is assigned to the active tab. The assignment
                    // is made only in memory here and is not saved.
                    if (string.IsNullOrEmpty(conversation.Tab))
                    {
                        conversation.Tab = owner._activeTab;
                    }
                    // Every write to _currentConversation in these classes is made under
                    // _convLock.
                    lock (owner._convLock)
                    {
                        owner._currentConversation = conversation;
                    }
                    // Records which conversation is open in the active tab, replacing any earlier
                    // id for that tab.
                    owner._tabConversationId[owner._activeTab] = conversation.Id;
                    owner.UpdateChatTitle();
                    owner.RenderMessages();
                    owner.RefreshConversationList();
                }
            }
            catch (Exception ex)
            {
                // Any failure during the switch is logged and swallowed. Steps already done, such
                // as stopping the stream, are not undone.
                LogService.Error("대화 전환 오류: " + ex.Message);
            }
        }

        internal void OnRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs me)
        {
            // Marks the event handled so the right-click does not bubble further. Unlike a left
            // click, it does not stop a running stream and does not refresh the list before making
            // an unselected conversation current.
            me.Handled = true;
            if (!isSelected)
            {
                var conversation = owner._storage.Load(item.Id);
                if (conversation != null)
                {
                    if (string.IsNullOrEmpty(conversation.Tab))
                    {
                        conversation.Tab = owner._activeTab;
                    }
                    lock (owner._convLock)
                    {
                        owner._currentConversation = conversation;
                    }
                    owner._tabConversationId[owner._activeTab] = conversation.Id;
                    owner.UpdateChatTitle();
                    owner.RenderMessages();
                }
            }
            // The menu is queued on the dispatcher at Input priority, so it opens after the
            // current mouse event has finished processing rather than inside it.
            owner.Dispatcher.BeginInvoke(new System.Action(ShowMenu), DispatcherPriority.Input, Array.Empty<object>());
        }

        internal void ShowMenu()
        {
            owner.ShowConversationMenu(item.Id);
        }
    }

    /// <summary>
    /// State for one inline rename: editBox temporarily takes the title TextBlock's place in
    /// parent. The committed flag lets only the first of Commit or Cancel take effect.
    /// </summary>
    private sealed class TitleEditContext
    {
        public System.Windows.Controls.TextBlock titleTb;
        public TortaRio.Views.ChatWindow owner;
        public string conversationId;
        public bool committed;
        public System.Windows.Controls.TextBox editBox;
        public System.Windows.Controls.StackPanel parent;

        public TitleEditContext()
        {
        }

        /// <summary>
        /// Enter and focus loss both call Commit. The committed guard turns every call after the
        /// first into a no-op, so the title is saved at most once per edit.
        /// </summary>
        internal void Commit()
        {
            if (committed)
            {
                return;
            }
            committed = true;
            // The input is trimmed, and blank input keeps the old title. For example, "  Notes  "
            // becomes "Notes", and "   " leaves the existing title text.
            string text = editBox.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                text = titleTb.Text;
            }
            titleTb.Text = text;
            try
            {
                // The TextBlock is put back at the editor's index so the panel order is kept. If
                // editBox is no longer in parent, the index is -1 and nothing is swapped.
                // Exceptions here are ignored.
                int index = parent.Children.IndexOf(editBox);
                if (index >= 0)
                {
                    parent.Children.RemoveAt(index);
                    parent.Children.Insert(index, titleTb);
                }
            }
            catch
            {
            }
            // The title is saved by reloading the conversation from storage, setting it and saving
            // it, and then copied into the open conversation if the ids match. If storage no
            // longer has the conversation, the block still shows the new text but nothing is
            // saved.
            var conversation = owner._storage.Load(conversationId);
            if (conversation != null)
            {
                conversation.Title = text;
                owner._storage.Save(conversation);
                lock (owner._convLock)
                {
                    if (owner._currentConversation?.Id == conversationId)
                    {
                        owner._currentConversation.Title = text;
                    }
                }
                owner.UpdateChatTitle();
            }
        }

        /// <summary>
        /// Restores the original TextBlock without touching storage or its text. Setting committed
        /// also stops the focus loss that follows from saving the edit.
        /// </summary>
        internal void Cancel()
        {
            if (committed)
            {
                return;
            }
            committed = true;
            try
            {
                int index = parent.Children.IndexOf(editBox);
                if (index >= 0)
                {
                    parent.Children.RemoveAt(index);
                    parent.Children.Insert(index, titleTb);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Return commits and Escape cancels. Handled stops either key from reaching further
        /// handlers, so Return does not also act on anything else.
        /// </summary>
        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs ke)
        {
            if (ke.Key == Key.Return)
            {
                ke.Handled = true;
                Commit();
            }
            if (ke.Key == Key.Escape)
            {
                ke.Handled = true;
                Cancel();
            }
        }

        /// <summary>
        /// Clicking away commits the edit, so losing focus saves it rather than discarding it.
        /// </summary>
        internal void OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            Commit();
        }
    }

    /// <summary>
    /// State for the popup menu of one conversation. conv supplies the title used to find the row
    /// when renaming.
    /// </summary>
    private sealed class ConversationMenuContext
    {
        public System.Windows.Media.Brush primaryText;
        public System.Windows.Media.Brush hoverBg;
        public System.Windows.Controls.Primitives.Popup popup;
        public System.Windows.Media.Brush borderBrush;
        public TortaRio.Views.ChatWindow owner;
        public string conversationId;
        public TortaRio.Models.ChatConversation conv;
        public System.Windows.Input.MouseEventHandler hoverEnterHandler;

        public ConversationMenuContext()
        {
        }

        /// <summary>
        /// Same row layout and click order as the category menu's CreateMenuItem, but with only two
        /// columns and no check mark.
        /// </summary>
        internal System.Windows.Controls.Border CreateMenuItem(string icon, string text, System.Windows.Media.Brush iconColor, System.Action onClick)
        {
            Border border = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(10.0, 7.0, 10.0, 7.0),
                Margin = new Thickness(0.0, 1.0, 0.0, 1.0),
                Cursor = Cursors.Hand
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(24.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            TextBlock iconText = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12.0,
                Foreground = iconColor,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconText, 0);
            grid.Children.Add(iconText);
            TextBlock labelText = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = primaryText,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelText, 1);
            grid.Children.Add(labelText);
            border.Child = grid;
            border.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs _)
            {
                Border menuItem = s as Border;
                if (menuItem != null)
                {
                    menuItem.Background = hoverBg;
                }
            };
            border.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs _)
            {
                Border menuItem = s as Border;
                if (menuItem != null)
                {
                    menuItem.Background = Brushes.Transparent;
                }
            };
            border.MouseLeftButtonUp += delegate
            {
                popup.IsOpen = false;
                onClick();
            };
            return border;
        }

        internal System.Windows.Controls.Border CreateSeparator()
        {
            return new Border
            {
                Height = 1.0,
                Background = borderBrush,
                Opacity = 0.3,
                Margin = new Thickness(8.0, 4.0, 8.0, 4.0)
            };
        }

        /// <summary>
        /// Flips the stored Pinned flag, saves it, copies it to the open conversation if the ids
        /// match, and rebuilds the list. For example, a stored false becomes true.
        /// </summary>
        internal void TogglePin()
        {
            ChatConversation chatConversation = owner._storage.Load(conversationId);
            if (chatConversation != null)
            {
                chatConversation.Pinned = !chatConversation.Pinned;
                owner._storage.Save(chatConversation);
                lock (owner._convLock)
                {
                    if (owner._currentConversation?.Id == conversationId)
                    {
                        owner._currentConversation.Pinned = chatConversation.Pinned;
                    }
                }
                owner.RefreshConversationList();
            }
        }

        /// <summary>
        /// Finds the title row by walking the ConversationPanel from each Border to its Grid to a
        /// StackPanel whose first TextBlock's text equals conv.Title. The first match enters edit
        /// mode. If conv is null or nothing matches, nothing happens. Rows are matched by title
        /// text only, so with duplicate titles the first row in panel order becomes the editor,
        /// while the rename is still saved to conversationId.
        /// </summary>
        internal void StartRename()
        {
            foreach (object child in owner.ConversationPanel.Children)
            {
                Border border = child as Border;
                if (border == null)
                {
                    continue;
                }
                Grid grid = border.Child as Grid;
                if (grid == null)
                {
                    continue;
                }
                foreach (object child2 in grid.Children)
                {
                    StackPanel stackPanel = child2 as StackPanel;
                    if (stackPanel == null || stackPanel.Children.Count <= 0 || (stackPanel.Children[0] as TextBlock) is not TextBlock textBlock || conv == null || !(textBlock.Text == conv.Title))
                    {
                        continue;
                    }
                    // Uses the PrimaryText resource for the title colour, or white if that
                    // resource is not found.
                    Brush brush = owner.TryFindResource("PrimaryText") as Brush ?? Brushes.White;
                    owner.EnterTitleEditMode(textBlock, conversationId, brush);
                    return;
                }
            }
        }

        /// <summary>
        /// Named hover handler that applies hoverBg to the sender when it is a Border.
        /// </summary>
        internal void OnItemMouseEnter(object s, System.Windows.Input.MouseEventArgs e)
        {
            Border border = s as Border;
            if (border != null)
            {
                border.Background = hoverBg;
            }
        }

        internal void DeleteConversation()
        {
            // Asks the user to confirm with a Yes/No box. Any answer other than Yes leaves
            // everything unchanged.
            if (CustomMessageBox.Show("이 대화를 삭제하시겠습니까?", "대화 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            owner._storage.Delete(conversationId);
            // If the deleted conversation was open, the current reference is cleared, the message
            // panel is emptied, the empty state is shown and the title is updated, all while
            // _convLock is held.
            lock (owner._convLock)
            {
                if (owner._currentConversation?.Id == conversationId)
                {
                    owner._currentConversation = null;
                    owner.MessagePanel.Children.Clear();
                    owner.EmptyState.Visibility = Visibility.Visible;
                    owner.UpdateChatTitle();
                }
            }
            owner.RefreshConversationList();
        }
    }

    /// <summary>
    /// Predicates that match a category tuple or a preset by exact key. String == is ordinal and
    /// case-sensitive.
    /// </summary>
    private sealed class CategoryKeyMatcher
    {
        public string catKey;

        public CategoryKeyMatcher()
        {
        }

        internal bool MatchesCategory((string Key, string Icon, string Name, string Desc) c)
        {
            return c.Key == catKey;
        }

        internal bool MatchesPreset(TopicPreset p)
        {
            return p.Category == catKey;
        }
    }

    private sealed class CategoryAssignOption
    {
        public string capturedKey;
        public TortaRio.Views.ChatWindow.ConversationMenuContext menu;

        public CategoryAssignOption()
        {
        }

        /// <summary>
        /// The popup closes first, even when the conversation then fails to load. The category is
        /// always set. SystemCommand is replaced with the preset's prompt only when a preset exists
        /// for that category; otherwise it keeps its old value.
        /// </summary>
        internal void OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            menu.popup.IsOpen = false;
            ChatConversation chatConversation = menu.owner._storage.Load(menu.conversationId);
            if (chatConversation == null)
            {
                return;
            }
            chatConversation.Category = capturedKey;
            TopicPreset preset = PresetService.GetByCategory(capturedKey);
            if (preset != null)
            {
                chatConversation.SystemCommand = preset.SystemPrompt;
            }
            menu.owner._storage.Save(chatConversation);
            lock (menu.owner._convLock)
            {
                if (menu.owner._currentConversation?.Id == menu.conversationId)
                {
                    menu.owner._currentConversation.Category = capturedKey;
                    if (preset != null)
                    {
                        menu.owner._currentConversation.SystemCommand = preset.SystemPrompt;
                    }
                }
            }
            bool isCurrentConversation;
            // Whether the conversation is the current one is read again under a separate lock and
            // used for the watermark logic below.
            lock (menu.owner._convLock)
            {
                isCurrentConversation = menu.owner._currentConversation?.Id == menu.conversationId;
            }
            // For the open conversation, a preset placeholder becomes the prompt placeholder and
            // is shown as the watermark only while the input box is empty. Without a placeholder,
            // the prompt placeholder is cleared. Other conversations leave the watermark
            // untouched.
            if (isCurrentConversation && preset != null && !string.IsNullOrEmpty(preset.Placeholder))
            {
                menu.owner._promptCardPlaceholder = preset.Placeholder;
                menu.owner.UpdateWatermarkVisibility();
                if (string.IsNullOrEmpty(menu.owner.InputBox.Text))
                {
                    menu.owner.InputWatermark.Text = preset.Placeholder;
                    menu.owner.InputWatermark.Visibility = Visibility.Visible;
                }
            }
            else if (isCurrentConversation)
            {
                menu.owner.ClearPromptCardPlaceholder();
            }
            menu.owner.RefreshConversationList();
        }
    }
}
