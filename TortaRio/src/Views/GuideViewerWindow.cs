/*
 * The user guide opened from the tray menu: a short document on calling the launcher, its main
 * prefixes, the agent chat and the tray menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TortaRio.Views;

public sealed class GuideViewerWindow : Window
{
    private static readonly (string Title, string[] Lines)[] Sections =
    [
        ("런처 호출", ["전역 단축키(기본 Alt+Space) 또는 트레이 아이콘 클릭으로 런처를 엽니다.",
                       "검색어를 입력하고 Enter로 실행, Esc로 닫습니다."]),
        ("주요 접두어", ["help  명령어 도움말", "=  계산기", "#  클립보드 기록", "pick  화면 색상 추출", "!  에이전트에게 질문"]),
        ("에이전트 대화", ["트레이 메뉴의 에이전트 대화 항목으로 대화 창을 엽니다.",
                      "입력창에서 /를 입력하면 슬래시 명령어 목록이 나타납니다."]),
        ("트레이 메뉴", ["오른쪽 클릭으로 설정, 독 바, 사용 통계, 로그 폴더, 자동 실행을 다룹니다."]),
    ];

    public GuideViewerWindow()
    {
        Title = "사용 가이드";
        Width = 620;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "LauncherBackground");

        var doc = new FlowDocument { PagePadding = new Thickness(24), FontSize = 13 };
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "PrimaryText");
        foreach (var (title, lines) in Sections)
        {
            var head = new Paragraph(new Run(title)) { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
            head.SetResourceReference(Paragraph.ForegroundProperty, "AccentColor");
            doc.Blocks.Add(head);
            var list = new List();
            foreach (var line in lines)
                list.ListItems.Add(new ListItem(new Paragraph(new Run(line)) { Margin = new Thickness(0, 2, 0, 2) }));
            doc.Blocks.Add(list);
        }
        Content = new FlowDocumentScrollViewer { Document = doc, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
