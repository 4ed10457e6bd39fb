/*
 * Handles the add, edit and delete buttons for registered models and prompt templates in the
 * settings window, working directly on the view model's RegisteredModels and PromptTemplates
 * collections. Model add and edit open ModelRegistrationDialog and stamp the row with the current
 * service sub-tab. When IsEncryptionEnabled is set, the model name, API key and CP4D password pass
 * through CryptoService before they are stored. Every model change then calls
 * BuildFallbackModelsPanel so the fallback panel matches the list. Template handlers follow the
 * same dialog-then-update pattern, without encryption and without a panel rebuild.
 */
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TortaRio.Views;

public partial class SettingsWindow
{
    private void BtnAddModel_Click(object sender, RoutedEventArgs e)
    {
        var currentSubTab = GetCurrentServiceSubTab();
        // A new model starts with empty fields and the "bearer" auth type preselected; the dialog
        // is told which service sub-tab is active.
        var dlg = new ModelRegistrationDialog(currentSubTab, "", "", "", "", "bearer", "", "", "");
        dlg.Owner = this;

        if (dlg.ShowDialog() == true)
        {
            // A row is added only when the dialog returns true, so cancelling leaves the list
            // unchanged.
            _vm.RegisteredModels.Add(new RegisteredModelRow
            {
                Alias             = dlg.ModelAlias,
                EncryptedModelName= CryptoService.EncryptIfEnabled(dlg.ModelName, IsEncryptionEnabled),
                Service           = currentSubTab,
                Endpoint          = dlg.Endpoint,
                ApiKey            = CryptoService.EncryptIfEnabled(dlg.ApiKey, IsEncryptionEnabled),
                AuthType          = dlg.AuthType,
                Cp4dUrl           = dlg.Cp4dUrl,
                Cp4dUsername      = dlg.Cp4dUsername,
                Cp4dPassword      = CryptoService.EncryptIfEnabled(dlg.Cp4dPassword, IsEncryptionEnabled),
            });
            BuildFallbackModelsPanel();
        }
    }

    private void BtnEditModel_Click(object sender, RoutedEventArgs e)
    {
        // The row to edit comes from the button's Tag, so a click from anything but a Button
        // tagged with a RegisteredModelRow does nothing.
        if (sender is not Button btn || btn.Tag is not RegisteredModelRow row) return;

        var decryptedModelName = CryptoService.DecryptIfEnabled(row.EncryptedModelName, IsEncryptionEnabled);
        // Null optional fields become "" before decryption, matching the empty defaults a newly
        // added model gets.
        var decryptedApiKey    = CryptoService.DecryptIfEnabled(row.ApiKey ?? "", IsEncryptionEnabled);
        var decryptedCpPass    = CryptoService.DecryptIfEnabled(row.Cp4dPassword ?? "", IsEncryptionEnabled);
        var currentSubTab      = GetCurrentServiceSubTab();

        // The dialog receives plain values, and a row with no AuthType is shown as "bearer".
        var dlg = new ModelRegistrationDialog(currentSubTab,
            row.Alias, decryptedModelName, row.Endpoint, decryptedApiKey, row.AuthType ?? "bearer",
            row.Cp4dUrl ?? "", row.Cp4dUsername ?? "", decryptedCpPass);
        dlg.Owner = this;

        if (dlg.ShowDialog() == true)
        {
            // The existing row object is changed in place, so it keeps its position in
            // RegisteredModels.
            row.Alias              = dlg.ModelAlias;
            row.EncryptedModelName = CryptoService.EncryptIfEnabled(dlg.ModelName, IsEncryptionEnabled);
            // Service is overwritten with the sub-tab active now, not the one the row was first
            // saved under.
            row.Service            = currentSubTab;
            row.Endpoint           = dlg.Endpoint;
            // Secrets are re-encrypted using the current encryption setting, even if that setting
            // differs from the one used when they were stored.
            row.ApiKey             = CryptoService.EncryptIfEnabled(dlg.ApiKey, IsEncryptionEnabled);
            row.AuthType           = dlg.AuthType;
            row.Cp4dUrl            = dlg.Cp4dUrl;
            row.Cp4dUsername       = dlg.Cp4dUsername;
            row.Cp4dPassword       = CryptoService.EncryptIfEnabled(dlg.Cp4dPassword, IsEncryptionEnabled);
            BuildFallbackModelsPanel();
        }
    }

    private void BtnDeleteModel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not RegisteredModelRow row) return;

        var result = CustomMessageBox.Show(
            $"'{row.Alias}' 모델을 삭제하시겠습니까?",
            "모델 삭제",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // The row is removed only after the user confirms with Yes; the fallback panel is
            // rebuilt afterwards so it drops the model.
            _vm.RegisteredModels.Remove(row);
            BuildFallbackModelsPanel();
        }
    }

    // ─── 프롬프트 템플릿 추가/편집/삭제 ──────────────────────────────────────

    private void BtnAddTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PromptTemplateDialog("", "");
        dlg.Owner = this;
        if (dlg.ShowDialog() == true)
            _vm.PromptTemplates.Add(new PromptTemplateRow { Name = dlg.TemplateName, Content = dlg.TemplateContent });
    }

    private void BtnEditTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PromptTemplateRow row) return;
        // Editing a template passes its current name and content into the dialog and writes the
        // results back to the same row.
        var dlg = new PromptTemplateDialog(row.Name, row.Content);
        dlg.Owner = this;
        if (dlg.ShowDialog() == true)
        {
            row.Name    = dlg.TemplateName;
            row.Content = dlg.TemplateContent;
        }
    }

    private void BtnDeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PromptTemplateRow row) return;
        var result = CustomMessageBox.Show(
            $"'{row.Name}' 템플릿을 삭제하시겠습니까?",
            "템플릿 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
            _vm.PromptTemplates.Remove(row);
    }
}
