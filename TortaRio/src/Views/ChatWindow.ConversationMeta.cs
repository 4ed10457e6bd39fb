/*
 * Carries one conversation's display data inside ChatWindow as a private nested class whose
 * properties are all init-only, so values are fixed once an object initializer sets them.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;

namespace TortaRio.Views;

public partial class ChatWindow : Window
{
    private sealed class ConversationMeta
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public bool Pinned { get; init; }
        public DateTime UpdatedAt { get; init; }
        /// <summary>
        /// Nothing here derives this text from UpdatedAt, so whoever builds the object must set
        /// both to keep them in step.
        /// </summary>
        public string UpdatedAtText { get; init; } = "";
        public string Category { get; init; } = "일반";
        public string Symbol { get; init; } = "\uE8BD";
        public string ColorHex { get; init; } = "#6B7280";
        public string Tab { get; init; } = "Chat";
        public string Preview { get; init; } = "";
        /// <summary>
        /// Unlike the string properties, this has no empty-string default and stays null when
        /// unset.
        /// </summary>
        public string? ParentId { get; init; }  // 분기 원본 대화 ID
    }
}
