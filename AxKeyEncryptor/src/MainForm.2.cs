/*
 * Builds a dark-themed WinForms window where the URL, model name and API key for three LLM
 * services are typed as plain text, encrypted through CryptoHelper, and assembled into an "llm"
 * JSON section that is copied to the clipboard. InitializeComponent lays out a header, a tab
 * control, a colored log box and a status bar. Each service tab is built from AddFieldPair rows: a
 * plaintext box, an encrypt button, a read-only result box and a copy button. The result boxes are
 * shared state: EncryptAndShow fills them, and the Generate*Json methods reuse their contents,
 * encrypting from the plaintext box only when a result box is still empty. A fourth tab decrypts
 * pasted values and runs an encrypt-then-decrypt round trip, and most actions report through
 * AppendLog.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text.Json;

namespace AxKeyEncryptor;

/// <summary>
/// TortaRio Settings Encryptor — GUI 메인 폼.
///
/// 개발자가 LLM(vLLM/Ollama/Gemini) 서버의 URL, Model, ApiKey 평문을 입력하면
/// 앱 공용 키(AES-256-CBC + PBKDF2)로 암호화하여 settings.json에 붙여넣을 수 있는
/// encrypted* 필드 값을 생성합니다.
///
/// 사용 흐름:
///   1. 상단 탭에서 LLM 서비스 선택 (vLLM / Ollama / Gemini)
///   2. 각 필드에 평문 입력 (URL, 모델명 등)
///   3. [암호화] 버튼으로 Base64 암호화 값 생성
///   4. [📋 복사] 버튼으로 클립보드 복사 → settings.json에 붙여넣기
///   5. 앱 재시작 시 자동 복호화됨
/// </summary>
public class MainForm : Form
{
    // ────────────── 색상 ──────────────
    private static readonly Color BgDark = Color.FromArgb(24, 24, 32);
    /// <summary>
    /// BgPanel fills tab pages and unselected tabs, BgCard the selected tab and the small copy
    /// buttons.
    /// </summary>
    private static readonly Color BgPanel = Color.FromArgb(32, 34, 46);
    private static readonly Color BgCard = Color.FromArgb(42, 44, 58);
    /// <summary>
    /// Background of every TextBox made by CreateTextBox.
    /// </summary>
    private static readonly Color BgInput = Color.FromArgb(52, 54, 70);
    /// <summary>
    /// Also the fallback accent in DrawTab when a page's Tag holds no Color.
    /// </summary>
    private static readonly Color AccentBlue = Color.FromArgb(88, 130, 255);
    private static readonly Color AccentGreen = Color.FromArgb(80, 200, 120);
    private static readonly Color AccentOrange = Color.FromArgb(255, 160, 60);
    /// <summary>
    /// Used for error log lines and for the failed-decrypt result text.
    /// </summary>
    private static readonly Color AccentRed = Color.FromArgb(255, 90, 90);
    private static readonly Color TextPrimary = Color.FromArgb(230, 232, 240);
    private static readonly Color TextSecondary = Color.FromArgb(140, 145, 170);
    /// <summary>
    /// Border of the copy buttons only.
    /// </summary>
    private static readonly Color BorderColor = Color.FromArgb(60, 64, 80);

    // ────────────── 컨트롤 ──────────────
    private TabControl _tabs = null!;

    // Ollama 탭 필드
    private TextBox _ollamaEndpoint = null!;
    private TextBox _ollamaModel = null!;
    /// <summary>
    /// Read-only result boxes. GenerateOllamaJson puts their Base64 text into the JSON, so a value
    /// encrypted earlier is reused even after the plaintext box is edited.
    /// </summary>
    private TextBox _ollamaEncEndpoint = null!;
    private TextBox _ollamaEncModel = null!;

    // vLLM 탭 필드
    private TextBox _vllmEndpoint = null!;
    /// <summary>
    /// Same pairing as the Ollama fields; _vllmEncApiKey may legitimately stay empty because the
    /// key is optional.
    /// </summary>
    private TextBox _vllmModel = null!;
    private TextBox _vllmApiKey = null!;
    private TextBox _vllmEncEndpoint = null!;
    private TextBox _vllmEncModel = null!;
    private TextBox _vllmEncApiKey = null!;

    // Gemini 탭 필드
    private TextBox _geminiApiKey = null!;
    /// <summary>
    /// For Gemini the API key is required, which GenerateGeminiJson checks before serializing.
    /// </summary>
    private TextBox _geminiModel = null!;
    private TextBox _geminiEncApiKey = null!;
    private TextBox _geminiEncModel = null!;

    // 출력 영역
    private RichTextBox _outputBox = null!;

    // 복호화 테스트
    private TextBox _decryptInput = null!;
    /// <summary>
    /// Read-only; shows either a decrypted value or a round-trip verdict, and its ForeColor is
    /// switched to green or red per outcome.
    /// </summary>
    private TextBox _decryptResult = null!;

    // 토스트 알림용 공용 툴팁
    private readonly ToolTip _toast = new ToolTip();

    // ────────────── 생성자 ──────────────
    public MainForm()
    {
        // All controls are created in code by InitializeComponent; there is no designer file
        // behind this form.
        InitializeComponent();
    }

    /// <summary>
    /// The order of steps matters: _outputBox must exist before the AppendLog calls at the end, and
    /// the SetChildIndex calls fix the docking order.
    /// </summary>
    private void InitializeComponent()
    {
        // 창 스타일
        Text = "TortaRio — Settings Encryptor";
        Size = new Size(760, 680);
        MinimumSize = new Size(720, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgDark;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        // 아이콘 설정
        try
        {
            var iconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("AxKeyEncryptor.Resources.icon.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch { /* 아이콘 없으면 기본 사용 */ }

        // ── 헤더 ──
        var headerPanel = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.Transparent };
        headerPanel.Paint += (s, e) =>
        {
            using var brush = new LinearGradientBrush(headerPanel.ClientRectangle,
                Color.FromArgb(35, 40, 65), Color.FromArgb(24, 24, 32), LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(brush, headerPanel.ClientRectangle);

            using var titleFont = new Font("Segoe UI", 14f, FontStyle.Bold);
            using var titleBrush = new SolidBrush(TextPrimary);
            e.Graphics.DrawString("🔐  TortaRio — Settings Encryptor", titleFont,
                titleBrush, 20, 8);

            using var subFont = new Font("Segoe UI", 8.5f);
            using var subBrush = new SolidBrush(TextSecondary);
            e.Graphics.DrawString("AES-256-CBC 앱 공용 키 암호화 · 모든 PC에서 동일 복호화 · 개발자 전용",
                subFont, subBrush, 48, 36);
        };
        Controls.Add(headerPanel);

        // ── 메인 컨테이너 ──
        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 8, 16, 16),
            BackColor = BgDark
        };
        Controls.Add(mainPanel);

        // ── 탭 컨트롤 ──
        _tabs = new TabControl
        {
            Dock = DockStyle.Top,
            Height = 260,
            Font = new Font("Segoe UI", 10f),
            Padding = new Point(12, 6)
        };
        _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _tabs.DrawItem += DrawTab;
        _tabs.SizeMode = TabSizeMode.Fixed;
        _tabs.ItemSize = new Size(160, 36);

        // Ollama 탭
        var ollamaPage = CreateTabPage("🟢  Ollama", AccentGreen);
        BuildOllamaTab(ollamaPage);
        _tabs.TabPages.Add(ollamaPage);

        // vLLM 탭
        var vllmPage = CreateTabPage("🔵  vLLM (OpenAI)", AccentBlue);
        BuildVllmTab(vllmPage);
        _tabs.TabPages.Add(vllmPage);

        // Gemini 탭
        var geminiPage = CreateTabPage("🟠  Gemini", AccentOrange);
        BuildGeminiTab(geminiPage);
        _tabs.TabPages.Add(geminiPage);

        // 도구 탭
        var toolsPage = CreateTabPage("🔓  복호화 검증", AccentBlue);
        BuildToolsTab(toolsPage);
        _tabs.TabPages.Add(toolsPage);

        mainPanel.Controls.Add(_tabs);

        // ── 출력 패널 ──
        var outputLabel = CreateLabel("📋  출력 로그", 10f, FontStyle.Bold);
        outputLabel.Dock = DockStyle.Top;
        outputLabel.Height = 28;
        outputLabel.Padding = new Padding(4, 8, 0, 0);
        mainPanel.Controls.Add(outputLabel);

        _outputBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 18, 24),
            ForeColor = TextPrimary,
            Font = new Font("Cascadia Code", 9.5f, FontStyle.Regular, GraphicsUnit.Point, 0),
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            WordWrap = true,
            Padding = new Padding(8)
        };
        if (_outputBox.Font.Name != "Cascadia Code")
            _outputBox.Font = new Font("Consolas", 9.5f);
        mainPanel.Controls.Add(_outputBox);

        // ── 하단 상태 표시 줄 ──
        var statusPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            BackColor = Color.FromArgb(20, 22, 30)
        };
        var statusLabel = CreateLabel(
            "   AES-256-CBC  ·  PBKDF2 100K iterations  ·  모든 PC에서 동일한 암호화 키",
            8f, FontStyle.Regular);
        statusLabel.ForeColor = TextSecondary;
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        statusPanel.Controls.Add(statusLabel);
        Controls.Add(statusPanel);

        // 헤더를 맨 위로
        Controls.SetChildIndex(statusPanel, 0);
        Controls.SetChildIndex(headerPanel, 0);
        Controls.SetChildIndex(mainPanel, 0);
        mainPanel.Controls.SetChildIndex(_tabs, 0);
        mainPanel.Controls.SetChildIndex(outputLabel, 0);
        mainPanel.Controls.SetChildIndex(_outputBox, 0);

        // 초기 상태
        AppendLog("TortaRio Settings Encryptor 시작됨", AccentGreen);
        AppendLog("", TextSecondary);
        AppendLog("── 사용 방법 ──────────────────────────────────────────", AccentBlue);
        AppendLog("1. 상단 탭에서 LLM 서비스(Ollama/vLLM/Gemini)를 선택합니다.", TextPrimary);
        AppendLog("2. 각 필드에 평문 값(URL, 모델명, API 키)을 입력합니다.", TextPrimary);
        AppendLog("3. [⚡ 전체 암호화] 버튼으로 모든 필드를 한번에 암호화합니다.", TextPrimary);
        AppendLog("4. [📋 settings.json 복사] 버튼으로 암호화된 JSON을 클립보드에 복사합니다.", TextPrimary);
        AppendLog("5. 복사된 JSON을 settings.json 파일의 llm 섹션에 붙여넣으면 완료!", TextPrimary);
        AppendLog("", TextSecondary);
        AppendLog("── 암호화 방식 ────────────────────────────────────────", AccentBlue);
        AppendLog("• AES-256-CBC + PBKDF2(100K iterations, SHA256)", TextSecondary);
        AppendLog("• 앱 공용 키 방식 — 모든 PC에서 동일한 키로 복호화됩니다.", TextSecondary);
        AppendLog("• 배포 시 settings.json에 암호화된 값을 넣으면 앱이 자동 복호화합니다.", TextSecondary);
        AppendLog("", TextSecondary);
    }

    // ════════════════════════════════════════════════════════════════
    //  Ollama 탭
    // ════════════════════════════════════════════════════════════════

    private void BuildOllamaTab(TabPage page)
    {
        // y is the running top coordinate. AddFieldPair advances it by ref, 62 px per row: 12,
        // then 42 after the description, then 104 and 166 after the two rows, so the buttons land
        // at 170.
        int y = 12;

        var desc = CreateLabel("Ollama는 로컬 LLM 서버입니다. API 키가 필요 없습니다.", 9f, FontStyle.Italic);
        desc.ForeColor = TextSecondary;
        desc.Location = new Point(12, y);
        desc.AutoSize = true;
        page.Controls.Add(desc);
        y += 30;

        // Endpoint
        AddFieldPair(page, ref y, "Endpoint URL:", "http://localhost:11434",
            out _ollamaEndpoint, out _ollamaEncEndpoint, "암호화", AccentGreen,
            (_, _) => EncryptAndShow(_ollamaEndpoint, _ollamaEncEndpoint, "Ollama Endpoint"));

        // Model
        AddFieldPair(page, ref y, "Model:", "llama3.1:8b",
            out _ollamaModel, out _ollamaEncModel, "암호화", AccentGreen,
            (_, _) => EncryptAndShow(_ollamaModel, _ollamaEncModel, "Ollama Model"));

        // 전체 암호화 + 복사
        var allBtn = CreateButton("⚡ 전체 암호화", AccentGreen);
        // Both action buttons share the row just below the last field pair, at y + 4.
        allBtn.Location = new Point(12, y + 4);
        allBtn.Size = new Size(130, 34);
        allBtn.Click += (_, _) =>
        {
            // Each call logs its own red warning if its input is empty, but the summary line below
            // is logged either way.
            EncryptAndShow(_ollamaEndpoint, _ollamaEncEndpoint, "Ollama Endpoint");
            EncryptAndShow(_ollamaModel, _ollamaEncModel, "Ollama Model");
            AppendLog("[Ollama] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(allBtn);

        var copyBtn = CreateButton("📋  settings.json 복사", AccentGreen);
        copyBtn.Location = new Point(150, y + 4);
        copyBtn.Size = new Size(200, 34);
        // Copies JSON built from the result boxes, encrypting any still-empty field on the fly.
        copyBtn.Click += (_, _) => GenerateOllamaJson();
        page.Controls.Add(copyBtn);
    }

    // ════════════════════════════════════════════════════════════════
    //  vLLM 탭
    // ════════════════════════════════════════════════════════════════

    private void BuildVllmTab(TabPage page)
    {
        int y = 12;

        var desc = CreateLabel("vLLM은 OpenAI 호환 API 서버입니다. API 키는 선택사항입니다.", 9f, FontStyle.Italic);
        desc.ForeColor = TextSecondary;
        desc.Location = new Point(12, y);
        desc.AutoSize = true;
        page.Controls.Add(desc);
        y += 30;

        // Endpoint
        AddFieldPair(page, ref y, "Endpoint URL:", "http://localhost:8000",
            out _vllmEndpoint, out _vllmEncEndpoint, "암호화", AccentBlue,
            (_, _) => EncryptAndShow(_vllmEndpoint, _vllmEncEndpoint, "vLLM Endpoint"));

        // Model
        AddFieldPair(page, ref y, "Model:", "meta-llama/Llama-3.1-8B-Instruct",
            out _vllmModel, out _vllmEncModel, "암호화", AccentBlue,
            (_, _) => EncryptAndShow(_vllmModel, _vllmEncModel, "vLLM Model"));

        // API Key (optional)
        AddFieldPair(page, ref y, "API Key (선택):", "",
            out _vllmApiKey, out _vllmEncApiKey, "암호화", AccentBlue,
            (_, _) => EncryptAndShow(_vllmApiKey, _vllmEncApiKey, "vLLM API Key"));

        // 전체 암호화 + 복사
        var allBtn = CreateButton("⚡ 전체 암호화", AccentBlue);
        allBtn.Location = new Point(12, y + 4);
        allBtn.Size = new Size(130, 34);
        allBtn.Click += (_, _) =>
        {
            EncryptAndShow(_vllmEndpoint, _vllmEncEndpoint, "vLLM Endpoint");
            EncryptAndShow(_vllmModel, _vllmEncModel, "vLLM Model");
            // A blank optional key is skipped so no "empty input" warning appears, while empty
            // endpoint or model still produce one.
            if (!string.IsNullOrEmpty(_vllmApiKey.Text.Trim()))
                EncryptAndShow(_vllmApiKey, _vllmEncApiKey, "vLLM API Key");
            AppendLog("[vLLM] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(allBtn);

        var copyBtn = CreateButton("📋  settings.json 복사", AccentBlue);
        copyBtn.Location = new Point(150, y + 4);
        copyBtn.Size = new Size(200, 34);
        copyBtn.Click += (_, _) => GenerateVllmJson();
        page.Controls.Add(copyBtn);
    }

    // ════════════════════════════════════════════════════════════════
    //  Gemini 탭
    // ════════════════════════════════════════════════════════════════

    private void BuildGeminiTab(TabPage page)
    {
        int y = 12;

        var desc = CreateLabel("Google Gemini API를 사용합니다. API Key가 필수입니다.", 9f, FontStyle.Italic);
        desc.ForeColor = TextSecondary;
        desc.Location = new Point(12, y);
        desc.AutoSize = true;
        page.Controls.Add(desc);
        y += 30;

        // API Key
        AddFieldPair(page, ref y, "API Key (필수):", "",
            out _geminiApiKey, out _geminiEncApiKey, "암호화", AccentOrange,
            (_, _) => EncryptAndShow(_geminiApiKey, _geminiEncApiKey, "Gemini API Key"));

        // Model
        AddFieldPair(page, ref y, "Model:", "gemini-2.0-flash",
            out _geminiModel, out _geminiEncModel, "암호화", AccentOrange,
            (_, _) => EncryptAndShow(_geminiModel, _geminiEncModel, "Gemini Model"));

        // 전체 암호화 + 복사
        var allBtn = CreateButton("⚡ 전체 암호화", AccentOrange);
        allBtn.Location = new Point(12, y + 4);
        allBtn.Size = new Size(130, 34);
        allBtn.Click += (_, _) =>
        {
            // A blank required key only produces the red warning here; the hard stop is in
            // GenerateGeminiJson.
            EncryptAndShow(_geminiApiKey, _geminiEncApiKey, "Gemini API Key");
            EncryptAndShow(_geminiModel, _geminiEncModel, "Gemini Model");
            AppendLog("[Gemini] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(allBtn);

        var copyBtn = CreateButton("📋  settings.json 복사", AccentOrange);
        copyBtn.Location = new Point(150, y + 4);
        copyBtn.Size = new Size(200, 34);
        copyBtn.Click += (_, _) => GenerateGeminiJson();
        page.Controls.Add(copyBtn);
    }

    // ════════════════════════════════════════════════════════════════
    //  복호화 검증 탭
    // ════════════════════════════════════════════════════════════════

    private void BuildToolsTab(TabPage page)
    {
        int y = 12;

        var desc = CreateLabel("암호화된 Base64 값을 붙여넣고 원문을 확인합니다.", 9f, FontStyle.Italic);
        desc.ForeColor = TextSecondary;
        desc.Location = new Point(12, y);
        desc.AutoSize = true;
        page.Controls.Add(desc);
        y += 30;

        var inputLabel = CreateLabel("암호화된 값 (Base64):", 9f, FontStyle.Regular);
        inputLabel.Location = new Point(12, y);
        inputLabel.AutoSize = true;
        page.Controls.Add(inputLabel);
        y += 20;

        // The same input box feeds both the decrypt and the round-trip buttons.
        _decryptInput = CreateTextBox();
        _decryptInput.Location = new Point(12, y);
        _decryptInput.Size = new Size(440, 28);
        page.Controls.Add(_decryptInput);

        var decryptBtn = CreateButton("복호화", AccentBlue);
        // The y - 1 offset vertically aligns the 30 px buttons with the 28 px text box.
        decryptBtn.Location = new Point(460, y - 1);
        decryptBtn.Size = new Size(80, 30);
        decryptBtn.Click += BtnDecrypt_Click;
        page.Controls.Add(decryptBtn);

        // This purple is not one of the palette constants.
        var verifyBtn = CreateButton("왕복 검증", Color.FromArgb(130, 100, 220));
        verifyBtn.Location = new Point(546, y - 1);
        verifyBtn.Size = new Size(90, 30);
        verifyBtn.Click += BtnVerify_Click;
        page.Controls.Add(verifyBtn);

        y += 40;
        var resultLabel = CreateLabel("복호화 결과:", 9f, FontStyle.Regular);
        resultLabel.Location = new Point(12, y);
        resultLabel.AutoSize = true;
        page.Controls.Add(resultLabel);
        y += 20;

        // The result box spans the width of the input box and both buttons together: 440 plus the
        // button widths and gaps, 624 px.
        _decryptResult = CreateTextBox();
        _decryptResult.Location = new Point(12, y);
        _decryptResult.Size = new Size(624, 28);
        _decryptResult.ReadOnly = true;
        page.Controls.Add(_decryptResult);
    }

    // ════════════════════════════════════════════════════════════════
    //  공통 기능 메서드
    // ════════════════════════════════════════════════════════════════

    private void AddFieldPair(TabPage page, ref int y,
        string labelText, string placeholder,
        out TextBox input, out TextBox encrypted,
        string buttonText, Color accentColor, EventHandler onClick)
    {
        // 입력 필드 레이블
        var lbl = CreateLabel(labelText, 9f, FontStyle.Regular);
        // Label sits on its own line; the input row starts 22 px lower.
        lbl.Location = new Point(12, y);
        lbl.AutoSize = true;
        page.Controls.Add(lbl);
        y += 22;

        // 입력 필드
        input = CreateTextBox();
        input.Location = new Point(12, y);
        input.Size = new Size(310, 28);
        input.PlaceholderText = placeholder;
        // Only URL-like placeholders are also set as real Text, so endpoint boxes can be encrypted
        // immediately. Model and key placeholders stay hints, and encrypting those untouched boxes
        // reports empty input.
        if (!string.IsNullOrEmpty(placeholder) && placeholder.StartsWith("http"))
            input.Text = placeholder;
        page.Controls.Add(input);

        // 암호화 버튼
        var encBtn = CreateButton(buttonText, accentColor);
        // Row layout left to right: input 12–322, button 328–398, result 404–642, copy 646–674.
        encBtn.Location = new Point(328, y - 1);
        encBtn.Size = new Size(70, 30);
        encBtn.Click += onClick;
        page.Controls.Add(encBtn);

        // 암호화 결과 필드
        encrypted = CreateTextBox();
        encrypted.Location = new Point(404, y);
        encrypted.Size = new Size(238, 28);
        encrypted.ReadOnly = true;
        encrypted.PlaceholderText = "암호화 결과";
        page.Controls.Add(encrypted);

        // 복사 버튼
        var copyBtn = CreateCopyButton(encrypted);
        copyBtn.Location = new Point(646, y);
        copyBtn.Size = new Size(28, 28);
        page.Controls.Add(copyBtn);

        // 40 px row height, so with the label offset each pair consumes 62 px of y.
        y += 40;
    }

    private void EncryptAndShow(TextBox input, TextBox output, string fieldName)
    {
        // Whitespace-only input counts as empty; in that case the output box keeps whatever it
        // held before.
        string plainText = input.Text.Trim();
        if (string.IsNullOrEmpty(plainText))
        {
            AppendLog($"[{fieldName}] 입력이 비어 있습니다.", AccentRed);
            return;
        }

        // The new ciphertext replaces any earlier value in the result box, and that box is what
        // the Generate*Json methods read.
        string encrypted = CryptoHelper.Encrypt(plainText);
        output.Text = encrypted;
        AppendLog($"[{fieldName}] 암호화 완료 ✔", AccentGreen);
        AppendLog($"  원본: {plainText}", TextSecondary);
        AppendLog($"  결과: {encrypted}", TextPrimary);
    }

    private void BtnDecrypt_Click(object? sender, EventArgs e)
    {
        string encText = _decryptInput.Text.Trim();
        if (string.IsNullOrEmpty(encText))
        {
            AppendLog("[복호화] 입력이 비어 있습니다.", AccentRed);
            return;
        }

        // The second tuple element is written to the result box in both branches, so on failure
        // the box shows whatever text Decrypt returned.
        var (success, result) = CryptoHelper.Decrypt(encText);
        _decryptResult.Text = result;

        if (success)
        {
            _decryptResult.ForeColor = AccentGreen;
            AppendLog($"[복호화] 성공 ✔ → {result}", AccentGreen);
        }
        else
        {
            _decryptResult.ForeColor = AccentRed;
            AppendLog($"[복호화] 실패 ✘ — {result}", AccentRed);
        }
    }

    private void BtnVerify_Click(object? sender, EventArgs e)
    {
        string encText = _decryptInput.Text.Trim();
        string testPlainText;

        // With no input, a fixed sample string is used so the cipher can be checked without any
        // prior data.
        if (string.IsNullOrEmpty(encText))
        {
            // 입력이 없으면 테스트 문자열 사용
            testPlainText = "test-api-key-12345";
            AppendLog($"[왕복 검증] 테스트 문자열 사용: {testPlainText}", TextSecondary);
        }
        else
        {
            // If the input decrypts, the round trip uses the recovered plaintext; otherwise the
            // raw input itself is treated as plaintext. For example, pasting "abc" that fails to
            // decrypt encrypts "abc" and expects "abc" back.
            var (success, plainResult) = CryptoHelper.Decrypt(encText);
            testPlainText = success ? plainResult : encText;
        }

        // 왕복 테스트: 암호화 → 복호화
        string encrypted = CryptoHelper.Encrypt(testPlainText);
        var (ok, decrypted) = CryptoHelper.Decrypt(encrypted);

        // A match needs both a successful decrypt and exact string equality with the starting
        // text.
        bool match = ok && testPlainText == decrypted;
        _decryptResult.Text = match
            ? $"✅ 일치 — {decrypted}"
            : $"❌ 불일치";
        _decryptResult.ForeColor = match ? AccentGreen : AccentRed;

        AppendLog($"[왕복 검증]", AccentBlue);
        AppendLog($"  원본:   {testPlainText}", TextSecondary);
        AppendLog($"  암호화: {encrypted}", TextSecondary);
        AppendLog($"  복호화: {decrypted}", TextSecondary);
        AppendLog($"  결과:   {(match ? "✅ 성공" : "❌ 실패")}", match ? AccentGreen : AccentRed);
    }

    // ────────────── 서비스별 JSON 생성 ──────────────

    private void GenerateOllamaJson()
    {
        // 암호화 필드가 비어 있으면 평문 필드에서 바로 암호화
        string encEndpoint = _ollamaEncEndpoint.Text;
        // Plaintext used here is passed untrimmed and without the empty check that EncryptAndShow
        // applies.
        string encModel = _ollamaEncModel.Text;

        if (string.IsNullOrEmpty(encEndpoint))
            encEndpoint = CryptoHelper.Encrypt(_ollamaEndpoint.Text);
        if (string.IsNullOrEmpty(encModel))
            encModel = CryptoHelper.Encrypt(_ollamaModel.Text);

        // Anonymous-type property names become the JSON keys exactly as written; streaming,
        // maxContextTokens 4096 and temperature 0.7 are fixed values, not read from the form.
        string json = JsonSerializer.Serialize(new
        {
            llm = new
            {
                service = "ollama",
                encryptedEndpoint = encEndpoint,
                encryptedModel = encModel,
                streaming = true,
                maxContextTokens = 4096,
                temperature = 0.7
            }
        }, new JsonSerializerOptions { WriteIndented = true });

        CopyToClipboard(json, "Ollama");
    }

    private void GenerateVllmJson()
    {
        string encEndpoint = _vllmEncEndpoint.Text;
        string encModel = _vllmEncModel.Text;
        // _vllmEncApiKey may legitimately be empty because the key is optional.
        string encApiKey = _vllmEncApiKey.Text;

        if (string.IsNullOrEmpty(encEndpoint))
            encEndpoint = CryptoHelper.Encrypt(_vllmEndpoint.Text);
        if (string.IsNullOrEmpty(encModel))
            encModel = CryptoHelper.Encrypt(_vllmModel.Text);
        // The key is encrypted only when its plaintext box has text; otherwise encryptedApiKey is
        // written as an empty string.
        if (string.IsNullOrEmpty(encApiKey) && !string.IsNullOrEmpty(_vllmApiKey.Text))
            encApiKey = CryptoHelper.Encrypt(_vllmApiKey.Text);

        // A dictionary is used here, so each key string is emitted verbatim as the JSON property
        // name.
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["llm"] = new Dictionary<string, object?>
            {
                ["service"] = "vllm",
                ["encryptedEndpoint"] = encEndpoint,
                ["encryptedModel"] = encModel,
                ["encryptedApiKey"] = encApiKey ?? "",
                ["streaming"] = true,
                ["maxContextTokens"] = 4096,
                ["temperature"] = 0.7
            }
        }, new JsonSerializerOptions { WriteIndented = true });

        CopyToClipboard(json, "vLLM");
    }

    private void GenerateGeminiJson()
    {
        string encApiKey = _geminiEncApiKey.Text;
        string encModel = _geminiEncModel.Text;

        // A stored ciphertext satisfies the requirement. Without one, an empty plaintext key
        // aborts before serializing, so the clipboard is left unchanged.
        if (string.IsNullOrEmpty(encApiKey))
        {
            if (string.IsNullOrEmpty(_geminiApiKey.Text))
            {
                AppendLog("[Gemini] API Key는 필수입니다!", AccentRed);
                return;
            }
            encApiKey = CryptoHelper.Encrypt(_geminiApiKey.Text);
        }
        if (string.IsNullOrEmpty(encModel))
            encModel = CryptoHelper.Encrypt(_geminiModel.Text);

        // Same shape as the Ollama JSON except that encryptedApiKey replaces encryptedEndpoint and
        // maxContextTokens is 8192.
        string json = JsonSerializer.Serialize(new
        {
            llm = new
            {
                service = "gemini",
                encryptedApiKey = encApiKey,
                encryptedModel = encModel,
                streaming = true,
                maxContextTokens = 8192,
                temperature = 0.7
            }
        }, new JsonSerializerOptions { WriteIndented = true });

        CopyToClipboard(json, "Gemini");
    }

    private void CopyToClipboard(string json, string serviceName)
    {
        // Replaces the clipboard text, then logs the full JSON so it can also be copied from the
        // log.
        Clipboard.SetText(json);
        AppendLog($"[{serviceName}] settings.json 설정값이 클립보드에 복사되었습니다! 📋", AccentGreen);
        AppendLog(json, TextSecondary);
        AppendLog("", TextSecondary);

        // 토스트 알림 (간단한 방식)
        var toast = _toast;
        // Coordinates are relative to the form. At the default 760×680 size the tip appears at
        // (280, 620) and disappears after 2000 ms.
        toast.Show($"{serviceName} 설정이 클립보드에 복사됨!", this,
            Width / 2 - 100, Height - 60, 2000);
    }

    // ────────────── UI 빌더 ──────────────

    private void AppendLog(string text, Color color)
    {
        // Moving a zero-length selection to the end makes SelectionColor apply to the text
        // appended next, so each line keeps its own color.
        _outputBox.SelectionStart = _outputBox.TextLength;
        _outputBox.SelectionLength = 0;
        _outputBox.SelectionColor = color;
        _outputBox.AppendText(text + Environment.NewLine);
        // Keeps the newest line visible.
        _outputBox.ScrollToCaret();
    }

    /// <summary>
    /// Every label gets its own Font instance in Segoe UI at the requested size and style.
    /// </summary>
    private static Label CreateLabel(string text, float fontSize, FontStyle style)
    {
        return new Label
        {
            Text = text,
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI", fontSize, style),
            AutoSize = true
        };
    }

    private static TextBox CreateTextBox()
    {
        return new TextBox
        {
            BackColor = BgInput,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f)
        };
    }

    /// <summary>
    /// Hover is the base color lightened by 15% and pressed is darkened by 10%, so each accent
    /// keeps its own hover shades.
    /// </summary>
    private Button CreateButton(string text, Color bgColor)
    {
        var btn = new Button
        {
            Text = text,
            BackColor = bgColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(bgColor, 0.15f);
        btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bgColor, 0.1f);
        return btn;
    }

    private Button CreateCopyButton(TextBox target)
    {
        var btn = new Button
        {
            Text = "📋",
            BackColor = BgCard,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.BorderColor = BorderColor;
        btn.Click += (_, _) =>
        {
            // Empty result boxes are ignored with no toast; Clipboard.SetText throws on an empty
            // string.
            if (!string.IsNullOrEmpty(target.Text))
            {
                Clipboard.SetText(target.Text);
                var toast = _toast;
                // The shared ToolTip pops 20 px above the clicked button for 1200 ms.
                toast.Show("복사됨!", btn, 0, -20, 1200);
            }
        };
        return btn;
    }

    private TabPage CreateTabPage(string title, Color accentColor)
    {
        // Tag carries the accent color that DrawTab reads back when painting the tab header.
        var page = new TabPage(title)
        {
            BackColor = BgPanel,
            ForeColor = TextPrimary,
            Padding = new Padding(4),
            Tag = accentColor
        };
        return page;
    }

    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        // Handler for the owner-drawn tabs; each header is painted by hand because DrawMode is
        // OwnerDrawFixed.
        var tabControl = sender as TabControl;
        if (tabControl == null) return;

        var page = tabControl.TabPages[e.Index];
        bool selected = e.Index == tabControl.SelectedIndex;

        // Pages whose Tag holds no Color are drawn with AccentBlue.
        var accentColor = page.Tag is Color c ? c : AccentBlue;

        using var bgBrush = new SolidBrush(selected ? BgCard : BgPanel);
        e.Graphics.FillRectangle(bgBrush, e.Bounds);

        if (selected)
        {
            using var accentBrush = new SolidBrush(accentColor);
            // The selected tab gets a 3 px accent bar along the bottom edge of its bounds.
            var underline = new Rectangle(e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
            e.Graphics.FillRectangle(accentBrush, underline);
        }

        using var textBrush = new SolidBrush(selected ? TextPrimary : TextSecondary);
        // A new font is created for each paint, bold and 10 pt when selected, and is disposed
        // right after drawing.
        var font = selected ? new Font("Segoe UI", 10f, FontStyle.Bold) : new Font("Segoe UI", 9.5f);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        e.Graphics.DrawString(page.Text, font, textBrush, e.Bounds, sf);
        font.Dispose();
    }
}
