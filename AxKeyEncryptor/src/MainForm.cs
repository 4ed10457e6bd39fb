/*
 * Builds a dark-themed Windows Forms window that turns plaintext endpoints, model names and API
 * keys into ciphertext through CryptoHelper.Encrypt and assembles settings JSON for the clipboard.
 * Each service tab pairs a plaintext box with a read-only ciphertext box. The JSON generators
 * reuse whatever ciphertext is already shown and encrypt only the boxes that are still empty. A
 * fourth tab passes a pasted value to CryptoHelper.Decrypt, whose (success, text) result drives
 * both the result box and the colour of the log line. Every action writes to one shared
 * RichTextBox log through AppendLog, so that box must exist before anything logs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using CryptoHelper = TortaRio.Services.CryptoService;

namespace AxKeyEncryptor;

/// <summary>
/// Single window holding all state: the paired input and ciphertext boxes per service, the decrypt
/// boxes and the log. The tab-building methods fill these fields through out parameters.
/// </summary>
public class MainForm : Form
{
    // ── Theme Colors ──
    private static readonly Color BgDark      = Color.FromArgb(24, 24, 32);
    private static readonly Color BgPanel     = Color.FromArgb(32, 34, 46);
    private static readonly Color BgCard      = Color.FromArgb(42, 44, 58);
    private static readonly Color BgInput     = Color.FromArgb(52, 54, 70);
    private static readonly Color AccentBlue  = Color.FromArgb(88, 130, 255);
    private static readonly Color AccentGreen = Color.FromArgb(80, 200, 120);
    private static readonly Color AccentOrange= Color.FromArgb(255, 160, 60);
    private static readonly Color AccentRed   = Color.FromArgb(255, 90, 90);
    private static readonly Color TextPrimary = Color.FromArgb(230, 232, 240);
    private static readonly Color TextSecondary = Color.FromArgb(140, 145, 170);
    /// <summary>
    /// Used only for the one-pixel border of the small copy buttons.
    /// </summary>
    private static readonly Color BorderColor = Color.FromArgb(60, 64, 80);

    // ── Controls ──
    private TabControl _tabs = null!;
    /// <summary>
    /// Declared with null! because they are assigned during InitializeComponent, mostly through
    /// AddFieldPair's out parameters, before any handler can run.
    /// </summary>
    private TextBox _ollamaEndpoint = null!, _ollamaModel = null!;
    private TextBox _ollamaEncEndpoint = null!, _ollamaEncModel = null!;
    private TextBox _vllmEndpoint = null!, _vllmModel = null!, _vllmApiKey = null!;
    private TextBox _vllmEncEndpoint = null!, _vllmEncModel = null!, _vllmEncApiKey = null!;
    private TextBox _geminiApiKey = null!, _geminiModel = null!;
    private TextBox _geminiEncApiKey = null!, _geminiEncModel = null!;
    private RichTextBox _outputBox = null!;

    // ── Decryption tab controls ──
    private TextBox _decryptInput = null!, _decryptResult = null!;
    private readonly ToolTip _tip = new ToolTip();

    public MainForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Creates every control in order and ends by writing the usage text to the log. The log lines
    /// must come last because AppendLog dereferences _outputBox, which is only created partway
    /// through.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "TortaRio — Settings Encryptor";
        Size = new Size(760, 680);
        MinimumSize = new Size(720, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgDark;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        // ── Load icon ──
        try {
            var iconAsm = Assembly.GetExecutingAssembly();
            var iconStream = iconAsm.GetManifestResourceStream("AxKeyEncryptor.Resources.icon.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        } catch { }

        // ── Header Panel ──
        var headerPanel = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.Transparent };
        headerPanel.Paint += (s, e) => {
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                headerPanel.ClientRectangle, Color.FromArgb(35, 40, 65), Color.FromArgb(24, 24, 32),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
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

        // ── Main Panel ──
        var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 16), BackColor = BgDark };
        Controls.Add(mainPanel);

        // ── Tab Control ──
        _tabs = new TabControl
        {
            Dock = DockStyle.Top,
            Height = 320, // fits the vLLM tab's third row and its buttons
            Font = new Font("Segoe UI", 10f),
            Padding = new System.Drawing.Point(12, 6)
        };
        _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _tabs.DrawItem += DrawTab;
        _tabs.SizeMode = TabSizeMode.Fixed;
        _tabs.ItemSize = new Size(160, 36);

        // ── Ollama Tab ──
        var ollamaPage = CreateTabPage("🟢  Ollama", AccentGreen);
        BuildOllamaTab(ollamaPage);
        _tabs.TabPages.Add(ollamaPage);

        // ── vLLM Tab ──
        var vllmPage = CreateTabPage("🔵  vLLM (OpenAI)", AccentBlue);
        BuildVllmTab(vllmPage);
        _tabs.TabPages.Add(vllmPage);

        // ── Gemini Tab ──
        var geminiPage = CreateTabPage("🟠  Gemini", AccentOrange);
        BuildGeminiTab(geminiPage);
        _tabs.TabPages.Add(geminiPage);

        // ── Decrypt Tab ──
        var decryptPage = CreateTabPage("🔓  복호화 검증", AccentBlue);
        BuildToolsTab(decryptPage);
        _tabs.TabPages.Add(decryptPage);

        mainPanel.Controls.Add(_tabs);

        // ── Output Log ──
        var labelLog = CreateLabel("📋  출력 로그", 10f, FontStyle.Bold);
        labelLog.Dock = DockStyle.Top;
        labelLog.Height = 28;
        labelLog.Padding = new Padding(4, 8, 0, 0);
        mainPanel.Controls.Add(labelLog);

        _outputBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 18, 24),
            ForeColor = TextPrimary,
            Font = new Font("Cascadia Code", 9.5f),
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            WordWrap = true,
            Padding = new Padding(8)
        };
        if (_outputBox.Font.Name != "Cascadia Code") _outputBox.Font = new Font("Consolas", 9.5f);
        mainPanel.Controls.Add(_outputBox);

        // ── Bottom ──
        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(20, 22, 30) };
        var lblInfo = CreateLabel("   AES-256-CBC  ·  PBKDF2 100K iterations  ·  모든 PC에서 동일한 암호화 키", 8f, FontStyle.Regular);
        lblInfo.ForeColor = TextSecondary;
        lblInfo.Dock = DockStyle.Fill;
        lblInfo.TextAlign = ContentAlignment.MiddleLeft;
        bottomPanel.Controls.Add(lblInfo);
        Controls.Add(bottomPanel);

        // ── Ensure proper dock ordering ──
        Controls.SetChildIndex(bottomPanel, 0); // Bottom
        Controls.SetChildIndex(headerPanel, 0);
        Controls.SetChildIndex(mainPanel, 0); // Docking runs from the highest index down: Fill goes last, at 0
        mainPanel.Controls.SetChildIndex(_tabs, 0);
        mainPanel.Controls.SetChildIndex(labelLog, 0);
        mainPanel.Controls.SetChildIndex(_outputBox, 0);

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

    /// <summary>
    /// Rows start at y = 42, after the 30-pixel note at y = 12. The endpoint row puts its label at
    /// 42 and its boxes at 64. The model row puts its label at 104 and its boxes at 126. That
    /// leaves y = 166, so the buttons sit at 170.
    /// </summary>
    private void BuildOllamaTab(TabPage page)
    {
        int y = 12;
        var lblInfo = CreateLabel("Ollama는 로컬 LLM 서버입니다. API 키가 필요 없습니다.", 9f, FontStyle.Italic);
        lblInfo.ForeColor = TextSecondary;
        lblInfo.Location = new Point(12, y);
        lblInfo.AutoSize = true;
        page.Controls.Add(lblInfo);
        y += 30;

        // Endpoint
        AddFieldPair(page, ref y, "Endpoint URL:", "http://localhost:11434",
            out _ollamaEndpoint, out _ollamaEncEndpoint, "암호화", AccentGreen,
            (s, e) => EncryptAndShow(_ollamaEndpoint, _ollamaEncEndpoint, "Ollama Endpoint"));

        // Model
        AddFieldPair(page, ref y, "Model:", "llama3.1:8b",
            out _ollamaModel, out _ollamaEncModel, "암호화", AccentGreen,
            (s, e) => EncryptAndShow(_ollamaModel, _ollamaEncModel, "Ollama Model"));

        // Encrypt All + Copy JSON buttons
        var btnAll = CreateButton("⚡ 전체 암호화", AccentGreen);
        btnAll.Location = new Point(12, y + 4);
        btnAll.Size = new Size(130, 34);
        // Both fields are encrypted unconditionally, so a blank one logs an error but the
        // completion line is still written.
        btnAll.Click += (s, e) => {
            EncryptAndShow(_ollamaEndpoint, _ollamaEncEndpoint, "Ollama Endpoint");
            EncryptAndShow(_ollamaModel, _ollamaEncModel, "Ollama Model");
            AppendLog("[Ollama] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(btnAll);

        var btnCopyJson = CreateButton("📋  settings.json 복사", AccentGreen);
        btnCopyJson.Location = new Point(150, y + 4);
        btnCopyJson.Size = new Size(200, 34);
        btnCopyJson.Click += (s, e) => GenerateOllamaJson();
        page.Controls.Add(btnCopyJson);
    }

    /// <summary>
    /// Same layout as the Ollama tab but with a third row for the optional key, so the buttons land
    /// 40 pixels lower.
    /// </summary>
    private void BuildVllmTab(TabPage page)
    {
        int y = 12;
        var lblInfo = CreateLabel("vLLM은 OpenAI 호환 API 서버입니다. API 키는 선택사항입니다.", 9f, FontStyle.Italic);
        lblInfo.ForeColor = TextSecondary;
        lblInfo.Location = new Point(12, y);
        lblInfo.AutoSize = true;
        page.Controls.Add(lblInfo);
        y += 30;

        AddFieldPair(page, ref y, "Endpoint URL:", "http://localhost:8000",
            out _vllmEndpoint, out _vllmEncEndpoint, "암호화", AccentBlue,
            (s, e) => EncryptAndShow(_vllmEndpoint, _vllmEncEndpoint, "vLLM Endpoint"));

        AddFieldPair(page, ref y, "Model:", "meta-llama/Llama-3.1-8B-Instruct",
            out _vllmModel, out _vllmEncModel, "암호화", AccentBlue,
            (s, e) => EncryptAndShow(_vllmModel, _vllmEncModel, "vLLM Model"));

        AddFieldPair(page, ref y, "API Key (선택):", "",
            out _vllmApiKey, out _vllmEncApiKey, "암호화", AccentBlue,
            (s, e) => EncryptAndShow(_vllmApiKey, _vllmEncApiKey, "vLLM API Key"));

        var btnAll = CreateButton("⚡ 전체 암호화", AccentBlue);
        btnAll.Location = new Point(12, y + 4);
        btnAll.Size = new Size(130, 34);
        btnAll.Click += (s, e) => {
            EncryptAndShow(_vllmEndpoint, _vllmEncEndpoint, "vLLM Endpoint");
            EncryptAndShow(_vllmModel, _vllmEncModel, "vLLM Model");
            // A blank key is skipped here so the optional field produces no error line. A key that
            // is only whitespace counts as blank because of the Trim.
            if (!string.IsNullOrEmpty(_vllmApiKey.Text.Trim()))
                EncryptAndShow(_vllmApiKey, _vllmEncApiKey, "vLLM API Key");
            AppendLog("[vLLM] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(btnAll);

        var btnCopyJson = CreateButton("📋  settings.json 복사", AccentBlue);
        btnCopyJson.Location = new Point(150, y + 4);
        btnCopyJson.Size = new Size(200, 34);
        btnCopyJson.Click += (s, e) => GenerateVllmJson();
        page.Controls.Add(btnCopyJson);
    }

    /// <summary>
    /// Lists the key row first. Because the key placeholder is empty, that box starts blank, unlike
    /// the endpoint fields.
    /// </summary>
    private void BuildGeminiTab(TabPage page)
    {
        int y = 12;
        var lblInfo = CreateLabel("Google Gemini API를 사용합니다. API Key가 필수입니다.", 9f, FontStyle.Italic);
        lblInfo.ForeColor = TextSecondary;
        lblInfo.Location = new Point(12, y);
        lblInfo.AutoSize = true;
        page.Controls.Add(lblInfo);
        y += 30;

        AddFieldPair(page, ref y, "API Key (필수):", "",
            out _geminiApiKey, out _geminiEncApiKey, "암호화", AccentOrange,
            (s, e) => EncryptAndShow(_geminiApiKey, _geminiEncApiKey, "Gemini API Key"));

        AddFieldPair(page, ref y, "Model:", "gemini-2.0-flash",
            out _geminiModel, out _geminiEncModel, "암호화", AccentOrange,
            (s, e) => EncryptAndShow(_geminiModel, _geminiEncModel, "Gemini Model"));

        var btnAll = CreateButton("⚡ 전체 암호화", AccentOrange);
        btnAll.Location = new Point(12, y + 4);
        btnAll.Size = new Size(130, 34);
        // Encrypts both fields even when the key is blank, which then only logs an error. The key
        // requirement is enforced by GenerateGeminiJson.
        btnAll.Click += (s, e) => {
            EncryptAndShow(_geminiApiKey, _geminiEncApiKey, "Gemini API Key");
            EncryptAndShow(_geminiModel, _geminiEncModel, "Gemini Model");
            AppendLog("[Gemini] 전체 암호화 완료 ✔", AccentGreen);
        };
        page.Controls.Add(btnAll);

        var btnCopyJson = CreateButton("📋  settings.json 복사", AccentOrange);
        btnCopyJson.Location = new Point(150, y + 4);
        btnCopyJson.Size = new Size(200, 34);
        btnCopyJson.Click += (s, e) => GenerateGeminiJson();
        page.Controls.Add(btnCopyJson);
    }

    /// <summary>
    /// Decrypt and round-trip buttons both read _decryptInput and write _decryptResult. The result
    /// box is read-only and its text colour is recoloured per outcome.
    /// </summary>
    private void BuildToolsTab(TabPage page)
    {
        int y = 12;
        var lblInfo = CreateLabel("암호화된 Base64 값을 붙여넣고 원문을 확인합니다.", 9f, FontStyle.Italic);
        lblInfo.ForeColor = TextSecondary;
        lblInfo.Location = new Point(12, y);
        lblInfo.AutoSize = true;
        page.Controls.Add(lblInfo);
        y += 30;

        var lblInput = CreateLabel("암호화된 값 (Base64):", 9f, FontStyle.Regular);
        lblInput.Location = new Point(12, y);
        lblInput.AutoSize = true;
        page.Controls.Add(lblInput);

        y += 20;
        _decryptInput = CreateTextBox();
        _decryptInput.Location = new Point(12, y);
        _decryptInput.Size = new Size(440, 28);
        page.Controls.Add(_decryptInput);

        var btnDecode = CreateButton("복호화", AccentBlue);
        btnDecode.Location = new Point(460, y - 1);
        btnDecode.Size = new Size(80, 30);
        btnDecode.Click += BtnDecrypt_Click;
        page.Controls.Add(btnDecode);

        var btnVerify = CreateButton("왕복 검증", Color.FromArgb(130, 100, 220));
        btnVerify.Location = new Point(546, y - 1);
        btnVerify.Size = new Size(90, 30);
        btnVerify.Click += BtnVerify_Click;
        page.Controls.Add(btnVerify);

        y += 40;
        var lblResult = CreateLabel("복호화 결과:", 9f, FontStyle.Regular);
        lblResult.Location = new Point(12, y);
        lblResult.AutoSize = true;
        page.Controls.Add(lblResult);

        y += 20;
        _decryptResult = CreateTextBox();
        _decryptResult.Location = new Point(12, y);
        _decryptResult.Size = new Size(624, 28);
        _decryptResult.ReadOnly = true;
        page.Controls.Add(_decryptResult);
    }

    // ── Helpers ──

    private void AddFieldPair(TabPage page, ref int y, string labelText, string placeholder,
        out TextBox input, out TextBox encrypted, string buttonText, Color accentColor, EventHandler onClick)
    {
        var lbl = CreateLabel(labelText, 9f, FontStyle.Regular);
        lbl.Location = new Point(12, y);
        lbl.AutoSize = true;
        page.Controls.Add(lbl);
        y += 22;

        input = CreateTextBox();
        input.Location = new Point(12, y);
        input.Size = new Size(310, 28);
        input.PlaceholderText = placeholder;
        // Only URL-like placeholders are also copied into Text, so endpoint boxes start filled
        // with the default URL while model and key boxes start empty with a hint.
        if (!string.IsNullOrEmpty(placeholder) && placeholder.StartsWith("http"))
            input.Text = placeholder;
        page.Controls.Add(input);

        var btn = CreateButton(buttonText, accentColor);
        // The button sits one pixel higher and two pixels taller than the 28-pixel boxes, so it
        // visually frames the row.
        btn.Location = new Point(328, y - 1);
        btn.Size = new Size(70, 30);
        btn.Click += onClick;
        page.Controls.Add(btn);

        encrypted = CreateTextBox();
        encrypted.Location = new Point(404, y);
        encrypted.Size = new Size(238, 28);
        encrypted.ReadOnly = true;
        encrypted.PlaceholderText = "암호화 결과";
        page.Controls.Add(encrypted);

        var btnCopy = CreateCopyButton(encrypted);
        btnCopy.Location = new Point(646, y);
        btnCopy.Size = new Size(28, 28);
        page.Controls.Add(btnCopy);

        // Advances 40 pixels past the box row, so each pair of rows uses 62 pixels in total, 22
        // for the label and 40 for the boxes.
        y += 40;
    }

    /// <summary>
    /// Trims before encrypting. On blank input it returns without touching the output box, so any
    /// earlier ciphertext stays in place.
    /// </summary>
    private void EncryptAndShow(TextBox input, TextBox output, string fieldName)
    {
        var text = input.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            AppendLog($"[{fieldName}] 입력이 비어 있습니다.", AccentRed);
            return;
        }
        var encrypted = CryptoHelper.Encrypt(text);
        output.Text = encrypted;
        AppendLog($"[{fieldName}] 암호화 완료 ✔", AccentGreen);
        // Writes the plaintext itself into the log next to its ciphertext.
        AppendLog($"  원본: {text}", TextSecondary);
        AppendLog($"  결과: {encrypted}", TextPrimary);
    }

    private void BtnDecrypt_Click(object? sender, EventArgs e)
    {
        var val = _decryptInput.Text.Trim();
        if (string.IsNullOrEmpty(val)) { AppendLog("[복호화] 입력이 비어 있습니다.", AccentRed); return; }

        // On failure the second tuple item is still shown in the result box, and the same text is
        // logged as the failure reason.
        var (ok, result) = CryptoHelper.Decrypt(val);
        _decryptResult.Text = result;
        if (ok)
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

    /// <summary>
    /// Checks that Encrypt then Decrypt returns the same string. A blank input falls back to a
    /// fixed test string. Input that decrypts is checked using its plaintext. Input that fails to
    /// decrypt is treated as plaintext itself, so typing abc tests abc.
    /// </summary>
    private void BtnVerify_Click(object? sender, EventArgs e)
    {
        var val = _decryptInput.Text.Trim();
        string testValue;

        if (string.IsNullOrEmpty(val))
        {
            testValue = "test-api-key-12345";
            AppendLog($"[왕복 검증] 테스트 문자열 사용: {testValue}", TextSecondary);
        }
        else
        {
            var (ok, result) = CryptoHelper.Decrypt(val);
            testValue = ok ? result : val;
        }

        var encrypted = CryptoHelper.Encrypt(testValue);
        var (ok2, decrypted) = CryptoHelper.Decrypt(encrypted);
        // Equality alone is not enough, because a failed Decrypt also returns text, which is then
        // the failure message. That message could equal the test value, so the success flag is
        // also required.
        bool match = ok2 && testValue == decrypted;

        _decryptResult.Text = match ? $"✅ 일치 — {decrypted}" : $"❌ 불일치";
        _decryptResult.ForeColor = match ? AccentGreen : AccentRed;

        AppendLog($"[왕복 검증]", AccentBlue);
        AppendLog($"  원본:   {testValue}", TextSecondary);
        AppendLog($"  암호화: {encrypted}", TextSecondary);
        AppendLog($"  복호화: {decrypted}", TextSecondary);
        AppendLog($"  결과:   {(match ? "✅ 성공" : "❌ 실패")}", match ? AccentGreen : AccentRed);
    }

    /// <summary>
    /// Existing ciphertext boxes take precedence over their plaintext boxes, so after editing a
    /// plaintext value the field must be re-encrypted, or the old ciphertext is copied.
    /// </summary>
    private void GenerateOllamaJson()
    {
        var encEndpoint = _ollamaEncEndpoint.Text;
        var encModel = _ollamaEncModel.Text;

        // Auto-encrypt if only plaintext
        if (string.IsNullOrEmpty(encEndpoint)) encEndpoint = CryptoHelper.Encrypt(_ollamaEndpoint.Text);
        // This fallback passes the untrimmed Text, whereas EncryptAndShow trims, so surrounding
        // spaces are encrypted here.
        if (string.IsNullOrEmpty(encModel)) encModel = CryptoHelper.Encrypt(_ollamaModel.Text);

        // An anonymous type fixes the property names exactly as written. The streaming,
        // context-size and temperature values are constants, not taken from the form.
        var json = JsonSerializer.Serialize(new {
            llm = new {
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
        var encEndpoint = _vllmEncEndpoint.Text;
        var encModel = _vllmEncModel.Text;
        var encApiKey = _vllmEncApiKey.Text;

        if (string.IsNullOrEmpty(encEndpoint)) encEndpoint = CryptoHelper.Encrypt(_vllmEndpoint.Text);
        if (string.IsNullOrEmpty(encModel)) encModel = CryptoHelper.Encrypt(_vllmModel.Text);
        // The key is encrypted only when its plaintext box is not empty, so with no key encApiKey
        // keeps the empty string from the ciphertext box.
        if (string.IsNullOrEmpty(encApiKey) && !string.IsNullOrEmpty(_vllmApiKey.Text))
            encApiKey = CryptoHelper.Encrypt(_vllmApiKey.Text);

        // encryptedApiKey is always written, as an empty string when there is no key, so the llm
        // section always has the same set of properties for this service.
        var config = new Dictionary<string, object>
        {
            ["llm"] = new Dictionary<string, object>
            {
                ["service"] = "vllm",
                ["encryptedEndpoint"] = encEndpoint,
                ["encryptedModel"] = encModel,
                ["encryptedApiKey"] = encApiKey ?? "",
                ["streaming"] = true,
                ["maxContextTokens"] = 4096,
                ["temperature"] = 0.7
            }
        };

        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        CopyToClipboard(json, "vLLM");
    }

    private void GenerateGeminiJson()
    {
        var encApiKey = _geminiEncApiKey.Text;
        var encModel = _geminiEncModel.Text;

        // Returns before anything is copied when both the key ciphertext and its plaintext are
        // empty, leaving the clipboard unchanged.
        if (string.IsNullOrEmpty(encApiKey))
        {
            if (string.IsNullOrEmpty(_geminiApiKey.Text))
            {
                AppendLog("[Gemini] API Key는 필수입니다!", AccentRed);
                return;
            }
            encApiKey = CryptoHelper.Encrypt(_geminiApiKey.Text);
        }
        if (string.IsNullOrEmpty(encModel)) encModel = CryptoHelper.Encrypt(_geminiModel.Text);

        var json = JsonSerializer.Serialize(new {
            llm = new {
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

    /// <summary>
    /// Copies the JSON, echoes it into the log, then shows a two-second tooltip. For the initial
    /// 760 by 680 window the tooltip appears at form coordinates 280, 620.
    /// </summary>
    private void CopyToClipboard(string json, string serviceName)
    {
        Clipboard.SetText(json);
        AppendLog($"[{serviceName}] settings.json 설정값이 클립보드에 복사되었습니다! 📋", AccentGreen);
        AppendLog(json, TextSecondary);
        AppendLog("", TextSecondary);

        // Show tooltip
        _tip.Show($"{serviceName} 설정이 클립보드에 복사됨!", this, Width / 2 - 100, Height - 60, 2000);
    }

    private void AppendLog(string text, Color color)
    {
        // Moving a zero-length selection to the end makes SelectionColor apply to the text
        // appended next. Without it the new line would take whatever colour the caret position
        // had.
        _outputBox.SelectionStart = _outputBox.TextLength;
        _outputBox.SelectionLength = 0;
        _outputBox.SelectionColor = color;
        _outputBox.AppendText(text + Environment.NewLine);
        // Keeps the newest line in view after each append.
        _outputBox.ScrollToCaret();
    }

    // ── Control Factories ──

    private static Label CreateLabel(string text, float fontSize, FontStyle style) => new Label
    {
        Text = text, ForeColor = TextPrimary,
        Font = new Font("Segoe UI", fontSize, style),
        AutoSize = true
    };

    private static TextBox CreateTextBox() => new TextBox
    {
        BackColor = BgInput, ForeColor = TextPrimary,
        Font = new Font("Segoe UI", 10f),
        BorderStyle = BorderStyle.FixedSingle
    };

    /// <summary>
    /// Hover lightens the accent by 15 percent and pressing darkens it by 10 percent, computed from
    /// the same base colour given here.
    /// </summary>
    private Button CreateButton(string text, Color bgColor) => new Button
    {
        Text = text, BackColor = bgColor, ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        Cursor = Cursors.Hand,
        FlatAppearance = {
            BorderSize = 0,
            MouseOverBackColor = ControlPaint.Light(bgColor, 0.15f),
            MouseDownBackColor = ControlPaint.Dark(bgColor, 0.1f)
        }
    };

    /// <summary>
    /// The click copies the linked ciphertext box and shows a tooltip 20 pixels above the button
    /// for 1.2 seconds. An empty box is ignored, so nothing is copied.
    /// </summary>
    private Button CreateCopyButton(TextBox target)
    {
        var btn = new Button
        {
            Text = "📋", BackColor = BgCard, ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 1, BorderColor = BorderColor }
        };
        btn.Click += (s, e) => {
            if (!string.IsNullOrEmpty(target.Text)) {
                Clipboard.SetText(target.Text);
                _tip.Show("복사됨!", btn, 0, -20, 1200);
            }
        };
        return btn;
    }

    /// <summary>
    /// The accent colour is stored in Tag so that DrawTab can read it back when painting the
    /// selected tab.
    /// </summary>
    private TabPage CreateTabPage(string title, Color accentColor) => new TabPage(title)
    {
        BackColor = BgPanel, ForeColor = TextPrimary,
        Padding = new Padding(4),
        Tag = accentColor
    };

    /// <summary>
    /// Runs for each tab because the control uses OwnerDrawFixed. The selected tab gets the card
    /// background, a bold font and a three-pixel accent stripe along its bottom edge. Other tabs
    /// use the panel colour and secondary text.
    /// </summary>
    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tc) return;
        var page = tc.TabPages[e.Index];
        bool selected = e.Index == tc.SelectedIndex;
        // Falls back to blue when a page's Tag does not hold a Color.
        Color accent = page.Tag is Color c ? c : AccentBlue;

        // Background
        var bgColor = selected ? BgCard : BgPanel;
        using var bgBrush = new SolidBrush(bgColor);
        e.Graphics.FillRectangle(bgBrush, e.Bounds);

        // Active indicator
        if (selected)
        {
            using var accentBrush = new SolidBrush(accent);
            e.Graphics.FillRectangle(accentBrush, new Rectangle(e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3));
        }

        // Text
        var textColor = selected ? TextPrimary : TextSecondary;
        using var textBrush = new SolidBrush(textColor);
        var font = selected
            ? new Font("Segoe UI", 10f, FontStyle.Bold)
            : new Font("Segoe UI", 9.5f);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        e.Graphics.DrawString(page.Text, font, textBrush, e.Bounds, sf);
        // The font is created per paint and disposed by hand, because it is picked conditionally
        // and not declared with using.
        font.Dispose();
    }
}
