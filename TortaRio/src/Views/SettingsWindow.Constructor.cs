using Microsoft.Win32;
using System.Timers;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using TortaRio.Handlers;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{


    public SettingsWindow(SettingsViewModel vm, Action<string> previewCallback, Action onRevert)
    {
        InitializeComponent();
        _vm              = vm;
        _previewCallback = previewCallback;
        _revertCallback  = onRevert;
        DataContext      = vm;

        // 테마 미리보기: SelectedThemeKey 변경 시 실시간 적용
        vm.ThemePreviewRequested += (_, _) => _previewCallback(vm.SelectedThemeKey);

        // 저장 완료 시 창 닫기 + 인덱스 자동 갱신
        vm.SaveCompleted += (_, _) =>
        {
            _saved = true;
            Close();

            // 백그라운드에서 인덱싱 시작 (UI 블로킹 없이)
            _ = Task.Run(async () =>
            {
                try
                {
                    var app = Application.Current as App;
                    var indexService = app?.IndexService;
                    if (indexService != null)
                    {
                        await indexService.BuildAsync();
                    }
                }
                catch { }
            });
        };

        // 창 로드 후 핫키 배지 초기화
        Loaded += async (_, _) =>
        {
            RefreshHotkeyBadges();
            SetVersionText();
            EnsureHotkeyInCombo();
            BuildQuoteCategoryCheckboxes();
            BuildDockBarSettings();
            BuildTextActionCommandsPanel();
            MoveBlockSectionToEtc(); // Agent 차단 섹션을 기타 탭으로 이동
            // 스킬 목록: 아직 없고 스킬 시스템이 켜져 있으면 로드
            var app = Application.Current as App;
            if (SkillService.Skills.Count == 0 && app?.SettingsService?.Settings.Llm.EnableSkillSystem == true)
            {
                await Task.Run(() =>
                {
                    SkillService.EnsureSkillFolder(); // 폴더 없으면 생성
                    SkillService.LoadSkills(app?.SettingsService?.Settings.Llm.SkillsFolderPath);
                });
            }
            // 도구/커넥터 카드 UI
            BuildToolRegistryPanel();
            LoadAdvancedSettings();
            RefreshStorageInfo();
            UpdateDevModeContentVisibility();
            // AI 활성화 상태 적용 (애니메이션 포함)
            ApplyAiEnabledState(app?.SettingsService?.Settings.AiEnabled ?? false, animate: true);
        };
    }


}
