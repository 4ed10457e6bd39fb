/*
 * Holds one history item, either text or an image thumbnail with its cached file path, together
 * with pin state and category. From these it derives the preview and relative-time labels shown in
 * the list.
 */
using System;
using System.Windows.Media.Imaging;

namespace TortaRio.Models;

/// <summary>클립보드 히스토리에 저장되는 항목.</summary>
public record ClipboardEntry(string Text, DateTime CopiedAt)
{
    /// <summary>텍스트 콘텐츠가 없는 이미지 항목인 경우 non-null. 텍스트 항목은 null.</summary>
    public BitmapSource? Image { get; init; }

    /// <summary>이미지 원본 캐시 파일 경로 (%AppData%\TortaRio\clipboard_images\). 텍스트 항목은 null.</summary>
    public string? OriginalImagePath { get; init; }

    /// <summary>고정 여부 (목록 최상단에 표시).</summary>
    public bool IsPinned { get; set; }

    /// <summary>자동 분류된 카테고리 (일반, URL, 경로, 코드).</summary>
    public string Category { get; set; } = "일반";

    /// <summary>이미지 항목 여부.</summary>
    public bool IsText => Image == null;

    /// <summary>표시용 미리보기. 이미지 항목은 "[이미지]" 반환.</summary>
    public string Preview
    {
        get
        {
            if (!IsText) return "[이미지]";
            // Line breaks become ↵ so the preview stays on one row; text over 80 characters is cut
            // to 77 plus an ellipsis, so 100 characters show as 78.
            var single = Text.Replace("\r\n", "↵ ").Replace("\n", "↵ ").Replace("\r", "↵ ");
            return single.Length > 80 ? single[..77] + "…" : single;
        }
    }

    /// <summary>상대 시간 표시 (방금 전, N분 전, N시간 전, 그 이후는 날짜).</summary>
    public string RelativeTime
    {
        get
        {
            // Example: an entry copied 90 minutes ago shows "1시간 전"; after 24 hours, month/day and
            // time are shown instead.
            var diff = DateTime.Now - CopiedAt;
            if (diff.TotalSeconds < 60) return "방금 전";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}시간 전";
            return CopiedAt.ToString("MM/dd HH:mm");
        }
    }
}
