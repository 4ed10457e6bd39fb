/*
 * Holds ten built-in visual themes and any user-defined ones, and serves each theme's page CSS,
 * its metadata and a prompt-ready list of all themes. A theme's CSS is always its own stylesheet
 * followed by one shared component stylesheet, so the shared rules come later in the cascade and
 * win over any theme rule of equal specificity. User-defined themes live in one static dictionary
 * that LoadCustomMoods replaces wholesale, and every lookup and listing reads that dictionary.
 * RenderMarkdownToHtml converts Markdown with Markdig and wraps it in a full page that uses the
 * chosen theme's CSS. HighlightFilePaths can then post-process such a page to colour path-like
 * text outside tags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;

namespace TortaRio.Services.Agent;

/// <summary>
/// 문서·슬라이드 템플릿 + 무드 시스템.
/// 모든 문서 생성 도구(hwpx, xlsx, pptx, html_create 등)에서 공유하는 통합 서비스.
///
/// 무드(Mood)는 버튼으로 표시되는 테마 선택지로, 각 무드는 HTML CSS,
/// 색상 팔레트, 레이아웃 스타일을 포함합니다.
/// 사용자가 버튼을 선택하거나 LLM이 mood 파라미터를 지정하면 해당 스타일이 적용됩니다.
/// </summary>
public static class TemplateService
{
    /// <summary>사용 가능한 무드 목록.</summary>
    public static readonly TemplateMood[] AvailableMoods =
    [
        new("modern", "현대적", "🔷", "깔끔한 라인, 넓은 여백, 미니멀한 색상 — 테크 기업 스타일"),
        new("professional", "전문가", "📊", "신뢰감 있는 네이비 톤, 데이터 중심 레이아웃 — 비즈니스 보고서"),
        new("creative", "아이디어", "🎨", "생동감 있는 그라데이션, 카드 레이아웃 — 브레인스토밍·기획서"),
        new("minimal", "미니멀", "◻️", "극도로 절제된 흑백, 타이포그래피 중심 — 학술·논문 스타일"),
        new("elegant", "우아한", "✨", "세리프 서체, 골드 포인트, 격식 있는 레이아웃 — 공식 문서"),
        new("dark", "다크 모드", "🌙", "어두운 배경, 고대비 텍스트 — 개발자·야간 리딩"),
        new("colorful", "컬러풀", "🌈", "밝고 활기찬 멀티 컬러, 둥근 모서리 — 프레젠테이션·요약"),
        new("corporate", "기업 공식", "🏢", "보수적인 레이아웃, 로고 영역, 페이지 번호 — 사내 공식 보고서"),
        new("magazine", "매거진", "📰", "멀티 컬럼, 큰 히어로 헤더, 인용 강조 — 뉴스레터·매거진"),
        new("dashboard", "대시보드", "📈", "KPI 카드, 차트 영역, 그리드 레이아웃 — 데이터 대시보드"),
    ];

    /// <summary>설정에서 로드한 커스텀 무드 (키는 대소문자 구분 없음).</summary>
    private static readonly Dictionary<string, Models.CustomMoodEntry> _customMoods =
        new(StringComparer.OrdinalIgnoreCase);

    // ─── 무드별 CSS 스타일 ─────────────────────────────────────────────────

    private const string CssModern = """
@import url('https://fonts.googleapis.com/css2?family=Inter:wght@300;400;500;600;700&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Inter', 'Segoe UI', 'Malgun Gothic', sans-serif;
       background: #f5f5f7; color: #1d1d1f; line-height: 1.75; padding: 48px 24px; }
.container { max-width: 880px; margin: 0 auto; background: #fff;
             border-radius: 16px; padding: 56px 52px;
             box-shadow: 0 4px 24px rgba(0,0,0,0.06); }
h1 { font-size: 28px; font-weight: 700; letter-spacing: -0.5px; color: #1d1d1f; margin-bottom: 4px; }
h2 { font-size: 20px; font-weight: 600; margin: 36px 0 14px; color: #1d1d1f;
     padding-bottom: 8px; border-bottom: 2px solid #e5e5ea; }
h3 { font-size: 16px; font-weight: 600; margin: 24px 0 10px; color: #0071e3; }
.meta { font-size: 12px; color: #86868b; margin-bottom: 28px; letter-spacing: 0.3px; }
p { margin: 10px 0; font-size: 14.5px; }
table { width: 100%; border-collapse: collapse; margin: 20px 0; font-size: 13.5px;
        border-radius: 10px; overflow: hidden; }
th { background: #f5f5f7; text-align: left; padding: 12px 14px; font-weight: 600;
     color: #1d1d1f; border-bottom: 2px solid #d2d2d7; }
td { padding: 10px 14px; border-bottom: 1px solid #f0f0f2; }
tr:hover td { background: #f9f9fb; }
ul, ol { margin: 10px 0 10px 28px; font-size: 14.5px; }
li { margin: 5px 0; }
code { background: #f5f5f7; padding: 2px 8px; border-radius: 6px; font-size: 13px;
       font-family: 'SF Mono', Consolas, monospace; color: #e3116c; }
pre { background: #1d1d1f; color: #f5f5f7; padding: 20px; border-radius: 12px;
      overflow-x: auto; font-size: 13px; margin: 16px 0; line-height: 1.6; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 3px solid #0071e3; padding: 12px 20px; margin: 16px 0;
             background: #f0f7ff; color: #1d1d1f; border-radius: 0 8px 8px 0; font-size: 14px; }
.highlight { background: linear-gradient(120deg, #e0f0ff 0%, #f0e0ff 100%);
             padding: 16px 20px; border-radius: 10px; margin: 16px 0; }
.badge { display: inline-block; padding: 3px 10px; border-radius: 20px; font-size: 11px;
         font-weight: 600; background: #0071e3; color: #fff; margin: 2px 4px 2px 0; }
""";

    /// <summary>
    /// Navy business theme with no font import, so it relies on installed system fonts; the
    /// container's 4px top border gives the page its accent strip. Its .callout rule is followed by
    /// the shared .callout rules, which keep this background but add a 4px left border, flex layout
    /// and an icon slot. That gives any callout here a mix of both sets of rules.
    /// </summary>
    private const string CssProfessional = """
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Segoe UI', 'Malgun Gothic', Arial, sans-serif;
       background: #eef1f5; color: #1e293b; line-height: 1.7; padding: 40px 20px; }
.container { max-width: 900px; margin: 0 auto; background: #fff;
             border-radius: 8px; padding: 48px;
             box-shadow: 0 1px 8px rgba(0,0,0,0.08);
             border-top: 4px solid #1e3a5f; }
h1 { font-size: 26px; font-weight: 700; color: #1e3a5f; margin-bottom: 4px; }
h2 { font-size: 18px; font-weight: 600; margin: 32px 0 12px; color: #1e3a5f;
     border-bottom: 2px solid #c8d6e5; padding-bottom: 6px; }
h3 { font-size: 15px; font-weight: 600; margin: 22px 0 8px; color: #2c5282; }
.meta { font-size: 12px; color: #94a3b8; margin-bottom: 24px; border-bottom: 1px solid #e2e8f0;
        padding-bottom: 12px; }
p { margin: 8px 0; font-size: 14px; }
table { width: 100%; border-collapse: collapse; margin: 16px 0; font-size: 13.5px;
        border: 1px solid #e2e8f0; }
th { background: #1e3a5f; color: #fff; text-align: left; padding: 10px 14px;
     font-weight: 600; font-size: 12.5px; text-transform: uppercase; letter-spacing: 0.5px; }
td { padding: 9px 14px; border-bottom: 1px solid #e2e8f0; }
tr:nth-child(even) td { background: #f8fafc; }
tr:hover td { background: #eef2ff; }
ul, ol { margin: 8px 0 8px 24px; }
li { margin: 4px 0; font-size: 14px; }
code { background: #f1f5f9; padding: 2px 6px; border-radius: 4px; font-size: 12.5px;
       font-family: Consolas, monospace; color: #1e3a5f; }
pre { background: #0f172a; color: #e2e8f0; padding: 18px; border-radius: 6px;
      overflow-x: auto; font-size: 12.5px; margin: 14px 0; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 4px solid #1e3a5f; padding: 10px 18px; margin: 14px 0;
             background: #f0f4f8; color: #334155; }
.callout { background: #eff6ff; border: 1px solid #bfdbfe; border-radius: 6px;
           padding: 14px 18px; margin: 14px 0; font-size: 13.5px; }
.callout strong { color: #1e40af; }
""";

    /// <summary>
    /// Purple gradient theme that imports a web font and puts a translucent, blurred container over
    /// a full-height gradient body. The h1 turns its text colour transparent and clips a gradient
    /// background to the glyphs, which is why the shared cover-page rule resets
    /// -webkit-text-fill-color for its own h1. Because the shared stylesheet is appended later, its
    /// .card border and shadow replace the lilac ones defined here.
    /// </summary>
    private const string CssCreative = """
@import url('https://fonts.googleapis.com/css2?family=Poppins:wght@300;400;500;600;700&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Poppins', 'Segoe UI', 'Malgun Gothic', sans-serif;
       background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
       min-height: 100vh; color: #2d3748; line-height: 1.75; padding: 48px 24px; }
.container { max-width: 880px; margin: 0 auto; background: rgba(255,255,255,0.95);
             backdrop-filter: blur(20px); border-radius: 20px; padding: 52px;
             box-shadow: 0 20px 60px rgba(0,0,0,0.15); }
h1 { font-size: 30px; font-weight: 700;
     background: linear-gradient(135deg, #667eea, #e040fb);
     -webkit-background-clip: text; -webkit-text-fill-color: transparent;
     margin-bottom: 4px; }
h2 { font-size: 20px; font-weight: 600; margin: 36px 0 14px; color: #553c9a;
     position: relative; padding-left: 16px; }
h2::before { content: ''; position: absolute; left: 0; top: 4px; width: 4px; height: 22px;
             background: linear-gradient(180deg, #667eea, #e040fb); border-radius: 4px; }
h3 { font-size: 16px; font-weight: 600; margin: 22px 0 10px; color: #7c3aed; }
.meta { font-size: 12px; color: #a0aec0; margin-bottom: 28px; }
p { margin: 10px 0; font-size: 14.5px; }
table { width: 100%; border-collapse: separate; border-spacing: 0; margin: 18px 0;
        font-size: 13.5px; border-radius: 12px; overflow: hidden;
        box-shadow: 0 4px 12px rgba(102,126,234,0.1); }
th { background: linear-gradient(135deg, #667eea, #764ba2); color: #fff;
     text-align: left; padding: 12px 14px; font-weight: 600; }
td { padding: 10px 14px; border-bottom: 1px solid #f0e7fe; }
tr:hover td { background: #faf5ff; }
ul, ol { margin: 10px 0 10px 28px; font-size: 14.5px; }
li { margin: 5px 0; }
li::marker { color: #7c3aed; }
code { background: #f5f3ff; padding: 2px 8px; border-radius: 6px; font-size: 13px;
       font-family: 'Fira Code', Consolas, monospace; color: #7c3aed; }
pre { background: #1a1a2e; color: #e0d4f5; padding: 20px; border-radius: 14px;
      overflow-x: auto; font-size: 13px; margin: 16px 0;
      border: 1px solid rgba(124,58,237,0.2); }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 4px solid #7c3aed; padding: 14px 20px; margin: 16px 0;
             background: linear-gradient(135deg, #f5f3ff, #faf5ff);
             border-radius: 0 12px 12px 0; font-style: italic; }
.card { background: #fff; border: 1px solid #e9d8fd; border-radius: 14px;
        padding: 20px; margin: 14px 0; box-shadow: 0 2px 8px rgba(124,58,237,0.08); }
.tag { display: inline-block; padding: 3px 12px; border-radius: 20px; font-size: 11px;
       font-weight: 500; background: linear-gradient(135deg, #667eea, #764ba2);
       color: #fff; margin: 2px 4px 2px 0; }
""";

    /// <summary>
    /// Serif, black-and-white theme with no font import and a container that has no background or
    /// padding, so the page reads as plain text on white. Paragraphs are justified, and table cells
    /// have zero horizontal padding so columns line up with the body text edge.
    /// </summary>
    private const string CssMinimal = """
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Georgia', 'Batang', serif;
       background: #fff; color: #222; line-height: 1.85; padding: 60px 24px; }
.container { max-width: 720px; margin: 0 auto; padding: 0; }
h1 { font-size: 32px; font-weight: 400; color: #000; margin-bottom: 4px;
     letter-spacing: -0.5px; }
h2 { font-size: 20px; font-weight: 400; margin: 40px 0 14px; color: #000;
     border-bottom: 1px solid #ddd; padding-bottom: 8px; }
h3 { font-size: 16px; font-weight: 600; margin: 28px 0 10px; color: #333; }
.meta { font-size: 12px; color: #999; margin-bottom: 36px; font-style: italic; }
p { margin: 12px 0; font-size: 15px; text-align: justify; }
table { width: 100%; border-collapse: collapse; margin: 20px 0; font-size: 14px; }
th { text-align: left; padding: 8px 0; font-weight: 600; border-bottom: 2px solid #000;
     font-size: 12px; text-transform: uppercase; letter-spacing: 1px; color: #555; }
td { padding: 8px 0; border-bottom: 1px solid #eee; }
tr:hover td { background: #fafafa; }
ul, ol { margin: 12px 0 12px 20px; font-size: 15px; }
li { margin: 6px 0; }
code { background: #f7f7f7; padding: 2px 6px; border-radius: 2px; font-size: 13px;
       font-family: 'Courier New', monospace; }
pre { background: #f7f7f7; color: #333; padding: 18px; margin: 16px 0;
      overflow-x: auto; font-size: 13px; border: 1px solid #e5e5e5; }
pre code { background: transparent; padding: 0; }
blockquote { border-left: 3px solid #000; padding: 8px 20px; margin: 16px 0;
             color: #555; font-style: italic; }
hr { border: none; border-top: 1px solid #ddd; margin: 32px 0; }
""";

    /// <summary>
    /// Serif-heading theme that imports two web font families. Headings and blockquotes use the
    /// display serif, and body text uses the sans family. Gold is used for the quote border, inline
    /// code and the .ornament class. The .ornament class centres its content and spaces its
    /// characters 8px apart.
    /// </summary>
    private const string CssElegant = """
@import url('https://fonts.googleapis.com/css2?family=Playfair+Display:wght@400;500;600;700&family=Source+Sans+3:wght@300;400;600&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Source Sans 3', 'Malgun Gothic', sans-serif;
       background: #faf8f5; color: #3d3929; line-height: 1.75; padding: 48px 24px; }
.container { max-width: 860px; margin: 0 auto; background: #fff;
             border-radius: 4px; padding: 56px 52px;
             box-shadow: 0 1px 4px rgba(0,0,0,0.06);
             border: 1px solid #e8e4dd; }
h1 { font-family: 'Playfair Display', Georgia, serif; font-size: 30px;
     font-weight: 700; color: #2c2416; margin-bottom: 6px; letter-spacing: -0.3px; }
h2 { font-family: 'Playfair Display', Georgia, serif; font-size: 20px;
     font-weight: 600; margin: 36px 0 14px; color: #2c2416;
     border-bottom: 1px solid #d4c9b8; padding-bottom: 8px; }
h3 { font-size: 15px; font-weight: 600; margin: 24px 0 10px; color: #8b7a5e; }
.meta { font-size: 12px; color: #b0a48e; margin-bottom: 28px; letter-spacing: 0.5px;
        text-transform: uppercase; }
p { margin: 10px 0; font-size: 14.5px; }
table { width: 100%; border-collapse: collapse; margin: 18px 0; font-size: 13.5px; }
th { background: #f8f5f0; text-align: left; padding: 10px 14px; font-weight: 600;
     color: #5a4d38; border-bottom: 2px solid #d4c9b8; font-size: 12.5px;
     letter-spacing: 0.5px; }
td { padding: 9px 14px; border-bottom: 1px solid #f0ece5; }
tr:hover td { background: #fdfcfa; }
ul, ol { margin: 10px 0 10px 26px; font-size: 14.5px; }
li { margin: 5px 0; }
code { background: #f8f5f0; padding: 2px 7px; border-radius: 3px; font-size: 12.5px;
       font-family: 'Courier New', monospace; color: #8b6914; }
pre { background: #2c2416; color: #e8e0d0; padding: 18px; border-radius: 4px;
      overflow-x: auto; font-size: 12.5px; margin: 16px 0; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 3px solid #c9a96e; padding: 12px 20px; margin: 16px 0;
             background: #fdf9f0; color: #5a4d38; font-style: italic;
             font-family: 'Playfair Display', Georgia, serif; }
.ornament { text-align: center; color: #c9a96e; font-size: 18px; margin: 24px 0; letter-spacing: 8px; }
""";

    /// <summary>
    /// Dark theme in which every text-bearing element sets its own light colour, because the shared
    /// rules add no text colours for a dark background. It is the only built-in stylesheet that
    /// styles links. The shared print rule later forces link colour back to inherit.
    /// </summary>
    private const string CssDark = """
@import url('https://fonts.googleapis.com/css2?family=JetBrains+Mono:wght@400;500&family=Inter:wght@300;400;500;600;700&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Inter', 'Segoe UI', 'Malgun Gothic', sans-serif;
       background: #0d1117; color: #e6edf3; line-height: 1.75; padding: 48px 24px; }
.container { max-width: 880px; margin: 0 auto; background: #161b22;
             border-radius: 12px; padding: 52px;
             border: 1px solid #30363d;
             box-shadow: 0 8px 32px rgba(0,0,0,0.3); }
h1 { font-size: 28px; font-weight: 700; color: #f0f6fc; margin-bottom: 4px; }
h2 { font-size: 20px; font-weight: 600; margin: 36px 0 14px; color: #f0f6fc;
     border-bottom: 1px solid #30363d; padding-bottom: 8px; }
h3 { font-size: 16px; font-weight: 600; margin: 24px 0 10px; color: #58a6ff; }
.meta { font-size: 12px; color: #8b949e; margin-bottom: 28px; }
p { margin: 10px 0; font-size: 14.5px; color: #c9d1d9; }
table { width: 100%; border-collapse: collapse; margin: 18px 0; font-size: 13.5px;
        border: 1px solid #30363d; border-radius: 8px; overflow: hidden; }
th { background: #21262d; text-align: left; padding: 10px 14px; font-weight: 600;
     color: #f0f6fc; border-bottom: 1px solid #30363d; }
td { padding: 9px 14px; border-bottom: 1px solid #21262d; color: #c9d1d9; }
tr:hover td { background: #1c2128; }
ul, ol { margin: 10px 0 10px 28px; font-size: 14.5px; color: #c9d1d9; }
li { margin: 5px 0; }
code { background: #1c2128; padding: 2px 8px; border-radius: 6px; font-size: 13px;
       font-family: 'JetBrains Mono', Consolas, monospace; color: #79c0ff; }
pre { background: #0d1117; color: #c9d1d9; padding: 20px; border-radius: 8px;
      overflow-x: auto; font-size: 13px; margin: 16px 0;
      border: 1px solid #30363d; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 3px solid #58a6ff; padding: 12px 20px; margin: 16px 0;
             background: #161b22; color: #8b949e;
             border-radius: 0 8px 8px 0; }
a { color: #58a6ff; text-decoration: none; }
a:hover { text-decoration: underline; }
.label { display: inline-block; padding: 2px 8px; border-radius: 12px; font-size: 11px;
         font-weight: 500; border: 1px solid #30363d; color: #8b949e; margin: 2px 4px 2px 0; }
""";

    /// <summary>
    /// Multi-colour theme on a warm gradient body; h2 is inline-block, so its tinted background
    /// pill is only as wide as the heading text. The .chip-* classes only set background colours.
    /// The shared ".badge, .tag, .chip" rule is appended later, so its 3px 10px padding and weight
    /// 600 replace this file's 4px 14px padding and weight 700 for chips.
    /// </summary>
    private const string CssColorful = """
@import url('https://fonts.googleapis.com/css2?family=Nunito:wght@300;400;600;700;800&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Nunito', 'Segoe UI', 'Malgun Gothic', sans-serif;
       background: linear-gradient(135deg, #ffecd2 0%, #fcb69f 50%, #ffecd2 100%);
       min-height: 100vh; color: #2d3436; line-height: 1.75; padding: 48px 24px; }
.container { max-width: 880px; margin: 0 auto; background: #fff;
             border-radius: 20px; padding: 52px;
             box-shadow: 0 12px 40px rgba(0,0,0,0.08); }
h1 { font-size: 30px; font-weight: 800; color: #e17055; margin-bottom: 4px; }
h2 { font-size: 20px; font-weight: 700; margin: 34px 0 14px; color: #6c5ce7;
     padding: 6px 14px; background: #f8f0ff; border-radius: 8px; display: inline-block; }
h3 { font-size: 16px; font-weight: 700; margin: 22px 0 10px; color: #00b894; }
.meta { font-size: 12px; color: #b2bec3; margin-bottom: 28px; }
p { margin: 10px 0; font-size: 14.5px; }
table { width: 100%; border-collapse: separate; border-spacing: 0; margin: 18px 0;
        font-size: 13.5px; border-radius: 14px; overflow: hidden;
        box-shadow: 0 2px 8px rgba(108,92,231,0.1); }
th { background: linear-gradient(135deg, #a29bfe, #6c5ce7); color: #fff;
     text-align: left; padding: 12px 14px; font-weight: 700; }
td { padding: 10px 14px; border-bottom: 1px solid #f0f0f0; }
tr:hover td { background: #faf0ff; }
ul, ol { margin: 10px 0 10px 28px; font-size: 14.5px; }
li { margin: 5px 0; }
li::marker { color: #e17055; font-weight: 700; }
code { background: #fff3e0; padding: 2px 8px; border-radius: 6px; font-size: 13px;
       font-family: Consolas, monospace; color: #e17055; }
pre { background: #2d3436; color: #dfe6e9; padding: 20px; border-radius: 14px;
      overflow-x: auto; font-size: 13px; margin: 16px 0; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 4px solid #fdcb6e; padding: 14px 20px; margin: 16px 0;
             background: #fffbf0; border-radius: 0 12px 12px 0; color: #636e72; }
.chip { display: inline-block; padding: 4px 14px; border-radius: 20px; font-size: 12px;
        font-weight: 700; color: #fff; margin: 3px 4px 3px 0; }
.chip-red { background: #e17055; } .chip-blue { background: #74b9ff; }
.chip-green { background: #00b894; } .chip-purple { background: #6c5ce7; }
.chip-yellow { background: #fdcb6e; color: #2d3436; }
""";

    /// <summary>
    /// Conservative report theme whose container has zero padding. All inner spacing comes from the
    /// .header-bar and .body-content wrappers, which the page markup has to supply. Headings placed
    /// directly in the container touch its edges. Inside .header-bar, h1 and .meta are re-coloured
    /// white, and this overrides the plain h1 and .meta rules below because of higher specificity.
    /// </summary>
    private const string CssCorporate = """
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Segoe UI', 'Malgun Gothic', Arial, sans-serif;
       background: #f2f2f2; color: #333; line-height: 1.65; padding: 32px 20px; }
.container { max-width: 900px; margin: 0 auto; background: #fff; padding: 0;
             box-shadow: 0 1px 4px rgba(0,0,0,0.1); }
.header-bar { background: #003366; color: #fff; padding: 28px 40px 20px;
              border-bottom: 3px solid #ff6600; }
.header-bar h1 { font-size: 22px; font-weight: 700; color: #fff; margin-bottom: 2px; }
.header-bar .meta { color: rgba(255,255,255,0.7); margin-bottom: 0; font-size: 12px; }
.body-content { padding: 36px 40px 40px; }
h1 { font-size: 22px; font-weight: 700; color: #003366; margin-bottom: 4px; }
h2 { font-size: 17px; font-weight: 600; margin: 28px 0 10px; color: #003366;
     border-left: 4px solid #ff6600; padding-left: 12px; }
h3 { font-size: 14.5px; font-weight: 600; margin: 20px 0 8px; color: #004488; }
.meta { font-size: 11.5px; color: #999; margin-bottom: 20px; }
p { margin: 8px 0; font-size: 13.5px; }
table { width: 100%; border-collapse: collapse; margin: 14px 0; font-size: 12.5px;
        border: 1px solid #ddd; }
th { background: #003366; color: #fff; text-align: left; padding: 8px 12px;
     font-weight: 600; font-size: 11.5px; }
td { padding: 7px 12px; border: 1px solid #e0e0e0; }
tr:nth-child(even) td { background: #f9f9f9; }
ul, ol { margin: 8px 0 8px 24px; font-size: 13.5px; }
li { margin: 3px 0; }
code { background: #f4f4f4; padding: 1px 5px; border-radius: 3px; font-size: 12px;
       font-family: Consolas, monospace; }
pre { background: #f4f4f4; color: #333; padding: 14px; border-radius: 4px;
      overflow-x: auto; font-size: 12px; margin: 12px 0; border: 1px solid #ddd; }
pre code { background: transparent; padding: 0; }
blockquote { border-left: 4px solid #ff6600; padding: 10px 16px; margin: 12px 0;
             background: #fff8f0; color: #555; }
.footer { text-align: center; font-size: 10.5px; color: #aaa; margin-top: 32px;
          padding-top: 12px; border-top: 1px solid #eee; }
.stamp { display: inline-block; border: 2px solid #003366; color: #003366; padding: 4px 16px;
         border-radius: 4px; font-size: 11px; font-weight: 700; text-transform: uppercase;
         letter-spacing: 1px; }
""";

    /// <summary>
    /// Editorial theme with a dark gradient .hero band and a .content wrapper. Like the corporate
    /// theme, its container has no padding, so the spacing comes only from those wrappers.
    /// p:first-of-type::first-letter applies to the first paragraph within each parent, which gives
    /// a single drop cap when all paragraphs share one container. Blockquotes lose their border and
    /// instead draw a large faded glyph centred above them.
    /// </summary>
    private const string CssMagazine = """
@import url('https://fonts.googleapis.com/css2?family=Merriweather:wght@300;400;700;900&family=Open+Sans:wght@300;400;600;700&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Open Sans', 'Malgun Gothic', sans-serif;
       background: #f0ece3; color: #2c2c2c; line-height: 1.7; padding: 48px 24px; }
.container { max-width: 900px; margin: 0 auto; background: #fff;
             border-radius: 2px; padding: 0; overflow: hidden;
             box-shadow: 0 4px 16px rgba(0,0,0,0.08); }
.hero { background: linear-gradient(135deg, #1a1a2e 0%, #16213e 50%, #0f3460 100%);
        padding: 48px 44px 36px; color: #fff; }
.hero h1 { font-family: 'Merriweather', Georgia, serif; font-size: 32px; font-weight: 900;
           line-height: 1.3; margin-bottom: 8px; }
.hero .meta { color: rgba(255,255,255,0.6); margin-bottom: 0; font-size: 13px; }
.content { padding: 40px 44px 44px; }
h1 { font-family: 'Merriweather', Georgia, serif; font-size: 28px; font-weight: 900;
     color: #1a1a2e; margin-bottom: 4px; }
h2 { font-family: 'Merriweather', Georgia, serif; font-size: 20px; font-weight: 700;
     margin: 36px 0 14px; color: #1a1a2e; }
h3 { font-size: 15px; font-weight: 700; margin: 24px 0 10px; color: #e94560;
     text-transform: uppercase; letter-spacing: 1px; font-size: 12px; }
.meta { font-size: 12px; color: #999; margin-bottom: 24px; }
p { margin: 10px 0; font-size: 15px; }
p:first-of-type::first-letter { font-family: 'Merriweather', Georgia, serif;
     font-size: 48px; float: left; line-height: 1; padding-right: 8px; color: #e94560;
     font-weight: 900; }
table { width: 100%; border-collapse: collapse; margin: 18px 0; font-size: 13.5px; }
th { background: #1a1a2e; color: #fff; text-align: left; padding: 10px 14px;
     font-weight: 600; }
td { padding: 9px 14px; border-bottom: 1px solid #eee; }
tr:hover td { background: #fafafa; }
ul, ol { margin: 10px 0 10px 28px; font-size: 14.5px; }
li { margin: 5px 0; }
code { background: #f5f5f5; padding: 2px 6px; border-radius: 3px; font-size: 12.5px;
       font-family: 'Courier New', monospace; }
pre { background: #1a1a2e; color: #e0e0e0; padding: 18px; border-radius: 4px;
      overflow-x: auto; font-size: 12.5px; margin: 16px 0; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { font-family: 'Merriweather', Georgia, serif; font-size: 18px;
             font-style: italic; color: #555; border: none; padding: 20px 0; margin: 24px 0;
             text-align: center; position: relative; }
blockquote::before { content: '\201C'; font-size: 60px; color: #e94560;
                     position: absolute; top: -10px; left: 50%; transform: translateX(-50%);
                     opacity: 0.3; }
.pullquote { font-size: 20px; font-family: 'Merriweather', Georgia, serif;
             font-weight: 700; color: #e94560; border-top: 3px solid #e94560;
             border-bottom: 3px solid #e94560; padding: 16px 0; margin: 24px 0;
             text-align: center; }
""";

    /// <summary>
    /// Dashboard theme whose container is transparent and unpadded, so cards and tables each carry
    /// their own white background and shadow. The .kpi-grid creates as many columns of at least
    /// 200px as fit. For example, at the 1000px maximum, 4 cards need 4×200+3×16=848px and fit,
    /// while 5 need 1064px and do not, so a full-width grid shows 4 per row.
    /// </summary>
    private const string CssDashboard = """
@import url('https://fonts.googleapis.com/css2?family=Inter:wght@300;400;500;600;700&display=swap');
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: 'Inter', 'Segoe UI', 'Malgun Gothic', sans-serif;
       background: #f0f2f5; color: #1a1a2e; line-height: 1.6; padding: 32px 24px; }
.container { max-width: 1000px; margin: 0 auto; padding: 0; background: transparent; }
h1 { font-size: 26px; font-weight: 700; color: #1a1a2e; margin-bottom: 4px; }
h2 { font-size: 17px; font-weight: 600; margin: 28px 0 14px; color: #1a1a2e; }
h3 { font-size: 14px; font-weight: 600; margin: 18px 0 8px; color: #6c7893; }
.meta { font-size: 12px; color: #8c95a6; margin-bottom: 24px; }
p { margin: 8px 0; font-size: 13.5px; color: #4a5568; }
.kpi-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
            gap: 16px; margin: 20px 0; }
.kpi-card { background: #fff; border-radius: 12px; padding: 20px;
            box-shadow: 0 1px 4px rgba(0,0,0,0.06); }
.kpi-card .kpi-label { font-size: 12px; color: #8c95a6; font-weight: 500;
                       text-transform: uppercase; letter-spacing: 0.5px; }
.kpi-card .kpi-value { font-size: 28px; font-weight: 700; color: #1a1a2e; margin: 4px 0; }
.kpi-card .kpi-change { font-size: 12px; font-weight: 600; }
.kpi-up { color: #10b981; } .kpi-down { color: #ef4444; }
.chart-area { background: #fff; border-radius: 12px; padding: 24px; margin: 16px 0;
              box-shadow: 0 1px 4px rgba(0,0,0,0.06); min-height: 200px; }
table { width: 100%; border-collapse: collapse; margin: 16px 0; font-size: 13px;
        background: #fff; border-radius: 10px; overflow: hidden;
        box-shadow: 0 1px 4px rgba(0,0,0,0.06); }
th { background: #f7f8fa; text-align: left; padding: 10px 14px; font-weight: 600;
     color: #6c7893; font-size: 11.5px; text-transform: uppercase; letter-spacing: 0.5px;
     border-bottom: 1px solid #edf0f4; }
td { padding: 10px 14px; border-bottom: 1px solid #f3f4f6; }
tr:hover td { background: #f9fafb; }
ul, ol { margin: 8px 0 8px 24px; font-size: 13.5px; }
li { margin: 4px 0; }
code { background: #f1f3f5; padding: 2px 7px; border-radius: 5px; font-size: 12px;
       font-family: 'JetBrains Mono', Consolas, monospace; }
pre { background: #1a1a2e; color: #c9d1d9; padding: 18px; border-radius: 10px;
      overflow-x: auto; font-size: 12px; margin: 14px 0; }
pre code { background: transparent; color: inherit; padding: 0; }
blockquote { border-left: 3px solid #4b5efc; padding: 10px 16px; margin: 14px 0;
             background: #f0f0ff; border-radius: 0 8px 8px 0; font-size: 13px; }
.status-badge { display: inline-block; padding: 2px 10px; border-radius: 12px;
                font-size: 11px; font-weight: 600; }
.status-ok { background: #d1fae5; color: #065f46; }
.status-warn { background: #fef3c7; color: #92400e; }
.status-err { background: #fee2e2; color: #991b1b; }
""";

    // ─── 공유 공통 스타일 (모든 무드에 공통 적용) ─────────────────────────

    /// <summary>공통 컴포넌트 CSS — 모든 무드에서 자동 추가됨.
    /// 목차·커버 페이지·콜아웃·배지·하이라이트·CSS 차트·진행률·타임라인·섹션 번호·그리드·카드·인쇄 최적화.</summary>
    private const string CssShared = """

/* ── 목차 (TOC) ── */
nav.toc { background: #f8f9fa; border: 1px solid #e9ecef; border-radius: 10px;
          padding: 20px 28px; margin: 24px 0 32px; }
nav.toc h2 { font-size: 15px; font-weight: 700; margin: 0 0 12px; padding: 0; border: none;
             color: inherit; display: block; background: none; }
nav.toc ul { list-style: none; margin: 0; padding: 0; }
nav.toc li { margin: 4px 0; }
nav.toc li.toc-h3 { padding-left: 18px; }
nav.toc a { text-decoration: none; color: #4b5efc; font-size: 13.5px; }
nav.toc a:hover { text-decoration: underline; }

/* ── 커버 페이지 ── */
.cover-page { text-align: center; padding: 80px 40px 60px; margin: -56px -52px 40px;
              border-radius: 16px 16px 0 0; position: relative; overflow: hidden;
              background: linear-gradient(135deg, #4b5efc 0%, #7c3aed 100%); color: #fff; }
.cover-page h1 { font-size: 36px; font-weight: 800; margin-bottom: 12px; color: #fff;
                 -webkit-text-fill-color: #fff; }
.cover-page .cover-subtitle { font-size: 18px; opacity: 0.9; margin-bottom: 24px; }
.cover-page .cover-meta { font-size: 13px; opacity: 0.7; }
.cover-page .cover-divider { width: 60px; height: 3px; background: rgba(255,255,255,0.5);
                             margin: 20px auto; border-radius: 2px; }

/* ── 콜아웃 (callout) ── */
.callout { border-radius: 8px; padding: 16px 20px; margin: 16px 0; font-size: 14px;
           border-left: 4px solid; display: flex; gap: 10px; align-items: flex-start; }
.callout::before { font-size: 16px; flex-shrink: 0; margin-top: 1px; }
.callout-info { background: #eff6ff; border-color: #3b82f6; color: #1e40af; }
.callout-info::before { content: 'ℹ️'; }
.callout-warning { background: #fffbeb; border-color: #f59e0b; color: #92400e; }
.callout-warning::before { content: '⚠️'; }
.callout-tip { background: #f0fdf4; border-color: #22c55e; color: #166534; }
.callout-tip::before { content: '💡'; }
.callout-danger { background: #fef2f2; border-color: #ef4444; color: #991b1b; }
.callout-danger::before { content: '🚨'; }
.callout-note { background: #f5f3ff; border-color: #8b5cf6; color: #5b21b6; }
.callout-note::before { content: '📝'; }

/* ── 배지 (badge) — 공통 ── */
.badge, .tag, .chip { display: inline-block; padding: 3px 10px; border-radius: 20px;
                       font-size: 11px; font-weight: 600; margin: 2px 4px 2px 0; }
.badge-blue { background: #dbeafe; color: #1e40af; }
.badge-green { background: #d1fae5; color: #065f46; }
.badge-red { background: #fee2e2; color: #991b1b; }
.badge-yellow { background: #fef3c7; color: #92400e; }
.badge-purple { background: #ede9fe; color: #5b21b6; }
.badge-gray { background: #f3f4f6; color: #374151; }
.badge-orange { background: #ffedd5; color: #9a3412; }

/* ── 하이라이트 박스 ── */
.highlight-box { background: linear-gradient(120deg, #e0f0ff 0%, #f0e0ff 100%);
                 padding: 16px 20px; border-radius: 10px; margin: 16px 0; }

/* ── CSS 차트 (bar/horizontal) ── */
.chart-bar { margin: 20px 0; }
.chart-bar .bar-item { display: flex; align-items: center; margin: 6px 0; gap: 10px; }
.chart-bar .bar-label { min-width: 100px; font-size: 13px; text-align: right; flex-shrink: 0; }
.chart-bar .bar-track { flex: 1; background: #e5e7eb; border-radius: 6px; height: 22px;
                        overflow: hidden; }
.chart-bar .bar-fill { height: 100%; border-radius: 6px; display: flex; align-items: center;
                       padding: 0 8px; font-size: 11px; font-weight: 600; color: #fff;
                       transition: width 0.3s ease; min-width: fit-content; }
.bar-fill.blue { background: #3b82f6; } .bar-fill.green { background: #22c55e; }
.bar-fill.red { background: #ef4444; } .bar-fill.yellow { background: #f59e0b; }
.bar-fill.purple { background: #8b5cf6; } .bar-fill.orange { background: #f97316; }

/* ── CSS 도넛 차트 ── */
.chart-donut { width: 160px; height: 160px; border-radius: 50%; margin: 20px auto;
               background: conic-gradient(var(--seg1-color, #3b82f6) 0% var(--seg1, 0%),
                                          var(--seg2-color, #22c55e) var(--seg1, 0%) var(--seg2, 0%),
                                          var(--seg3-color, #f59e0b) var(--seg2, 0%) var(--seg3, 0%),
                                          var(--seg4-color, #ef4444) var(--seg3, 0%) var(--seg4, 0%),
                                          #e5e7eb var(--seg4, 0%) 100%);
               display: flex; align-items: center; justify-content: center; position: relative; }
.chart-donut::after { content: ''; width: 100px; height: 100px; background: #fff;
                      border-radius: 50%; position: absolute; }
.chart-donut .donut-label { position: absolute; z-index: 1; font-size: 18px; font-weight: 700; }

/* ── 진행률 바 ── */
.progress { background: #e5e7eb; border-radius: 8px; height: 10px; margin: 8px 0;
            overflow: hidden; }
.progress-fill { height: 100%; border-radius: 8px; background: #3b82f6; }

/* ── 타임라인 ── */
.timeline { position: relative; padding-left: 28px; margin: 20px 0; }
.timeline::before { content: ''; position: absolute; left: 8px; top: 0; bottom: 0;
                    width: 2px; background: #e5e7eb; }
.timeline-item { position: relative; margin: 16px 0; }
.timeline-item::before { content: ''; position: absolute; left: -24px; top: 5px;
                         width: 12px; height: 12px; border-radius: 50%; background: #4b5efc;
                         border: 2px solid #fff; box-shadow: 0 0 0 2px #4b5efc; }
.timeline-item .timeline-date { font-size: 12px; color: #6b7280; font-weight: 600; }
.timeline-item .timeline-content { font-size: 14px; margin-top: 4px; }

/* ── 섹션 자동 번호 ── */
body { counter-reset: section; }
h2.numbered { counter-increment: section; counter-reset: subsection; }
h2.numbered::before { content: counter(section) '. '; }
h3.numbered { counter-increment: subsection; }
h3.numbered::before { content: counter(section) '-' counter(subsection) '. '; }

/* ── 그리드 레이아웃 ── */
.grid-2 { display: grid; grid-template-columns: repeat(2, 1fr); gap: 16px; margin: 16px 0; }
.grid-3 { display: grid; grid-template-columns: repeat(3, 1fr); gap: 16px; margin: 16px 0; }
.grid-4 { display: grid; grid-template-columns: repeat(4, 1fr); gap: 16px; margin: 16px 0; }

/* ── 카드 공통 ── */
.card { background: #fff; border: 1px solid #e5e7eb; border-radius: 12px;
        padding: 20px; box-shadow: 0 1px 3px rgba(0,0,0,0.06); }
.card-header { font-size: 15px; font-weight: 700; margin-bottom: 8px; }

/* ── 구분선 ── */
.divider { border: none; border-top: 1px solid #e5e7eb; margin: 32px 0; }
.divider-thick { border: none; border-top: 3px solid #e5e7eb; margin: 40px 0; }

/* ── 인쇄/PDF 최적화 ── */
@media print {
    body { background: #fff !important; padding: 0 !important; }
    .container { box-shadow: none !important; border: none !important;
                 max-width: none !important; padding: 20px !important; }
    .cover-page { break-after: page; }
    h2, h3 { break-after: avoid; }
    table, figure, .chart-bar, .callout { break-inside: avoid; }
    nav.toc { break-after: page; }
    a { color: inherit !important; text-decoration: none !important; }
    a[href]::after { content: ' (' attr(href) ')'; font-size: 10px; color: #999; }
    .no-print { display: none !important; }
}
""";

    // ─── 공개 API ──────────────────────────────────────────────────────────

    /// <summary>설정에서 로드한 커스텀 무드를 등록합니다.</summary>
    public static void LoadCustomMoods(IEnumerable<Models.CustomMoodEntry> entries)
    {
        // Clearing first makes each call replace the whole custom set instead of merging with
        // earlier loads, so a theme dropped from settings also disappears here.
        _customMoods.Clear();
        // Entries with a null, empty or whitespace key are skipped. Because the dictionary ignores
        // case, "Ocean" and "ocean" count as one key, and the later entry overwrites the earlier
        // one.
        foreach (var e in entries)
            if (!string.IsNullOrWhiteSpace(e.Key))
                _customMoods[e.Key] = e;
    }

    /// <summary>현재 등록된 모든 무드 (기본 + 커스텀).</summary>
    public static IReadOnlyList<TemplateMood> AllMoods
    {
        // Builds a new list on every read, so callers see custom themes loaded after they last
        // read the property, and changes they make to the list do not reach the stored data.
        get
        {
            // Built-in themes are copied first and keep their declared order, so they always head
            // the list ahead of any custom theme.
            var list = new List<TemplateMood>(AvailableMoods);
            // Only the key, label, icon and description of each custom entry are carried into the
            // TemplateMood; its CSS stays in the dictionary and is only reached through GetCss.
            // Custom themes follow in the dictionary's enumeration order.
            foreach (var kvp in _customMoods)
                list.Add(new TemplateMood(kvp.Value.Key, kvp.Value.Label, kvp.Value.Icon, kvp.Value.Description));
            // The list always contains the ten built-in themes, even when no custom theme is
            // loaded.
            return list;
        }
    }

    /// <summary>무드 키에 해당하는 CSS 반환. 커스텀 무드는 custom CSS 포함.</summary>
    public static string GetCss(string moodKey)
    {
        // 커스텀 무드: 사용자가 편집한 CSS 반환 (+ 공유 스타일)
        if (_customMoods.TryGetValue(moodKey, out var custom))
            return custom.Css + CssShared;

        // 내장 무드: 자체 무드 CSS + 공유 스타일
        var moodCss = moodKey switch
        {
            "modern" => CssModern,
            "professional" => CssProfessional,
            "creative" => CssCreative,
            "minimal" => CssMinimal,
            "elegant" => CssElegant,
            "dark" => CssDark,
            "colorful" => CssColorful,
            "corporate" => CssCorporate,
            "magazine" => CssMagazine,
            "dashboard" => CssDashboard,
            _ => CssModern, // 기본값
        };
        // Theme CSS goes first and the shared CSS second, so a shared rule beats a theme rule with
        // the same selector. For example, GetCss("Dark") finds no case-sensitive switch match and
        // returns the modern CSS, unless a custom theme keyed "dark" in any case exists, since the
        // dictionary check above ignores case and runs first.
        return moodCss + CssShared;
    }

    /// <summary>무드 키에 해당하는 메타데이터 반환. 커스텀 무드 포함.</summary>
    public static TemplateMood? GetMood(string key)
    {
        // Built-in themes are searched first with ordinal, case-sensitive equality, and Array.Find
        // returns null when none matches. So "dark" finds the built-in entry while "Dark" falls
        // through to the custom dictionary.
        var builtin = Array.Find(AvailableMoods, m => m.Key == key);
        // A built-in match wins, so a custom theme that reuses a built-in key still returns the
        // built-in metadata here, even though GetCss returns the custom CSS for that same key.
        if (builtin != null) return builtin;
        // Custom lookups ignore case and build a new TemplateMood on each call; null means the key
        // is unknown in both sets.
        return _customMoods.TryGetValue(key, out var c)
            ? new TemplateMood(c.Key, c.Label, c.Icon, c.Description)
            : null;
    }

    /// <summary>사용자에게 보여줄 무드 선택 가이드 텍스트 (시스템 프롬프트용).</summary>
    public static string GetMoodListForPrompt()
    {
        // Produces a plain-text block meant for a system prompt, which tells the model which key
        // strings are valid for the mood parameter.
        var sb = new StringBuilder();
        // The header names the html_create tool and the 'mood' parameter, so a model reading the
        // prompt knows where the keys below belong.
        sb.AppendLine("Available document design moods (pass as 'mood' parameter to html_create):");
        // Each theme becomes one indented line of quoted key, label and description; for example,
        // the dark entry renders as  - "dark": 다크 모드 — followed by its description. Custom themes
        // appear after the built-in ones because AllMoods orders them that way.
        foreach (var m in AllMoods)
            sb.AppendLine($"  - \"{m.Key}\": {m.Label} — {m.Description}");
        // The text ends with a line break from the last AppendLine, so the caller can append more
        // prompt text right after it without adding a separator.
        return sb.ToString();
    }

    /// <summary>Markdown 텍스트를 HTML로 변환. 코드블록, 테이블, 인라인 코드 등 포함.</summary>
    public static string RenderMarkdownToHtml(string markdown, string moodKey = "modern")
    {
        // A new pipeline is built on every call. UseAdvancedExtensions turns on Markdig's
        // extension bundle, which includes pipe tables, so Markdown tables come out as table
        // elements that the theme styles.
        var pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();
        // Produces only body fragments such as h1, p, table and pre. The page shell is added
        // below.
        var bodyHtml = Markdown.ToHtml(markdown, pipeline);
        // An unknown key quietly yields the modern CSS, unless it matches a custom theme, so a
        // misspelled key still produces a styled page.
        var css = GetCss(moodKey);
        // The $$ raw string makes double braces the interpolation markers, so single braces in the
        // template stay literal. The CSS and body are pasted in unescaped. The body sits inside
        // div.container, which every theme styles as its page card.
        return $$"""
<!DOCTYPE html>
<html lang="ko">
<head>
<meta charset="UTF-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1.0"/>
<style>{{css}}</style>
</head>
<body>
<div class="container">
{{bodyHtml}}
</div>
</body>
</html>
""";
    }

    /// <summary>파일 경로를 시각적으로 구분되는 색상 span으로 감싸는 후처리.</summary>
    public static string HighlightFilePaths(string html, string workFolder)
    {
        // Either argument being null or empty returns the html unchanged, including a null html,
        // so callers can pass the result straight through.
        if (string.IsNullOrEmpty(workFolder) || string.IsNullOrEmpty(html)) return html;

        // 일관된 경로 패턴: ./path.html, /path/file.ext, folder/document.hwpx
        var pattern = new Regex(
            @"(?<![""'=/>])(\b[A-Za-z]:\\[^\s<>""]+|\.{0,2}/[^\s<>""]+(?:\.[a-zA-Z]{1,10})?|\b[\w\-]+(?:/[\w\-\.]+)+(?:\.[a-zA-Z]{1,10})?|\b[\w\-]+\.(?:cs|py|js|ts|tsx|jsx|json|xml|html|htm|css|md|txt|yml|yaml|toml|sh|bat|ps1|csproj|sln|docx|xlsx|pptx|pdf|csv)\b)",
            RegexOptions.Compiled);

        // The pattern tries four forms in order: a drive-letter Windows path, a path beginning
        // with /, ./ or ../, word segments joined by slashes, and a bare file name with one of the
        // listed extensions. The lookbehind refuses a match that starts right after a double
        // quote, apostrophe, '=', '/' or '>'. For example, in "see src/app.cs", the text
        // src/app.cs matches the third form and is wrapped.
        return pattern.Replace(html, match =>
        {
            // match.Value and match.Index refer to the original html, not to text changed by
            // earlier replacements, because Regex.Replace finds all matches against the unmodified
            // input.
            var path = match.Value;
            // HTML 태그 내부(속성 값 등)이면 건너뜀
            var before = html[..match.Index];
            // A match at index 0 has no text before it, so it cannot lie inside a tag and is
            // wrapped without the check.
            if (before.Length > 0)
            {
                // LastIndexOf returns -1 when the character is absent, so text with no '<' before
                // it gives lastOpen = -1, which never exceeds lastClose.
                var lastOpen = before.LastIndexOf('<');
                // Finding the last '>' before the match shows whether the most recent tag has
                // already been closed by the time the match starts.
                var lastClose = before.LastIndexOf('>');
                // This catches matches that the lookbehind lets through inside attributes. In <a
                // href="docs/a.md">, the lookbehind blocks docs/a.md after the quote, but /a.md
                // still matches because it follows 's'. The last '<' lies after the last '>', so
                // the text is returned untouched and the href stays intact.
                if (lastOpen > lastClose) return path; // inside a tag
                // Text inside a style element is CSS, not visible content, so it is left untouched.
                var lastStyleOpen = before.LastIndexOf("<style", StringComparison.OrdinalIgnoreCase);
                if (lastStyleOpen > before.LastIndexOf("</style", StringComparison.OrdinalIgnoreCase)) return path;
            }
            // The path goes into the span exactly as it appeared in the html, and the colour and
            // weight are inline, so the highlight works whatever theme stylesheet the page
            // carries.
            return $"<span style=\"color:#3B82F6;font-weight:500;\">{path}</span>";
        });
    }

    // ─── 무드별 색상 팔레트 (문서 내 동적 색상용) ─────────────────────────

    /// <summary>무드별 주요 색상 집합을 반환합니다.</summary>
    public static MoodColors GetMoodColors(string moodKey) => moodKey switch
    {
        "modern"       => new("#f5f5f7", "#ffffff", "#1d1d1f", "#6e6e73", "#0066cc", "#e5e5e7"),
        "professional" => new("#f0f2f5", "#ffffff", "#1a365d", "#4a5568", "#2c5282", "#e2e8f0"),
        "creative"     => new("#faf5ff", "#ffffff", "#2d3748", "#718096", "#7c3aed", "#e9d5ff"),
        "minimal"      => new("#fafafa", "#ffffff", "#111111", "#555555", "#333333", "#e0e0e0"),
        "elegant"      => new("#fefdf8", "#fffef9", "#2c1810", "#6b5c4f", "#b8860b", "#e8e0d4"),
        "dark"         => new("#0d1117", "#161b22", "#e6edf3", "#8b949e", "#58a6ff", "#30363d"),
        "colorful"     => new("#f0f9ff", "#ffffff", "#1e293b", "#64748b", "#3b82f6", "#e0f2fe"),
        "corporate"    => new("#f3f4f6", "#ffffff", "#1f2937", "#6b7280", "#1e40af", "#e5e7eb"),
        "magazine"     => new("#f9fafb", "#ffffff", "#111827", "#6b7280", "#dc2626", "#f3f4f6"),
        "dashboard"    => new("#0f172a", "#1e293b", "#f1f5f9", "#94a3b8", "#3b82f6", "#334155"),
        _              => new("#f5f5f7", "#ffffff", "#1d1d1f", "#6e6e73", "#0066cc", "#e5e5e7"),
    };

    /// <summary>무드별 주요 색상 레코드.</summary>
    public record MoodColors(
        string Background,
        string CardBg,
        string PrimaryText,
        string SecondaryText,
        string Accent,
        string Border);
}
