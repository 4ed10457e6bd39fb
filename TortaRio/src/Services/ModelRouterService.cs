/*
 * Picks a registered model for a user message when auto routing is on: IntentDetector classifies
 * the message, and a registered model whose alias names that category is chosen. Below the
 * configured confidence, or with no such model, there is no route and the current model stays.
 */
using TortaRio.Models;

namespace TortaRio.Services;

/// <summary>라우팅 결과: 사용할 서비스/모델과 감지된 의도.</summary>
public class ModelRouteResult
{
    public string Service { get; init; } = "";
    public string Model { get; init; } = "";
    public string DetectedIntent { get; init; } = IntentDetector.Categories.General;
    public double Confidence { get; init; }
    /// <summary>상태 표시줄에 보일 이름 (등록 모델의 별칭).</summary>
    public string DisplayName { get; init; } = "";
}

/// <summary>의도 기반 자동 모델 라우터.</summary>
public class ModelRouterService : IModelRouterService
{
    private readonly SettingsService _settings;

    public ModelRouterService(SettingsService settings) => _settings = settings;

    public ModelRouteResult? Route(string userMessage)
    {
        var llm = _settings.Settings.Llm;
        var (category, confidence) = IntentDetector.Detect(userMessage);
        if (category == IntentDetector.Categories.General || confidence < llm.AutoRouterConfidence)
            return null;

        var model = llm.RegisteredModels.FirstOrDefault(m =>
            !string.IsNullOrWhiteSpace(m.Alias) && m.Alias.Contains(category, StringComparison.OrdinalIgnoreCase));
        if (model == null) return null;

        return new ModelRouteResult
        {
            Service = string.IsNullOrWhiteSpace(model.Service) ? llm.Service : model.Service,
            Model = model.EncryptedModelName,
            DetectedIntent = category,
            Confidence = confidence,
            DisplayName = model.Alias,
        };
    }
}
