/*
 * AxKeyEncryptor's form driven through its own handlers (run under xvfb-run: the form needs a
 * display). What the tool encrypts is read back through the app's CryptoService members, which the
 * tool builds from the same source file.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using AxKeyEncryptor;
using FluentAssertions;
using TortaRio.Services;
using Xunit;

namespace TortaRio.Tests.Mono;

public class AxKeyEncryptorTests
{
    private static T Get<T>(MainForm form, string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static void Call(MainForm form, string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

    [Fact]
    public void GeminiSettingsJson_OnClipboard_HoldsValuesTheAppDecrypts() => UiThread.Invoke(() =>
    {
        using var form = new MainForm();
        Get<System.Windows.Forms.TextBox>(form, "_geminiApiKey").Text = "gm-key-1";
        Get<System.Windows.Forms.TextBox>(form, "_geminiModel").Text = "gemini-2.0-flash";

        Call(form, "GenerateGeminiJson");

        var llm = JsonDocument.Parse(Clipboard.GetText()).RootElement.GetProperty("llm");
        llm.GetProperty("service").GetString().Should().Be("gemini");
        CryptoService.DecryptIfEnabled(llm.GetProperty("encryptedApiKey").GetString()!, true).Should().Be("gm-key-1");
        CryptoService.DecryptIfEnabled(llm.GetProperty("encryptedModel").GetString()!, true).Should().Be("gemini-2.0-flash");
    });

    [Fact]
    public void DecryptTab_DecryptsAndRoundTrips_AndLogsEmptyInputInRed() => UiThread.Invoke(() =>
    {
        using var form = new MainForm();
        var input = Get<System.Windows.Forms.TextBox>(form, "_decryptInput");
        var result = Get<System.Windows.Forms.TextBox>(form, "_decryptResult");
        input.Text = CryptoService.EncryptIfEnabled("vllm-key", true);

        Call(form, "BtnDecrypt_Click", null, EventArgs.Empty);
        result.Text.Should().Be("vllm-key");
        Call(form, "BtnVerify_Click", null, EventArgs.Empty);
        result.Text.Should().EndWith("일치 — vllm-key");

        input.Text = "";
        Call(form, "BtnDecrypt_Click", null, EventArgs.Empty);
        var log = Get<RichTextBox>(form, "_outputBox");
        log.Select(log.Text.LastIndexOf("[복호화] 입력이 비어 있습니다.", StringComparison.Ordinal), 1);
        log.SelectionColor.Should().Be(Color.FromArgb(255, 90, 90));
    });
}
