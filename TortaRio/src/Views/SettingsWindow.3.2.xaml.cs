/*
 * Handles part of the settings window: it turns keyboard keys into display labels, tests the
 * configured LLM connection, finds the active service sub-tab, and picks or opens the skills
 * folder. The handlers share the view model _vm. Its Service value feeds the connection test, and
 * its SkillsFolderPath is set by the folder browser and read when the folder is opened. Results
 * reach the user through CustomMessageBox and the clicked button's caption.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.IO;
using TortaRio.Handlers;
using System.Windows.Controls;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Services.Export;
using TortaRio.Services.OAuth;
using TortaRio.ViewModels;
using System.Media;
using System.Windows.Controls.Primitives;
using TortaRio.SDK;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using WinInputBindings = System.Windows.Input.InputBindings;
using WinMouseBinding  = System.Windows.Input.MouseBinding;
using WinModifierKeys  = System.Windows.Input.ModifierKeys;

namespace TortaRio.Views;

public partial class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Digit and OEM punctuation keys map to the single character they type, so Key.D5 shows as "5"
    /// rather than "D5"; any key not listed here, such as F1, falls back to its enum name.
    /// </summary>
    private static string GetKeyName(Key key) => key switch
    {
        // 숫자키
        Key.D0 => "0", Key.D1 => "1", Key.D2 => "2", Key.D3 => "3", Key.D4 => "4",
        Key.D5 => "5", Key.D6 => "6", Key.D7 => "7", Key.D8 => "8", Key.D9 => "9",
        // 특수문자
        Key.Oem3 => "`", Key.OemMinus => "-", Key.OemPlus => "=",
        Key.OemOpenBrackets => "[", Key.OemCloseBrackets => "]", Key.OemPipe => "\\",
        Key.OemBackslash => "\\",
        Key.OemSemicolon => ";", Key.OemQuotes => "'", Key.OemComma => ",",
        Key.OemPeriod => ".", Key.OemQuestion => "/",
        // 스페이스바 추가
        Key.Space => "Space", Key.Enter => "Enter", Key.Tab => "Tab",
        Key.Back => "Backspace", Key.Delete => "Delete", Key.Escape => "Escape",
        Key.Home => "Home", Key.End => "End",
        Key.PageUp => "PageUp", Key.PageDown => "PageDown",
        Key.Left => "Left", Key.Right => "Right", Key.Up => "Up", Key.Down => "Down",
        Key.Insert => "Insert",
        _ => key.ToString(),
    };

    private void HotkeyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 탭 포커스 요소 — 저장은 Save_Click에서 일괄 처리
        // (콤보박스만 변경 시 기존 핫키 등록 해제 문제 방지)
    }

    private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
    {
        // If the sender is not a Button, the test still runs and only the caption changes are
        // skipped.
        var btn = sender as System.Windows.Controls.Button;
        if (btn != null) btn.Content = "테스트 중...";

        try
        {
            // SettingsVM의 현재 값 기준으로 새 설정 생성 후 테스트
            var llm = new LlmService(_vm.Service);
            bool success; string message;
            // The inner finally disposes the service even when the test throws; the exception then
            // reaches the outer catch and is shown as an error box.
            try { (success, message) = await llm.TestConnectionAsync(); }
            finally { llm.Dispose(); }

            CustomMessageBox.Show(message, success ? "연결 성공" : "연결 실패",
                MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Restores the caption after success, failure or an exception alike.
            if (btn != null) btn.Content = "테스트";
        }
    }

    /// <summary>
    /// This is true only when the app, its settings service and the flag all exist and the flag is
    /// set; a null anywhere in the chain gives false.
    /// </summary>
    private bool IsEncryptionEnabled => (System.Windows.Application.Current as App)?.SettingsService?.Settings.Llm.EncryptionEnabled == true;

    private string GetCurrentServiceSubTab()
    {
        // The first checked button in this fixed order wins; if none is checked or the controls
        // are null, the view model's LlmService is returned.
        if (SvcTabOllama?.IsChecked == true) return "ollama";
        if (SvcTabVllm?.IsChecked == true)   return "vllm";
        if (SvcTabGemini?.IsChecked == true) return "gemini";
        if (SvcTabClaude?.IsChecked == true) return "claude";
        return _vm.LlmService;
    }

    private void BtnBrowseSkillFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "스킬 파일이 있는 폴더를 선택하세요",
            ShowNewFolderButton = true,
        };

        // The dialog opens at the configured folder only if that folder still exists.
        if (!string.IsNullOrEmpty(_vm.SkillsFolderPath) && Directory.Exists(_vm.SkillsFolderPath))
            dlg.SelectedPath = _vm.SkillsFolderPath;

        // Cancelling leaves SkillsFolderPath unchanged.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _vm.SkillsFolderPath = dlg.SelectedPath;
    }

    private void BtnOpenSkillFolder_Click(object sender, RoutedEventArgs e)
    {
        // With no valid configured folder, this falls back to TortaRio\skills under the roaming
        // AppData folder and creates it so that Explorer has a folder to open.
        var path = !string.IsNullOrEmpty(_vm.SkillsFolderPath) && Directory.Exists(_vm.SkillsFolderPath)
            ? _vm.SkillsFolderPath
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TortaRio", "skills");

        if (!Directory.Exists(path)) Directory.CreateDirectory(path);

        // If Explorer fails to start, the error is swallowed and the click has no visible effect.
        try { System.Diagnostics.Process.Start("explorer.exe", path); }
        catch { /* ignore */ }
    }
}
