/*
 * The registered-model editor of the settings: alias, model name, endpoint, API key and the
 * authentication type, with the Cp4d URL, user and password used by the "cp4d" type. OK closes
 * with DialogResult true once alias and model name are filled in.
 */
using System.Windows;
using System.Windows.Controls;
using static TortaRio.Views.DialogForm;

namespace TortaRio.Views;

public sealed class ModelRegistrationDialog : Window
{
    private readonly TextBox _alias, _model, _endpoint, _cp4dUrl, _cp4dUser;
    private readonly PasswordBox _apiKey, _cp4dPassword;
    private readonly ComboBox _authType;

    public string ModelAlias => _alias.Text.Trim();
    public string ModelName => _model.Text.Trim();
    public string Endpoint => _endpoint.Text.Trim();
    public string ApiKey => _apiKey.Password;
    public string AuthType => (_authType.SelectedItem as string) ?? "bearer";
    public string Cp4dUrl => _cp4dUrl.Text.Trim();
    public string Cp4dUsername => _cp4dUser.Text.Trim();
    public string Cp4dPassword => _cp4dPassword.Password;

    public ModelRegistrationDialog(string service, string alias, string modelName, string endpoint, string apiKey,
        string authType, string cp4dUrl, string cp4dUsername, string cp4dPassword)
    {
        var form = Begin(this, $"모델 등록 — {service}", 440);
        _alias = Field(form, "별칭", alias);
        _model = Field(form, "모델 이름", modelName);
        _endpoint = Field(form, "엔드포인트 (비우면 서비스 기본값)", endpoint);
        _apiKey = Secret(form, "API 키", apiKey);
        Label(form, "인증 방식");
        _authType = new ComboBox { ItemsSource = new[] { "bearer", "cp4d" }, SelectedItem = authType == "cp4d" ? "cp4d" : "bearer", Margin = new Thickness(0, 0, 0, 8) };
        form.Children.Add(_authType);
        _cp4dUrl = Field(form, "Cp4d URL", cp4dUrl);
        _cp4dUser = Field(form, "Cp4d 사용자", cp4dUsername);
        _cp4dPassword = Secret(form, "Cp4d 비밀번호", cp4dPassword);

        Finish(this, form, () =>
        {
            if (ModelAlias.Length > 0 && ModelName.Length > 0) return true;
            CustomMessageBox.Show("별칭과 모델 이름을 입력하세요.", "모델 등록", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        });
    }

    private static PasswordBox Secret(Panel form, string label, string value)
    {
        Label(form, label);
        var box = new PasswordBox { Password = value, Margin = new Thickness(0, 0, 0, 8) };
        form.Children.Add(box);
        return box;
    }
}
